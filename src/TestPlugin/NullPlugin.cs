using System.Xml;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.LoggableInterface;

namespace Pelvevel.Diff.Collector.TestPlugin
{
	/// <summary>
	/// A test plugin that gives no data and no error (element path).
	/// </summary>
	public class NullPlugin : IPluggableDataExtractor
	{
		public virtual string CategoryName { get { return "NullPlugin"; } }
		public string CategoryDescription { get { return string.Empty; } }
		public PluginSchemaVersion PluginVersion { get { return new PluginSchemaVersion(1, 0); } }

		public void Load()
		{
		}

		public void Unload()
		{
		}

		public void GetData(XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
		}
	}

	/// <summary>
	/// The same for the writer path.
	/// </summary>
	public class NullPluginWithWriter : NullPlugin, IPluggableDataExtractorWithXmlWriter
	{
		public override string CategoryName { get { return "NullPluginWithWriter"; } }

		public void GetData(XmlTextWriter writer, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
		}
	}
}
