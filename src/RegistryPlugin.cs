/*
 * Writes selected registry subtrees as XML. AddAllData finds RegistrySections.xml the same way as
 * the file sections. It wraps the LocalMachine sections in a "Local Machine" node and the
 * ClassesRoot sections in a "HKEY Classes Root" node. The text of each section is a subkey path
 * opened under its hive and handed to PluginHelperRegistry.ProcessAllSubKeys along with this
 * object as IRegistryKeyUser. The callbacks cast the context back to the XmlTextWriter.
 * itsCurrentKey, updated for each key, is what the timer reports as progress.
 */
using System;
using System.IO;
using System.Security;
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
	public class RegistryPlugin : PluginXmlWriterWithSharedResource, PluginHelperRegistry.IRegistryKeyUser
	{
		private const string kLocalMachine = "Local Machine";
		private const string kClassesRoot = "HKEY Classes Root";
		private const string kPluginName = "Registry";
		private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion(2, 0);
		private const string kDataFileName = "RegistrySections.xml";
		private const string kPluginDescrip = "res://Pelvevel.Diff.SharedResources.dll/Pelvevel.Diff.SharedResources.internalPluginDescriptions.RegistryPlugin.htm";

		private IPluginProgressStatus itsProgressUpdateInterestedParty;
		/// <summary>
		/// Last key started, set for each section and each callback key, and read by the timer
		/// thread.
		/// </summary>
		private string itsCurrentKey = string.Empty;

		public RegistryPlugin(ResAccessor rm, PluginAddInfoAccessor addInfoResource)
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
			get{ return itsAddInfoResource.GetHtml("RegistryPlugin");}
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
			TimerCallback UpdateProgress = new TimerCallback(UpdateProgressStatusTimerActivity);
			// The config is loaded inside the timer's block, so if loading fails the timer is
			// disposed as the exception leaves AddAllData.
			using (Timer statusUpdateTimer = new Timer(UpdateProgress, null, 100, 500))
			{
				XmlDocument configFileDoc = new XmlDocument();
				configFileDoc.XmlResolver = null;
				configFileDoc.Load(configFile);
				XmlNodeList sectionNodeList = configFileDoc.DocumentElement.SelectNodes("/RegistrySections/LocalMachine/*");

				PluginHelper.StartSubCategoryNode(kLocalMachine, writer);
				bool processLocalMachine = true;
				// Both groups are always written, even when they have no sections; the flag
				// selects which hive ProcessOneRegistrySection opens.
				ProcessAllSections(sectionNodeList, writer, processLocalMachine, traceLogger);
				PluginHelper.EndSubCategoryNode(writer);

				sectionNodeList = configFileDoc.DocumentElement.SelectNodes("/RegistrySections/ClassesRoot/*");
				PluginHelper.StartSubCategoryNode(kClassesRoot, writer);
				processLocalMachine = false;
				ProcessAllSections(sectionNodeList, writer, processLocalMachine, traceLogger);
				PluginHelper.EndSubCategoryNode(writer);
			}
		}

		private void UpdateProgressStatusTimerActivity(object _stateInfo)
		{
			try
			{
				// Any exception is discarded so it cannot escape the timer's thread-pool thread.
				itsProgressUpdateInterestedParty.UpdateStatus(itsCurrentKey);
			}
			catch(Exception)
			{
			}
		}

		private void ProcessAllSections(XmlNodeList allSections, XmlTextWriter writer, bool processLocalMachine, ILoggable traceLogger)
		{
			foreach(XmlNode oneSection in allSections)
			{
				string keyValue = XmlUtil.GetNodeValue(oneSection);
				// Empty element text is logged and skipped; without a categoryName the key path
				// names the node.
				if (keyValue != null && ! keyValue.Equals(string.Empty))
				{
					string catName = XmlUtil.GetAttributeValue(oneSection, "categoryName");
					if (catName == null || catName.Equals(string.Empty))
						catName = keyValue;
					ProcessOneRegistrySection(catName, keyValue, writer, processLocalMachine, traceLogger);
				}
				else
				{
					traceLogger.LogError("Error: No key defined in a registry section");
				}
			}
		}

		private void ProcessOneRegistrySection(string catName, string key, XmlTextWriter writer, bool processLocalMachine, ILoggable traceLogger)
		{
			itsCurrentKey = key;
			try
			{
				Microsoft.Win32.RegistryKey startKey;
				if(processLocalMachine)
				{
					// A key of a single backslash selects the hive root itself rather than a
					// subkey.
					if (key.Equals(@"\"))
						startKey = Microsoft.Win32.Registry.LocalMachine;
					else
						startKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
				}
				else
				{
					if (key.Equals(@"\"))
						startKey = Microsoft.Win32.Registry.ClassesRoot;
					else
						startKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(key);
				}

				using(startKey)
				{
					// OpenSubKey returns null for a missing key, which becomes an error node with
					// the localized does-not-exist message; the using block accepts the null.
					if (startKey != null)
					{
						PluginHelper.StartSubCategoryNode(catName, writer);
						PluginHelperRegistry.ProcessAllSubKeys(startKey, this, writer, traceLogger);
						PluginHelper.EndSubCategoryNode(writer);
					}
					else
					{
						string errMsg = string.Format(itsAddInfoResource.GetString("PL:DoesNotExist"), key);
						PluginHelper.AppendCategoryNodeWithError(catName, errMsg, writer);
					}
				}
			}
			catch(SecurityException se)
			{
				// A registry access refusal becomes an error node and the later sections still
				// run; any other exception is logged and rethrown, ending the whole registry pass.
				PluginHelper.AppendCategoryNodeWithError(catName, key + ": " + se.Message, writer);
			}
			catch (Exception e)
			{
				traceLogger.LogError("Error: Exception while processing registry section " + catName + ", key: " + key + "\n" + e.ToString());
				throw e;
			}
		}
		#region IRegistryKeyUser Members

		/// <summary>
		/// Opens a node named by the key and returns the same writer, so nested keys write into the
		/// same document; each call must be matched by EndOneKey to close the node.
		/// </summary>
		public object BeginOneKey(object currentContext, string key)
		{
			itsCurrentKey = key;
			PluginHelper.StartSubCategoryNode(key, (XmlTextWriter)currentContext); 
			return currentContext;
		}

		public void EndOneKey(object currentContext)
		{
			PluginHelper.EndSubCategoryNode((XmlTextWriter)currentContext);
		}

		public void OneKeyNameValue(object currentContext, string keyName, string value)
		{
			PluginHelper.AppendStringData(keyName, value, (XmlTextWriter)currentContext);
		}

		/// <summary>
		/// A key that cannot be read is written as an error category named by that key, in place of
		/// its values.
		/// </summary>
		public void SecurityError(object currentContext, string keyName, string message)
		{
			PluginHelper.AppendCategoryNodeWithError(keyName, message, (XmlTextWriter)currentContext);
		}

		#endregion
	}
}
