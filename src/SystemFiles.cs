/*
 * Writes the System Files category through an XmlTextWriter: one subcategory for the System32
 * folder, holding an f element with size, date, attributes and version data for each file, or an
 * error subcategory when the folder is missing.
 */
using System;
using System.IO;
using System.Xml;

using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.Util;
using Pelvevel.Diff.SharedResources;

namespace Pelvevel.Diff.Collector
{
	/// <summary>
	/// Lists the files of the Windows System32 folder with their facts and versions.
	/// </summary>
	public class SystemFiles : PluginXmlWriterWithSharedResource
	{
		private const string kPluginName = "System Files";
		/// <summary>
		/// The unexpanded text names the subcategory, so snapshots from machines with other Windows
		/// folders compare alike; it is expanded only to read the disk.
		/// </summary>
		private const string kSystemFolder = @"%SystemRoot%\System32";
		private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion(1, 0);

		public SystemFiles(SharedResAccessor rm, PluginAddInfoAccessor addInfoResource) : base(rm, addInfoResource) { }
		public override string CategoryName { get { return kPluginName; } }
		public override PluginSchemaVersion PluginVersion { get { return kPluginVersion; } }
		public override string CategoryDescription { get { return itsAddInfoResource.GetHtml("SystemFiles"); } }

		/// <summary>
		/// One subcategory named %SystemRoot%\System32; where the folder is missing it carries the
		/// does-not-exist error.
		/// </summary>
		protected override void AddAllData(XmlTextWriter writer, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			string folder = Environment.ExpandEnvironmentVariables(kSystemFolder);
			if (!Directory.Exists(folder))
			{
				// The shared string is used as a format that takes the expanded folder as its
				// argument.
				string errMsg = string.Format(itsAddInfoResource.GetString("PL:DoesNotExist"), folder);
				PluginHelper.AppendCategoryNodeWithError(kSystemFolder, errMsg, writer);
				return;
			}

			PluginHelper.StartSubCategoryNode(kSystemFolder, writer);
			// Only files directly in the folder are listed. A file that can't be read gets an
			// error attribute from AppendFileNode and does not stop the loop.
			foreach (string file in Directory.GetFiles(folder))
			{
				PluginHelperFileNodes.AppendFileNode(file, writer, true, true, traceLogger);
			}
			// Closes the c element opened above; without it the writer's elements would nest
			// wrongly.
			PluginHelper.EndSubCategoryNode(writer);
		}
	}
}
