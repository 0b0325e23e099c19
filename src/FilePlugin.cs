/*
 * Writes directory listings as XML. AddAllData finds FileSections.xml and treats the text of each
 * child element of its root as a directory. For that directory, ProcessXMLAttributes reads the
 * optional switches and ProcessOneSection checks that it exists, then calls the recursive
 * ProcessPath. ProcessPath stores the directory in itsCurrentPath, and a timer callback on another
 * thread reports that value to the progress party. The progress party is stored before the timer
 * is created, since the first callback can come after 100 ms.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.Util;
using Pelvevel.Diff.SharedResources;

using ResAccessor = Pelvevel.Diff.SharedResources.SharedResAccessor;

namespace Pelvevel.Diff.Collector
{
	public class FilePlugin : PluginXmlWriterWithSharedResource
	{
		private const string kPluginName = "File";
		private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion(2, 0);
		private const string kDataFileName = "FileSections.xml";
		private const string kPluginDescrip = "res://Pelvevel.Diff.SharedResources.dll/Pelvevel.Diff.SharedResources.internalPluginDescriptions.FilePlugin.htm";

		/// <summary>
		/// Stored for each run so that the timer callback, which receives only a null state object,
		/// can reach it.
		/// </summary>
		private IPluginProgressStatus itsProgressUpdateInterestedParty;
		/// <summary>
		/// Written by ProcessPath and read by the timer thread; reset to empty at the start of each
		/// run so an earlier run's path is not reported.
		/// </summary>
		private string itsCurrentPath = string.Empty;

		public FilePlugin(ResAccessor rm, PluginAddInfoAccessor addInfoResource)
			: base(rm, addInfoResource)
		{}

		#region IPluggable Members
		/// <summary>
		/// The plugin shall identify itself with a unique name and description
		/// </summary>
		public override string CategoryName
		{
			get{ return kPluginName; }
		}

		public override string CategoryDescription
		{
			get{ return itsAddInfoResource.GetHtml("FilePlugin");}
		}

		/// <summary>
		/// The plug-in may have multiple versions.
		/// </summary>
		public override PluginSchemaVersion PluginVersion
		{
			get{ return kPluginVersion;}
		}
		#endregion

		protected override void AddAllData(XmlTextWriter writer, IPluginProgressStatus interestedParty, ILoggable traceLogger)
		{
			itsProgressUpdateInterestedParty = interestedParty;
			// The data folder beside the executable's folder is tried first. If the file is in
			// neither place, configFile keeps this first path and Load below throws.
			string searchDir = FileUtil.GetExeDirectory() + @"\..\data";
			//open the config file
			string configFile = searchDir + @"\" + kDataFileName;
			if (! File.Exists(configFile))
			{
				searchDir = FileUtil.GetExeDirectory();
				string exeDirConfigFile = searchDir + @"\" + kDataFileName;
				if (File.Exists(exeDirConfigFile))
					configFile = exeDirConfigFile;
			}

			//loads all the nodes from the config file
			XmlDocument configFileDoc = new XmlDocument();
			// A null resolver keeps loading from fetching external resources such as DTDs.
			configFileDoc.XmlResolver = null;
			configFileDoc.Load(configFile);
			XmlNodeList sectionNodeList = configFileDoc.DocumentElement.SelectNodes("/FileSections/*");
			this.itsCurrentPath = string.Empty;
			TimerCallback UpdateProgress = new TimerCallback(UpdateProgressStatusTimerActivity);
			// The first status report comes after 100 ms, then one every 500 ms; disposing the
			// timer at the end of the block stops the periodic reports.
			using (Timer statusUpdateTimer = new Timer(UpdateProgress, null, 100, 500))
			{
				foreach(XmlNode oneSection in sectionNodeList)
				{
					string path = XmlUtil.GetNodeValue(oneSection);
					// An element with no text is logged and skipped, and the later sections are
					// still processed.
					if (path != null && ! path.Equals(string.Empty))
					{
						path = FileUtil.GetDirectoryCanonicalName(path);
						string catName = XmlUtil.GetAttributeValue(oneSection, "categoryName");
						if (catName == null || catName.Equals(string.Empty))
							catName = path;
						bool collectProgramAttributes;
						bool recurseIntoSubDir;
						bool collectAttributes;
						string filter;
						ProcessXMLAttributes(oneSection, out collectProgramAttributes, out recurseIntoSubDir, out collectAttributes, out filter, traceLogger);
						ProcessOneSection(catName, path, writer, collectProgramAttributes, recurseIntoSubDir, collectAttributes, filter, traceLogger);
					}
					else
					{
						traceLogger.LogError("Error: No path defined in a file section");
					}
				}
			}
		}

		private void UpdateProgressStatusTimerActivity(object _stateInfo)
		{
			// Runs on a thread-pool thread; any exception from the status update is discarded so
			// it cannot escape that thread.
			try
			{
				itsProgressUpdateInterestedParty.UpdateStatus(itsCurrentPath);
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Each switch starts at its default and is turned off only by the word "no" in any case:
		/// programAttributes="NO" gives false, but "false" leaves it true. An empty or missing
		/// filterPattern keeps "*.*". If an attribute read throws, the error is logged and the
		/// switches not yet read keep their defaults.
		/// </summary>
		private void ProcessXMLAttributes(XmlNode node,
			out bool collectProgramAttributes, out bool recurseIntoSubDir, out bool collectAttributes, out string filter,
			ILoggable traceLogger)
		{
			collectProgramAttributes = true;
			recurseIntoSubDir = true;
			collectAttributes = true;
			filter = "*.*";
			try
			{
				string boolValue;
				boolValue = XmlUtil.GetAttributeValue(node, "programAttributes");
				if (boolValue != null && boolValue.ToLower().Equals("no"))
					collectProgramAttributes = false;
				boolValue = XmlUtil.GetAttributeValue(node, "recurseSubDirectories");
				if (boolValue != null && boolValue.ToLower().Equals("no"))
					recurseIntoSubDir = false;
				boolValue = XmlUtil.GetAttributeValue(node, "attributes");
				if (boolValue != null && boolValue.ToLower().Equals("no"))
					collectAttributes = false;
				boolValue = XmlUtil.GetAttributeValue(node, "filterPattern");
				if (boolValue != null && ! boolValue.Equals(string.Empty))
					filter = boolValue;
			}
			catch(Exception e)
			{
				traceLogger.LogError("Error: Exception while processing section attributes \n" + e.ToString());
			}
		}

		private void ProcessOneSection(string catName, string path,
			XmlTextWriter writer, 
			bool collectProgramAttributes, bool recurseIntoSubDir, bool collectAttributes, string filter,
			ILoggable traceLogger)
		{
			// A missing directory becomes an error category carrying the localized message, and
			// the run continues. An exception from the walk is logged and rethrown, which ends
			// AddAllData and skips the later sections.
			if (Directory.Exists(path))
			{
				try
				{
					ProcessPath(catName, path, writer, 
						collectProgramAttributes, recurseIntoSubDir, collectAttributes, filter, 
						traceLogger);
				}
				catch (Exception e)
				{
					traceLogger.LogError("Error: Exception while processing file section " + catName + ", path: " + path + "\n" + e.ToString());
					throw e;
				}
			}
			else	// directory doesn't exist
			{
				string errMsg = string.Format(itsAddInfoResource.GetString("PL:DoesNotExist"), path);
				PluginHelper.AppendCategoryNodeWithError(catName, errMsg, writer);
			}
		}

		private void ProcessPath(string catName, string path,
			XmlTextWriter writer, 
			bool collectProgramAttributes, bool recurseIntoSubDir, bool collectAttributes, string filter,
			ILoggable traceLogger)
		{
			// If both attributes and programAttributes are "no", each file is written as a bare
			// name with an empty value.
			bool processAsFilenamesOnly = (! (collectAttributes || collectProgramAttributes));

			itsCurrentPath = path;
			// First collect all the data for this directory
			string[] allChildFiles;
			try
			{
				// The filter matches only in this directory. Subdirectories are listed separately
				// below, so the same pattern applies at every level.
				allChildFiles = Directory.GetFiles(path, filter);
				PluginHelper.StartSubCategoryNode(catName, writer);
				if (processAsFilenamesOnly)
				{
					foreach(string oneFile in allChildFiles)
					{
						string baseNameOfFile = Path.GetFileName(oneFile);
						PluginHelper.AppendStringData(baseNameOfFile, string.Empty, writer);
					}
				}
				else
				{
					foreach(string oneFile in allChildFiles)
					{
						PluginHelperFileNodes.AppendFileNode(oneFile, writer, collectProgramAttributes, collectAttributes, traceLogger);
					}
				}
			}
			catch (UnauthorizedAccessException e)
			{
				// Access denied here puts an error category in place of this directory and
				// returns, so its subdirectories are not visited.
				PluginHelper.AppendCategoryNodeWithError(catName, e.Message, writer);
				return;
			}
			if (recurseIntoSubDir)
			{
				try
				{
					string[] allSubDirs = Directory.GetDirectories(path);
					foreach (string childDir in allSubDirs)
					{
						string dirName = new DirectoryInfo(childDir).Name;
						// Each subdirectory becomes a node named by its last path segment and
						// nests inside this one, because this node is closed only after the loop;
						// C:\Tools\bin appears as "bin" under the C:\Tools category.
						ProcessPath(dirName, childDir, writer, collectProgramAttributes, true, collectAttributes, filter, traceLogger);
					}
				}
				catch (UnauthorizedAccessException e)
				{
					// A denial while listing subdirectories is only logged, so this directory's
					// node is still closed below.
					traceLogger.LogError("Error: unexpected UnauthorizedAccessException: " + catName + ", path: " + path + "\n" + 
											e.Message);
				}
			}
			// End the main category
			PluginHelper.EndSubCategoryNode(writer);
		}
	}
}
