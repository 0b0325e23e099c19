// Source of the test add-ins: EngineTests compiles it into a plugins folder at run time.
using System.Xml;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;

namespace SampleAddIns
{
	/// <summary>
	/// Writes its data through the writer, which the collector drives through the element.
	/// </summary>
	public class ZetaAddIn : AbstractDataExtractorPluginWithWriter
	{
		public override string CategoryName { get { return "Zeta AddIn"; } }
		public override string CategoryDescription { get { return "An add-in"; } }
		public override PluginSchemaVersion PluginVersion { get { return new PluginSchemaVersion(1, 2); } }

		protected override void AddAllData(XmlTextWriter writer, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			interestedParty.UpdateStatus("zeta");
			PluginHelper.StartSubCategoryNode("Settings", writer);
			PluginHelper.AppendStringData("Answer", "42", writer);
			PluginHelper.EndSubCategoryNode(writer);
		}
	}

	/// <summary>
	/// Writes an element the data schema doesn't know.
	/// </summary>
	public class AlphaAddIn : IPluggableDataExtractor
	{
		public string CategoryName { get { return "alpha AddIn"; } }
		public string CategoryDescription { get { return null; } }
		public PluginSchemaVersion PluginVersion { get { return new PluginSchemaVersion(1, 0); } }
		public void Load() {}
		public void Unload() {}

		public void GetData(XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			pluginStartNode.AppendChild(pluginStartNode.OwnerDocument.CreateElement("unknown"));
		}
	}
}
