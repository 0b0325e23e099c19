// Source of the test add-in: TestAddIns compiles it into a plugins folder at run time.
using System.Xml;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;

namespace SampleAddIns
{
	public class ZetaAddIn : IPluggableDataExtractor
	{
		public virtual string CategoryName { get { return "Zeta AddIn"; } }
		public string CategoryDescription { get { return "An add-in"; } }
		public PluginSchemaVersion PluginVersion { get { return new PluginSchemaVersion(1, 2); } }
		public void Load() {}
		public void Unload() {}

		public virtual void GetData(XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			interestedParty.UpdateStatus("zeta");
			PluginHelper.AppendStringData("Answer", "42", PluginHelper.AppendSubCategoryNode("Settings", pluginStartNode));
		}
	}

	/// <summary>
	/// Writes an element the data schema doesn't know.
	/// </summary>
	public class AlphaAddIn : ZetaAddIn
	{
		public override string CategoryName { get { return "alpha AddIn"; } }

		public override void GetData(XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			pluginStartNode.AppendChild(pluginStartNode.OwnerDocument.CreateElement("unknown"));
		}
	}
}
