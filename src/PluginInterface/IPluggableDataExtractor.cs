using System.Xml;
using Pelvevel.Diff.LoggableInterface;

namespace Pelvevel.Diff.PluginInterface
{
	/// <summary>
	/// Lets a plugin report what it is doing while it gathers its data.
	/// </summary>
	public interface IPluginProgressStatus
	{
		void UpdateStatus(string newStatus);
	}

	/// <summary>
	/// The version of the data layout one plugin writes, e.g. 4.1.
	/// </summary>
	public class PluginSchemaVersion
	{
		private readonly int itsMajor;
		private readonly int itsMinor;

		public PluginSchemaVersion(int major, int minor)
		{
			itsMajor = major;
			itsMinor = minor;
		}

		public override string ToString()
		{
			return itsMajor + "." + itsMinor;
		}
	}

	/// <summary>
	/// A data extractor: one category of the snapshot. Add-ins implement this interface.
	/// </summary>
	public interface IPluggableDataExtractor
	{
		string CategoryName { get; }
		string CategoryDescription { get; }
		PluginSchemaVersion PluginVersion { get; }
		void Load();
		void Unload();
		void GetData(XmlElement pluginStartNode, IPluginProgressStatus interestedParty, ILoggable traceLogger);
	}

	/// <summary>
	/// A data extractor that can also write its data straight to the snapshot's writer.
	/// </summary>
	public interface IPluggableDataExtractorWithXmlWriter : IPluggableDataExtractor
	{
		void GetData(XmlTextWriter writer, IPluginProgressStatus interestedParty, ILoggable traceLogger);
	}
}
