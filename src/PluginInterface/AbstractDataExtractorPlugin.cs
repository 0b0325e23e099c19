using System.IO;
using System.Xml;
using Pelvevel.Diff.LoggableInterface;

namespace Pelvevel.Diff.PluginInterface
{
	/// <summary>
	/// Base of the plugins that fill an XmlElement: GetData hands the element to AddAllData.
	/// </summary>
	public abstract class AbstractDataExtractorPlugin : IPluggableDataExtractor
	{
		public abstract string CategoryName { get; }
		public abstract string CategoryDescription { get; }
		public abstract PluginSchemaVersion PluginVersion { get; }

		public virtual void Load()
		{
		}

		public virtual void Unload()
		{
		}

		public void GetData(XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			AddAllData(pluginStartNode, interestedParty, traceLogger);
		}

		protected abstract void AddAllData(XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger);
	}

	/// <summary>
	/// Base of the plugins that write through an XmlTextWriter. Driven through the XmlElement
	/// path, the same data is written to a string and placed in the element.
	/// </summary>
	public abstract class AbstractDataExtractorPluginWithWriter : AbstractDataExtractorPlugin, IPluggableDataExtractorWithXmlWriter
	{
		public void GetData(XmlTextWriter writer, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			AddAllData(writer, interestedParty, traceLogger);
		}

		protected override void AddAllData(XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			StringWriter text = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(text);
			AddAllData(writer, interestedParty, traceLogger);
			writer.Flush();
			pluginStartNode.InnerXml = text.ToString();
		}

		protected abstract void AddAllData(XmlTextWriter writer, IPluginProgressStatus interestedParty, ILoggable traceLogger);
	}
}
