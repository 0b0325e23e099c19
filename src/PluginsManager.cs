using System;
using System.IO;
using System.Collections;
using System.Reflection;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.SharedResources;

namespace Pelvevel.Diff.Collector
{
	/// <summary>
	/// Builds and caches the full extractor list: eleven internal extractors at fixed slots,
	/// followed by external add-ins loaded from a folder and sorted by category name.
	/// </summary>
	public class PluginsManager : IPluginManagement
	{
		#region declares static Data Members 
		// Used to instantiate external plugins and all the internal ones
		private static readonly SharedResAccessor itsResourceManager = new SharedResAccessor();

		/// <summary>
		/// Despite the names, these two counts are only added together (9 + 2 = 11 internal slots);
		/// the slot order in CreatePlugins does not group them this way.
		/// </summary>
		private static int kNbrInternalPlugginsUsingXmlElements = 9;
		private static int kNbrInternalPlugginsUsingXmlWriter = 2;
		#endregion

		#region protected Data Members 
		private readonly ILoggable itsLogger;
		private readonly string itsExternalPluginsDir;
		private IPluggableDataExtractor[] itsPlugins;
		/// <summary>
		/// Parallel to itsPlugins: entry i is true when extractor i writes through an XmlTextWriter
		/// rather than returning XML elements.
		/// </summary>
		private bool[] itsPluginsUsingXmlWriter;
		private int itsTotalNbrPlugins;

		private bool itsPluginModeIsTestPlugin;		// testing only, default false, used in Test Driver.
		private bool itsTestPluginUseXmlWriter;		// testing only, only used if itsPluginModeIsTestPlugin is true.
		#endregion

		#region public Methods 
		public PluginsManager(string externalPluginsDirectory, ILoggable pLogger)
		{
			itsExternalPluginsDir = externalPluginsDirectory;
			itsLogger = pLogger;
		}

		/// <summary>
		/// This method is for testing the engine only.  It should not be used outside of that context.
		/// It enables the plug-ins to return dummy data, instead of the real data, so we can 
		/// simulate exceptions, errors, and extremely large data (for concern of memory blowout).
		/// 
		/// Note: The bit for testing exception handling and the big files have to be
		///       enabled in the corresponding plugin.
		/// </summary>
		/// <param name="testWithXmlWriterPlugin"></param>
		public void SetPluginModeForTestPlugins(bool testWithXmlWriterPlugin)
		{
			itsPluginModeIsTestPlugin = true;
			itsTestPluginUseXmlWriter = testWithXmlWriterPlugin;
		}

		/// <summary>
		/// Returns 11: CreatePlugins places external add-ins from slot 11 onward (9 + 2).
		/// </summary>
		public int GetExternalPluginStartIndex()
		{
			return kNbrInternalPlugginsUsingXmlElements + kNbrInternalPlugginsUsingXmlWriter;
		}

		/// <summary>
		/// Creates the plugins on the first call only; later calls return the same arrays, so
		/// SetPluginModeForTestPlugins must be called before the first call to have any effect.
		/// </summary>
		public void GetPlugins(out IPluggableDataExtractor[] plugins, out bool[] xmlWriterFlags, out int nbrPlugins)
		{
			if(itsPlugins == null)
				CreatePlugins(out itsPlugins, out itsPluginsUsingXmlWriter, out itsTotalNbrPlugins);
			plugins = itsPlugins;
			xmlWriterFlags = itsPluginsUsingXmlWriter;
			nbrPlugins = itsTotalNbrPlugins;
		}
		#endregion

		#region protected Methods
		/// <summary>
		/// Fills slots 0 to 10 with internal extractors, then slots 11 and up with external ones.
		/// For example, with 3 add-ins the arrays hold 14 entries.
		/// </summary>
		private void CreatePlugins(out IPluggableDataExtractor[] plugins, out bool[] xmlWriterFlags, out int nbrPlugins)
		{
			PluginAddInfoAccessor addInfoResource = new PluginAddInfoAccessor();
			// add in plugins
			ArrayList externalPlugins = CreateInstanceOfExternalPlugins(itsExternalPluginsDir);
			int nbrInternalPlugins = kNbrInternalPlugginsUsingXmlWriter + kNbrInternalPlugginsUsingXmlElements;
			int totalNbrPlugins = nbrInternalPlugins + externalPlugins.Count;
			plugins = new IPluggableDataExtractor[totalNbrPlugins];
			xmlWriterFlags = new bool[totalNbrPlugins];

			// add in instances of all the internal plugins
			plugins[0] =      /*Produce System Info*/ new SystemInfo(itsResourceManager, addInfoResource);
			xmlWriterFlags[0] = false;
			plugins[1] =      /*Produce Files*/ new SystemFiles(itsResourceManager, addInfoResource);
			xmlWriterFlags[1] = true;
			plugins[2] =      /*Produce Installed Products*/ new InstalledProducts(itsResourceManager, addInfoResource);
			xmlWriterFlags[2] = false;
			plugins[3] =      /*Produce Services*/ new Services(itsResourceManager, addInfoResource);
			xmlWriterFlags[3] = false;
			plugins[4] =      /*Produce Startup*/ new StartupItems(itsResourceManager, addInfoResource);
			xmlWriterFlags[4] = false;
			plugins[5] =      /*Produce ActiveSetup*/ new ActiveSetup(itsResourceManager, addInfoResource);
			xmlWriterFlags[5] = false;
			plugins[6] =      /*Produce IIS*/ new IIS(itsResourceManager, addInfoResource);
			xmlWriterFlags[6] = false;
			plugins[7] =      /*Produce SQL*/ new SQL(itsResourceManager, addInfoResource);
			xmlWriterFlags[7] = false;
			plugins[8] =      /*Produce Drivers*/ new Drivers(itsResourceManager, addInfoResource);
			xmlWriterFlags[8] = false;
			plugins[9] =      /*Produce Registry*/ new RegistryPlugin(itsResourceManager, addInfoResource);
			xmlWriterFlags[9] = true;
			plugins[10] =     /*Produce Files */ new FilePlugin(itsResourceManager, addInfoResource);
			xmlWriterFlags[10] = true;
			nbrPlugins = totalNbrPlugins;

			// add in external plugins
			for (int i = nbrInternalPlugins; i < nbrInternalPlugins + externalPlugins.Count; i++)
			{
				plugins[i] = (IPluggableDataExtractor) externalPlugins[i - nbrInternalPlugins];
			}
			// External add-ins always use the element-returning mode; only the internal slots
			// flagged true use the writer.
			for (int i = nbrInternalPlugins; i < totalNbrPlugins; i++)
				xmlWriterFlags[i] = false;

			if (itsPluginModeIsTestPlugin)
			{
				SubstitutePluginsForTestPlugins(plugins, xmlWriterFlags);
			}
		}

		/// <summary>
		/// A class for sorting the external plugins via their names.
		/// </summary>
		private class CompareIPluggableDataExtractorNames : IComparer
		{
			public CompareIPluggableDataExtractorNames()
			{
			}

			/// <summary>
			/// Sorts case-insensitively by CategoryName. An object that does not implement the
			/// interface becomes null here and would throw on property access.
			/// </summary>
			public int Compare(object pFirstPluggable, object pSecondPluggable)
			{
				IPluggableDataExtractor firstPluggable = pFirstPluggable as IPluggableDataExtractor;
				IPluggableDataExtractor secondPluggable = pSecondPluggable as IPluggableDataExtractor;
				return String.Compare(firstPluggable.CategoryName, secondPluggable.CategoryName, true);
			}
		}

		private ArrayList CreateInstanceOfExternalPlugins(string pluginsDirectory)
		{
			ArrayList allPlugins = new ArrayList();
			// A null directory means no add-ins, not an error.
			if (pluginsDirectory == null)
				return allPlugins;

			ProcessPluginDirectory(pluginsDirectory, allPlugins);

			// Put the external plugins into alphabetical order.
			allPlugins.Sort(new CompareIPluggableDataExtractorNames());
			return allPlugins;
		}

		private void ProcessPluginDirectory(string pluginsDirectory, ArrayList allPlugins)
		{
			string[] files;
			try
			{
				// Only *.dll files at the top level of the folder are scanned; subfolders are not
				// searched.
				files = Directory.GetFiles(pluginsDirectory, "*.dll");
			}
			catch (DirectoryNotFoundException e)
			{
				string msg = String.Format("plugin directory not there: {0}\r\n{1}", pluginsDirectory, e.Message);
				itsLogger.LogError(msg);
				return;
			}

			ProcessAllDLLsInPluginDir(files, allPlugins);
		}

		private void ProcessAllDLLsInPluginDir(string[] allDlls, ArrayList allPlugins)
		{
			// Each DLL is isolated, so one bad file is logged and the rest are still loaded.
			foreach (string dll in allDlls)
			{
				try
				{
					ProcessOneDllFromPluginDir(dll, allPlugins);
				}
				catch (Exception e)
				{
					string msg = String.Format("Unprocessed exception when processing one plugin dll: {0}\r\n{1}", dll, e.ToString());
					itsLogger.LogError(msg);
				}
			}
		}

		private void ProcessOneDllFromPluginDir(string dll, ArrayList allPlugins)
		{
			Assembly dllToProcess;
			try
			{
				dllToProcess = Assembly.LoadFrom(dll);
				// GetTypes throws ReflectionTypeLoadException when any type in the assembly fails
				// to load, and then none of that DLL's extractors are added.
				Type[] pluggableExternalTypes = dllToProcess.GetTypes();

				foreach (Type oneType in pluggableExternalTypes)
				{
					Type inter = oneType.GetInterface("Pelvevel.Diff.PluginInterface.IPluggableDataExtractor");
					// Abstract types cannot be instantiated, so they are skipped; CreateInstance
					// needs a public parameterless constructor, and a type it fails for is logged
					// while the DLL's other extractors are still loaded.
					if (inter != null && !oneType.IsAbstract)
					{
						try
						{
							object instance = dllToProcess.CreateInstance(oneType.FullName);
							ProcessOnePluginInstance(dll, instance, allPlugins);
						}
						catch (Exception e)
						{
							string msg = String.Format("External plugin didn't load: {0}\r\n{1}", dll, e.ToString());
							itsLogger.LogError(msg);
						}
					}
				}
			}
			catch (BadImageFormatException e)
			{
				string msg = "DLL: {0} is not managed assembly or is not supported.\r\n  Message: {1}\r\nReported filename {2}\r\nFusion log string: {3}\r\n {4}";
				msg = String.Format(msg, dll, e.Message, e.FileName, e.FusionLog, e.ToString());
				itsLogger.LogError(msg);
			}
			catch (ReflectionTypeLoadException e)
			{
				// Logging this exception is itself guarded so that a failure while formatting it
				// cannot end the scan.
				try
				{
					LogReflectionTypeLoadException(dll, e);
				}
				catch (Exception ee)
				{
					string msg;
					msg = String.Format("Exception while processing ReflectionTypeLoadException: {0}\r\n{1}\r\n{2}", dll, e.ToString(), ee.ToString());
					itsLogger.LogError(msg);
				}
			}
			catch (Exception e)
			{
				string msg = String.Format("External plugin didn't load: {0}\r\n{1}", dll, e.ToString());
				itsLogger.LogError(msg);
			}
		}

		private void LogReflectionTypeLoadException(string dll, ReflectionTypeLoadException e)
		{
			#region Log a ReflectionTypeLoadException, you cannot even get the names
			System.Text.StringBuilder strData = new System.Text.StringBuilder();

			strData.Append("ReflectionTypeLoadException when loading ");
			strData.Append(dll);
			strData.Append("\r\n");

			Type[] types = e.Types;
			Exception[] loaderExceptions = e.LoaderExceptions;
			strData.Append("Nbr types: ");
			strData.Append(types.Length);
			strData.Append("\r\n");

			strData.Append("Nbr loader Exceptions: ");
			strData.Append(loaderExceptions.Length);
			strData.Append("\r\n");
			strData.Append("\r\n");

			strData.Append("Types: \r\n");
			Type loadedType;
			// Entries in Types are null for types that failed to load; only the index is printed
			// for them.
			for(int i = 0; i < types.Length; i++)
			{
				strData.Append("Index: ");
				strData.Append(i);
				strData.Append("  ");
				loadedType = types[i];
				if (loadedType != null)
					strData.Append(loadedType.FullName);
				strData.Append("\r\n");
			}
			strData.Append("Loaded Exceptions: \r\n");

			Exception loaderException;
			for(int i = 0; i < loaderExceptions.Length; i++)
			{
				strData.Append("Index: ");
				strData.Append(i);
				strData.Append("  ");
				loaderException = loaderExceptions[i];
				if (loaderException != null)
					strData.Append(loaderException.Message);
				strData.Append("\r\n");
			}
			itsLogger.LogError(strData.ToString());
			#endregion
		}

		/// <summary>
		/// Accepts an instance only if its interface comes from the same assembly file as ours. The
		/// same interface name loaded from another path via LoadFrom is a different type, and the
		/// cast would fail.
		/// </summary>
		private void ProcessOnePluginInstance(string dll, object pluggableObject, ArrayList allPlugins)
		{
			Type testType = typeof(Pelvevel.Diff.PluginInterface.IPluggableDataExtractor);
			String typeLocation = testType.Assembly.CodeBase;

			// NOTE: LoadFrom can have multiple interfaces with the same name but defined in different locations
			Type inter = pluggableObject.GetType().GetInterface("Pelvevel.Diff.PluginInterface.IPluggableDataExtractor");
			String otherLocation = inter.Assembly.CodeBase;

			if (typeLocation == otherLocation)
			{
				IPluggableDataExtractor pluggable = (IPluggableDataExtractor)pluggableObject;
				allPlugins.Add(pluggable);
				itsLogger.Log("Found and instantiated plug-in: " + dll);
			}
			else
			{
				itsLogger.LogError("Found plug-in but 2 different IPluggableDataExtractor.DLLs found: " + typeLocation + " -AND- " + otherLocation);
			}
		}

		/// <summary>
		/// This method is used for developing a plugin.  It will replace all the collected data
		/// with some dummy data.  There are 3 specific types of plugins you can tell the engine to
		/// use instead of the real plugin data.
		/// 
		/// See Test Driver for more info on how to enable.
		/// </summary>
		/// <param name="plugins"></param>
		/// <param name="plugginIsUsingXmlWriter"></param>
		private void SubstitutePluginsForTestPlugins(IPluggableDataExtractor[] plugins, bool[] plugginIsUsingXmlWriter)
		{
			// Slot 0 becomes the error-raising test extractor and every other slot, external ones
			// included, becomes a null extractor; with one slot or fewer nothing is replaced.
			if(plugins.Length > 1)
			{
				plugins[0] = new TestPlugin.ErrorPlugin();
				if(itsTestPluginUseXmlWriter)
				{
					plugginIsUsingXmlWriter[0] = true;
					// fill all internal plugins with Null plugins
					for(int i = 1; i < plugins.Length; i++)
					{
						plugins[i] = new TestPlugin.NullPluginWithWriter();
						plugginIsUsingXmlWriter[i] = true;
					}
				}
				else	// test with external type plugins
				{
					plugginIsUsingXmlWriter[0] = false;
					// fill all internal plugins with Null plugins
					for(int i = 1; i < plugins.Length; i++)
					{
						plugins[i] = new TestPlugin.NullPlugin();
						plugginIsUsingXmlWriter[i] = false;
					}
				}
			}
		}
		#endregion
	}
}
