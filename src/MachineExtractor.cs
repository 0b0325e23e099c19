/*
 * Collects data from a set of plugins into one XML snapshot file. Load asks the plugin manager for
 * all plugins, drops those whose category name is disabled, and loads the rest. It keeps four
 * index-aligned arrays: the plugins, their names, their load errors and their writer flags.
 * GetDataToFile then writes a root element with header attributes and one "c" category element per
 * plugin entry. Each element is filled either through a detached XmlElement or straight through an
 * XmlWriter, with optional validation and an error element in place of any plugin that fails.
 * Calls must run as Load, GetDataToFile, Unload; Load and Unload throw if called out of that
 * order.
 */
using System;
using System.Collections;
using System.Xml;
using System.Data;

using System.IO;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.ServiceProcess;


using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.ProgressStatus;
using Pelvevel.Diff.SharedResources;


namespace Pelvevel.Diff.Collector
{
	/// <summary>
	/// The MachineExtractor is the informed class between all Plugins.
	/// It will load all plugins; start each plugin to get the data; notify the progress status, etc
	/// </summary>
	public class MachineExtractor : IDataExtractor, IPluginProgressStatus, IProgressStatusSetup
	{
        /// <summary>
        /// Created in the constructor from the external plugins directory; Load reads both the
        /// plugin list and the external start index from it.
        /// </summary>
        private IPluginManagement itsPluginManagement;
		/// <summary>
		/// Progress text for the category being collected. UpdateStatus prefixes plugin messages
		/// with it and ignores them while it is null, as it is before the first category and after
		/// the last.
		/// </summary>
		private string itsCurrentPluginStatus = null;
        private static readonly SharedResAccessor itsResourceManager = new SharedResAccessor();
        /// <summary>
        /// Listener for progress; may be null, in which case progress reports are skipped.
        /// </summary>
        private IProgressStatus itsProgressStatus = null;
        private readonly ILoggable itsLogger;

        /// <summary>
        /// Enforces the Load, GetDataToFile, Unload order: set true at the end of Load and false at
        /// the end of Unload.
        /// </summary>
        private bool itsPluginsLoaded = false;

        /// <summary>
        /// Message texts read from shared resources in the constructor. Each one is the prefix of
        /// an error attribute and is followed by the validator's message, the exception message or
        /// the recorded load exception.
        /// </summary>
        public  readonly string itsMsgCategoryDataFailedValidation = null;
		public  readonly string itsMsgNoDataFoundForCategory = null;
        public readonly string itsMsgCategoryNotInitialized = null;
        private readonly string itsMsgFormatProgressStatus;
       
        /// <summary>
        /// Load fills these four arrays with one entry per enabled plugin, all at the same index. A
        /// null plugin entry means naming or loading failed, and the matching exception entry holds
        /// the reason.
        /// </summary>
        private IPluggableDataExtractor [] itsPluggins = null;
        private bool[] itsPlugginFlagsUsingXmlWriter = null;
        private string[] itsPlugginNames = null;
        private string[] itsPlugginExceptions = null;
        // The first add-in's index in itsPluggins: the manager's start index less the internal
        // plugins left out.
        private int itsExternalPluginStartIndex;

        /// <summary>
        /// The Validator used to validate the data returned by a Plugin 
        /// </summary>
        private readonly DataValidator.XmlDataValidator itsValidator = new DataValidator.XmlDataValidator();

        /// <summary>
        /// Passes the test mode to the current plugin manager, so after SetPluginManager it reaches
        /// the new one.
        /// </summary>
        public void SetPluginModeForTestPlugins(bool testWithXmlWriterPlugin)
        {
            this.itsPluginManagement.SetPluginModeForTestPlugins(testWithXmlWriterPlugin);
        }
        /// <summary>
        /// Builds a PluginsManager for the external directory and reads the four message texts from
        /// shared resources once; the progress listener may be null.
        /// </summary>
        public MachineExtractor(string externalPluginsDirectory, ILoggable pLogger, IProgressStatus pInterestedParty)
		{
            itsPluginManagement = new PluginsManager(externalPluginsDirectory, pLogger);
            itsLogger = pLogger;
            itsProgressStatus = pInterestedParty;
            itsMsgCategoryDataFailedValidation = itsResourceManager.GetString("SH:categoryFailSchema");
            itsMsgNoDataFoundForCategory = itsResourceManager.GetString("SH:noDataForCategory");
            itsMsgCategoryNotInitialized = itsResourceManager.GetString("SH:initPluginFailed");
            itsMsgFormatProgressStatus = itsResourceManager.GetString("SH:progressStatusFormat");
		}

        /// <summary>
        /// Must be called before Load for the plugins to come from the new manager. Load also
        /// asks it for the external start index.
        /// </summary>
        public void SetPluginManager(IPluginManagement pluginMng)
        {
            itsPluginManagement = pluginMng;
        }

        /// <returns> true if there was no error when initializing (i.e. loading plugins)</returns>
        public bool Load(string[] disabledPluginsNames)
        {
            // A second Load without an Unload in between throws, so plugins are never loaded
            // twice.
            if (this.itsPluginsLoaded)
            {
                throw new InvalidOperationException("Data Extractor already initialized");
            }


            // Null means nothing is disabled. Otherwise the caller's array is changed in place:
            // null entries become empty, which matches no plugin name, and all others are
            // lowercased for the case-insensitive match in ComputeEnabledPlugins.
            if (disabledPluginsNames == null)
            {
                disabledPluginsNames = new string[0];
            }
            else for (int i = 0; i < disabledPluginsNames.Length; i++)
            {
                 if (disabledPluginsNames[i] == null)
                 {
                    disabledPluginsNames[i] = String.Empty;
                 }
                 else
                 {
                    disabledPluginsNames[i] = disabledPluginsNames[i].ToLower();
                 }
            }// disabledPluginsNames.Length

            IPluggableDataExtractor[] allPlugins;
            bool[] externalPluginFlags;
            int nbrPlugins;
            // nbrPlugins bounds the loops below; the names and exception texts are kept in arrays
            // of that size, index-aligned with allPlugins.
            itsPluginManagement.GetPlugins(out allPlugins, out externalPluginFlags, out nbrPlugins);
            string[] allPluginNames = new string[nbrPlugins];
            string[] exceptions = new string[nbrPlugins];
            bool ok = true;
            for (int i = 0; i < nbrPlugins; i++)
            {
                // Reading CategoryName may throw. Any failure nulls the plugin, names it "NoName"
                // and records the reason, so the plugin still gets an error element in the
                // snapshot.
                try
                {
                    String pluginName = allPlugins[i].CategoryName;
                    if (pluginName == null)
                    {
                        ProcessCannotGetPluginName("Empty category name", exceptions, i, allPluginNames, allPlugins);
                        ok = false;
                        continue;
                    }

                    // A name made only of spaces is refused like a null one, but the name that
                    // gets stored is the untrimmed one.
                    string trimmedName = pluginName.TrimStart(new char[] { ' ' });
                    if (trimmedName.Length == 0)
                    {
                        ProcessCannotGetPluginName("Empty category name", exceptions, i, allPluginNames, allPlugins);
                        ok = false;
                    }
                    else
                    {
                        allPluginNames[i] = pluginName;
                    }
                }
                catch (Exception e)
                {
                    ProcessCannotGetPluginName(e.ToString(), exceptions, i, allPluginNames, allPlugins);
                    ok = false;
                }
            }// nbrPlugins

            // Disabled plugins are dropped here, before Load is called on any plugin, so a
            // disabled plugin is never loaded.
            this.ComputeEnabledPlugins(disabledPluginsNames, allPlugins,allPluginNames, exceptions,externalPluginFlags,
                 out this.itsPluggins, out this.itsPlugginNames, out this.itsPlugginExceptions, out this.itsPlugginFlagsUsingXmlWriter);

            for (int i = 0; i < this.itsPluggins.Length; i++)
            {
                // A plugin whose Load throws stays in the arrays as a null entry with its
                // exception text, which GetDataToFile turns into an error element; the remaining
                // plugins still load.
                try
                {
                    if (this.itsPluggins[i] != null)
                    {
                        this.itsPluggins[i].Load();
                    }
                }
                catch (Exception e)
                {
                    this.itsPluggins[i] = null;
                    this.itsPlugginExceptions[i] = e.ToString();
                    ok = false;

                    if (itsResourceManager != null)
                    {
                        string logMsg = String.Concat(
                            itsResourceManager.GetString("SH:internalError"),
                            e.ToString());
                        this.itsLogger.LogError(logMsg);
                    }
                }
            }

            // ok is false if any naming or Load failed, yet the extractor still counts as loaded,
            // and Unload is required before Load can run again.
            this.itsPluginsLoaded = true;
            return ok;
        }

        /// <summary>
        /// Marks entry i as unusable in place in the caller's arrays and logs the error with the
        /// shared internal-error prefix.
        /// </summary>
        private void ProcessCannotGetPluginName(string errorString,string[] failedPluginsException,int i,
            string[] pluginNames, IPluggableDataExtractor[] plugins)
        {
            plugins[i] = null;
            pluginNames[i] = "NoName";
            failedPluginsException[i] = errorString;

            if (itsResourceManager != null)
            {
                string logMsg = String.Concat(
                    itsResourceManager.GetString("SH:internalError"),
                    errorString);
                this.itsLogger.LogError(logMsg);
            }
        }

        /// <summary>
        /// Keeps each plugin whose lowercased name equals no disabled name and copies its four
        /// index-aligned entries. It also recomputes itsExternalPluginStartIndex for the shorter
        /// arrays.
        /// </summary>
        private void ComputeEnabledPlugins(string [] disabledPluginsNames , IPluggableDataExtractor [] plugins,
            string[] pluginNames,string[] failedPluginsException,  bool [] pluginsUsingXmlWriter, 
            out IPluggableDataExtractor[] enabledPlugins,out string[] nameOfEnabledPlugins,
            out string[] exceptionsOfEnabledPlugins,
            out bool[] enabledPluginsUsingXmlWriter)
        {
            System.Collections.ArrayList enabledPluginsAL = new System.Collections.ArrayList();
            System.Collections.ArrayList nameOfEnabledPluginsAL = new System.Collections.ArrayList();
            System.Collections.ArrayList failedPluginsExceptionAL = new System.Collections.ArrayList();	
            System.Collections.ArrayList pluginsUsingXmlWriterAL = new System.Collections.ArrayList();
            // Only disabled plugins before the external start shift it. Example: with 5 plugins
            // and a start of 3, disabling indices 1 and 4 keeps 0, 2 and 3 as new 0, 1 and 2, and
            // the start becomes 2, which is old index 3.
            int externalPluginStartIndex = itsPluginManagement.GetExternalPluginStartIndex();
            itsExternalPluginStartIndex = externalPluginStartIndex;

            for (int i = 0; i < plugins.Length; i++)
            {
                bool enabled = true;
                for (int j = 0; j < disabledPluginsNames.Length; j++)
                {
                    // Plugins that failed naming are named "NoName" here, so they can still be
                    // disabled as "noname".
                    if (pluginNames[i].ToLower().Equals(disabledPluginsNames[j]))
                    {
                        enabled = false;
                        break;
                    }
                }
                if (enabled)
                {
                    enabledPluginsAL.Add(plugins[i]);
                    nameOfEnabledPluginsAL.Add(pluginNames[i]);
                    failedPluginsExceptionAL.Add(failedPluginsException[i]);
                    pluginsUsingXmlWriterAL.Add(pluginsUsingXmlWriter[i]);
                }
                else if (i < externalPluginStartIndex)
                {
                    itsExternalPluginStartIndex--;
                }
            }

            int nbrEnabledPlugin = enabledPluginsAL.Count;
            CopyArrays(nbrEnabledPlugin, enabledPluginsAL,
                nameOfEnabledPluginsAL, failedPluginsExceptionAL, pluginsUsingXmlWriterAL, out enabledPlugins, out nameOfEnabledPlugins,
                out exceptionsOfEnabledPlugins, out enabledPluginsUsingXmlWriter);
        }

        /// <summary>
        /// Turns the four lists, each nbrEnabledPlugin long, into typed arrays in the same order,
        /// so index i still refers to the same plugin in every array.
        /// </summary>
        private static void CopyArrays(	int nbrEnabledPlugin,ArrayList enabledPluginsAL,
			ArrayList nameOfEnabledPluginsAL,ArrayList failedPluginsExceptionAL,
            ArrayList pluginsUsingXmlWriterAL, out IPluggableDataExtractor[] enabledPlugins,out string[]  nameOfEnabledPlugins,
			out string[] exceptionsOfEnabledPlugins,
            out bool[] enabledPluginsUsingXmlWriter)
        {
            enabledPlugins = new IPluggableDataExtractor[nbrEnabledPlugin];
            IEnumerator ie = enabledPluginsAL.GetEnumerator();
            int i=0;
            while(ie.MoveNext())
            {
                enabledPlugins[i] = (IPluggableDataExtractor)ie.Current;
                ++i;
            }
            
            nameOfEnabledPlugins = new string[nbrEnabledPlugin];
            ie = nameOfEnabledPluginsAL.GetEnumerator();
            i = 0;
            while(ie.MoveNext())
            {
                nameOfEnabledPlugins[i] = (string)ie.Current;
                ++i;
            }
            
            exceptionsOfEnabledPlugins = new string[nbrEnabledPlugin];
            ie = failedPluginsExceptionAL.GetEnumerator();
            i = 0;
            while(ie.MoveNext())
            {
                exceptionsOfEnabledPlugins[i] = (string)ie.Current;
                ++i;
            }

            enabledPluginsUsingXmlWriter = new bool[nbrEnabledPlugin];
            ie = pluginsUsingXmlWriterAL.GetEnumerator();
            i = 0;
            while(ie.MoveNext())
            {
                enabledPluginsUsingXmlWriter[i] = (bool)ie.Current;
                ++i;
            }


        }
 
        /// <summary>
        /// Unloads each plugin and clears every array; a throwing Unload is logged and the loop
        /// goes on with the remaining plugins.
        /// </summary>
        public void Unload()
		{
			if (false == this.itsPluginsLoaded)
			{
				throw new InvalidOperationException("Data Extractor not initialized");
			}

            for (int i = 0; i < this.itsPluggins.Length; i++)
            {
                try
                {
                    this.itsPlugginNames[i] = null;
                    this.itsPlugginExceptions[i] = null;

                    if (this.itsPluggins[i] != null)
                    {
                        this.itsPluggins[i].Unload();
                    }
                }
                catch (Exception e)
                {
                    if (itsResourceManager != null)
                    {
                        string logMsg = String.Concat(
                            itsResourceManager.GetString("SH:internalError"),
                            e.ToString());
                        this.itsLogger.LogError(logMsg);
                    }
                }
                finally
                {
                    // Runs whether or not Unload threw, so no plugin reference stays in the array.
                    this.itsPluggins[i] = null;
                }
            }

            itsPluggins = null;
            itsPlugginNames = null;
            itsPlugginExceptions = null;
            itsPlugginFlagsUsingXmlWriter = null;

			// Only from here on can Load be called again.
			this.itsPluginsLoaded = false;
		}

        /// <summary>
        /// Writes the snapshot to snapFileName, overwriting any existing file. An exception from
        /// opening the file or writing the header propagates, but the writer is still flushed and
        /// closed.
        /// </summary>
        public void GetDataToFile(string snapFileName)
        {
            if (itsPluginsLoaded==false)
            {
                throw new InvalidOperationException("Data Extractor not initialized");
            }

            XmlTextWriter writer = null;
            try
            {
                
                writer = new XmlTextWriter(snapFileName, Encoding.UTF8);
                
                
                // A standalone declaration, then the root element that holds all category
                // elements. AddHeaderInfo has to run right after the start tag because attributes
                // cannot follow child content.
                writer.WriteStartDocument(true); 
                writer.WriteStartElement("cooldata");
                AddHeaderInfo(writer);

                // Internal plugins are validated only when this special setting is on.
                bool semanticCheckPluginData = Util.SpecialSettings.IsValidatePluginDataOn();
                int externalPluginStartIndex = this.itsExternalPluginStartIndex;


                
                for(int i=0; i< this.itsPluggins.Length; i++)
                {
                
                    if (this.itsPluggins[i] != null)
                    {
                        try
                        {
                            // There is one progress step per plugin, taken before its data is
                            // fetched; a null entry takes its step before its error element.
                            UpdateProgressStatusForThisCategory(itsPlugginNames[i]);
                            IPluggableDataExtractor plugin = this.itsPluggins[i];

                            // always validate external plugin data
                            if (i >= externalPluginStartIndex)
                            {
                                // Once set, it stays true for the rest of the loop, so every entry
                                // from the start index on is validated.
                                semanticCheckPluginData = true;
                            }

                            // A plugin flagged as writing to an XmlWriter is cast to that
                            // interface; all other plugins fill a detached element.
                            if (itsPlugginFlagsUsingXmlWriter[i])
                            {
                                GetDataFromPluginsUsingXmlWriter((IPluggableDataExtractorWithXmlWriter)plugin, itsPlugginNames[i], writer);
                            }
                            else
                            {
                                this.GetDataFromPluginUsingXmlElement(semanticCheckPluginData, plugin, itsPlugginNames[i], writer);                          
                            }                                
                        }
                        catch (Exception e)
                        {
                            // Any exception a plugin lets escape is logged in full and becomes an
                            // error element made of the no-data text plus the exception message.
                            if (itsResourceManager != null)
                            {
                                string logMsg = String.Concat(
                                    itsResourceManager.GetString("SH:internalError"),
                                    e.ToString());
                                this.itsLogger.LogError(logMsg);
                            }

                            AppendFailedPluginData(writer, String.Concat(this.itsMsgNoDataFoundForCategory, e.Message), itsPlugginNames[i], this.itsPluggins[i], this.itsLogger);
                        }
                    }// this.itsPluggins[i] != null             
                    else
                    {
                        // Null entries are plugins that failed naming or loading; the error
                        // attribute pairs the not-initialized text with the recorded exception.
                        UpdateProgressStatusForThisCategory(itsPlugginNames[i]);
                        AppendFailedPluginLoad(writer,
                            (this.itsMsgCategoryNotInitialized + itsPlugginExceptions[i]),
                            itsPlugginNames[i],
                            this.itsPluggins[i], 
                            this.itsLogger);
                    }
                }// for loop
                
                // Status is not valid at this point, we are done
                itsCurrentPluginStatus = null;

                // Closes the root element along with any element still left open.
                writer.WriteEndDocument();
            }
            finally
            {
                // close the writer
                if (writer != null)
                {
                    // Runs on success and on failure alike; after a failure the file may hold a
                    // partial document.
                    writer.Flush();
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Collects one plugin through a throwaway XmlDocument. The category element is filled in
        /// memory, optionally validated as a whole and copied to the writer only if it is valid. A
        /// plugin that throws inside GetData therefore leaves nothing half-written; the exception
        /// goes on to GetDataToFile, which writes the error element.
        /// </summary>
        private void GetDataFromPluginUsingXmlElement(bool validatePluginData,IPluggableDataExtractor plugin, string pluginName, 
            XmlTextWriter writer)
        {
             XmlDocument doc = new XmlDocument();
             XmlDocumentFragment fragment = doc.CreateDocumentFragment();
            XmlElement categoryNode = doc.CreateElement("c");
             // False means the version was null and an error element has already been written.
             if (this.SetTopLevelCategoryAttributes(writer, pluginName, categoryNode, plugin))
             {
                 fragment.AppendChild(categoryNode);
                 // Plugin Progress Status object will be used for updating this 
                 // that happens on a lower level, at the level of the Data Collection.
                 plugin.GetData(
                     categoryNode
                     , this
                     , this.itsLogger);

                 bool ok;

                 if (validatePluginData)
                 {
                     // The fragment's OuterXml is the category element with its data, so the
                     // validator sees the same text that is written next.
                     ok = this.ValidatePluginData(fragment.OuterXml, writer, pluginName, plugin, this.itsLogger);
                 }
                 else
                 {
                     ok = true;
                 }

                 if (ok)
                 {
                     // Writes the category element with its children; the fragment itself adds no
                     // markup.
                     fragment.WriteContentTo(writer);
                 }
            }     // topLevelCategoryAttributesSet
        }

        /// <summary>
        /// With the temp-writer setting, the plugin writes to a file first. Otherwise it writes
        /// straight into the snapshot, and its exception is caught here rather than in
        /// GetDataToFile.
        /// </summary>
        private void GetDataFromPluginsUsingXmlWriter(IPluggableDataExtractorWithXmlWriter plugin, string pluginName, XmlTextWriter writer)
        {
            if (Util.SpecialSettings.IsUseTempWriterOn())
            {
                // use intermediate writer
                this.GetDataToIntermediateWriter(pluginName, plugin, writer);
            }
            else
            {
                try
                {
                    GetDataFromOneXmlWriterPlugin(pluginName, writer, this, plugin);
                }
                catch (Exception e)
                {
                    this.ProcessExceptionGettingDataPluginUsingWriter(e, writer, pluginName, plugin);
                }
            }// USE Plugin special setting

        }

        /// <summary>
        /// The category start tag is opened here, filled by the plugin and closed by the
        /// WriteEndElement below, so the plugin has to leave its own elements balanced.
        /// </summary>
        private void GetDataFromOneXmlWriterPlugin(string pluginName, XmlTextWriter writer, IPluginProgressStatus progressStatus, IPluggableDataExtractorWithXmlWriter plugin)
        {
            if (this.SetTopLevelCategoryAttributes(pluginName, writer, plugin))
            {
                plugin.GetData(
                    writer
                    , progressStatus //this or null in case status of plugins is not interesting
                    , this.itsLogger);

                // just need to close the element we opened in SetTopLevelCategoryAttributes(...)
                writer.WriteEndElement();
            }			
        }


        /// <summary>
        /// Shared failure path for writer plugins: it logs the full exception and writes an error
        /// element that carries only the exception's message.
        /// </summary>
        private void ProcessExceptionGettingDataPluginUsingWriter(Exception e, XmlTextWriter writer, string pluginName, IPluggableDataExtractor plugin)
        {
            if (itsResourceManager != null)
            {
                string logMsg = String.Concat(
                    itsResourceManager.GetString("SH:internalError")
                    , e.ToString());
                this.itsLogger.LogError(logMsg);
            }
            AppendFailedPluginData(writer, String.Concat(this.itsMsgNoDataFoundForCategory, e.Message)
                , pluginName, plugin, this.itsLogger);
        }

        /// <summary>
        /// Creates an intermediate file into which the plugin writes its data. 
        /// The data is validated if needed , and then is appended to the to 
        /// writer parameter.
        /// </summary>
        /// <returns>the name of the intermediate file</returns>
        private string GetDataToIntermediateWriter(string pluginName, IPluggableDataExtractorWithXmlWriter plugin, XmlTextWriter writer)
        {
            // GetTempFileName creates an empty file, which the finally block removes whatever
            // happens.
            string tempFileName = Path.GetTempFileName();
            try
            {
                // The encoding is UTF-8 without a byte order mark, and no WriteStartDocument call
                // is made, so the file holds bare elements that can be copied raw into the middle
                // of the snapshot.
                XmlTextWriter tempWriter = new XmlTextWriter(tempFileName, new UTF8Encoding(false));
                try
                {
                    GetDataFromOneXmlWriterPlugin(pluginName, tempWriter, this, plugin);
                }
                finally
                {
                    // Closing before the file is read back puts all output on disk and releases
                    // the file.
                    tempWriter.Flush();
                    tempWriter.Close();
                }


                bool dataOk = true;

                bool validatePluginData = Util.SpecialSettings.IsValidatePluginDataOn();
                if (validatePluginData)
                {
                    // if data is not OK than something failed

                    TextReader reader = new StreamReader(tempFileName);
                    string dataString = reader.ReadToEnd();
                    reader.Close();
                    string errorMsg = null;
                    // The whole file is validated as one string. On failure an error element takes
                    // the place of the data, and the file is not copied.
                    dataOk = this.itsValidator.IsValidPluginData(dataString, out errorMsg);

                    if (dataOk == false)
                    {
                        this.AppendFailedPluginData(writer, String.Concat(this.itsMsgCategoryDataFailedValidation, errorMsg),
                            pluginName, plugin, this.itsLogger);
                    }
                }


                // write the temporary file to output writer
                if (dataOk)
                {
                    AppendIntermediateFileToWriter(tempFileName, writer);
                }
            }
            catch (Exception e)
            {
                // Covers plugin exceptions as well as errors while reading, validating or copying
                // the temporary file.
                this.ProcessExceptionGettingDataPluginUsingWriter(e, writer, pluginName, plugin);
            }
            finally
            {
                if (File.Exists(tempFileName))
                {
                    File.Delete(tempFileName);
                }
            }

            return tempFileName;
        }

        /// <summary>
        /// Appends the content of a file to the writer
        /// </summary>
        private static void AppendIntermediateFileToWriter(string tempFileName, XmlTextWriter writer)
        {
            // Copies the file in blocks of 8192 characters through WriteRaw, which writes the text
            // as it is, without escaping or checking it.
            StreamReader inputTxtReader = new StreamReader(tempFileName);
            try
            {

                int nbrRead = 0;
                char[] holder = new char[8192];

                do
                {
                    nbrRead = inputTxtReader.Read(holder, 0, holder.Length);

                    // The loop ends after the first read that returns fewer characters than the
                    // buffer holds; at end of file Read returns 0 and the empty write does
                    // nothing.
                    writer.WriteRaw(holder, 0, nbrRead);
                } while (nbrRead == holder.Length);
            }
            finally
            {
                inputTxtReader.Close();
            }
        }


        /// <summary>
        /// Sets the name and schema attributes on the detached element. A null version is logged,
        /// writes an error element and returns false; an exception from PluginVersion is not caught
        /// here. A description that is null or throws is logged and, like an empty one, left out.
        /// </summary>
        private bool SetTopLevelCategoryAttributes(XmlTextWriter writer, string pluginName, XmlElement categoryNode, IPluggableDataExtractor plugin)
        {
            categoryNode.SetAttribute("n", pluginName);
            PluginSchemaVersion version = plugin.PluginVersion;
			if (version != null)
			{
                categoryNode.SetAttribute("schema", version.ToString());
			}
			else
			{
				itsLogger.LogError("Plugin returned a null version object - Plugin: " + pluginName);
				this.AppendFailedPluginData(writer, 
					this.itsMsgNoDataFoundForCategory + " Null PluginVersion", 
					pluginName, plugin, this.itsLogger);
				return false;
			}
 
            string categoryDesc = null;
            try
            {
                categoryDesc = plugin.CategoryDescription;
                if (categoryDesc == null)
                {
                    itsLogger.LogError("SetTopLevelCategoryAttributes: got null category description for plugin " + pluginName);
                }
            }
            catch (Exception e)
            {
                itsLogger.LogError("SetTopLevelCategoryAttributes: could not get category description for a plugin\n"+e.ToString());
            }

            if (categoryDesc != null && categoryDesc.Equals(string.Empty) == false)
            {
                categoryNode.SetAttribute("descrip", categoryDesc);
            }
            return true;
        }

		/// <summary>
		/// Writer counterpart of the overload above. It checks the version and reads the
		/// description before writing anything, then opens the category element and leaves it open
		/// for the plugin's data; the caller closes it.
		/// </summary>
		private bool SetTopLevelCategoryAttributes(string pluginName, XmlTextWriter writer, IPluggableDataExtractor plugin)
        {
			PluginSchemaVersion version = plugin.PluginVersion;
			if (version == null) 
			{
				itsLogger.LogError("Plugin returned a null version object - Plugin: " + pluginName);
				this.AppendFailedPluginData(writer, 
					this.itsMsgNoDataFoundForCategory + " Null PluginVersion", 
					pluginName, plugin, this.itsLogger);
				return false;
			}

            string categoryDesc = null;
            try
            {
                categoryDesc = plugin.CategoryDescription;
                if (categoryDesc == null)
                {
                    itsLogger.LogError("SetTopLevelCategoryAttributes: got null category description for plugin " + pluginName);
                }
            }
            catch (Exception e)
            {
                itsLogger.LogError("SetTopLevelCategoryAttributes: could not get category description for a plugin\n"+e.ToString());
            }
            
            // Nothing is written before this point, so a null version leaves the writer with only
            // the error element.
            writer.WriteStartElement("c");
			writer.WriteAttributeString("n",pluginName);
			writer.WriteAttributeString("schema", version.ToString());

            if ((categoryDesc!=null) && categoryDesc.Equals(string.Empty)==false)
            {
				writer.WriteAttributeString("descrip", categoryDesc);
            }
            return true;
        }


        /// <summary>
        /// Runs the validator on the XML text. If the text fails, it writes an error element of the
        /// failed-validation text plus the validator's message; the caller writes the data only
        /// when this returns true.
        /// </summary>
        private bool ValidatePluginData(
            string xmlToValidate
            , XmlTextWriter writer
            , string plugginName
            , IPluggableDataExtractor plugin
            , ILoggable logger)
        {
            string errorMsg = null;

            bool ok = this.itsValidator.IsValidPluginData(xmlToValidate, out errorMsg);
            if (!ok)
            {
                this.AppendFailedPluginData(writer, 
                    (this.itsMsgCategoryDataFailedValidation + errorMsg), 
                    plugginName, plugin, logger);
            }
            return ok;
        }



        /// <summary>
        /// Builds the UpdateStatus prefix from the resource format and the category name, then
        /// reports it and advances one step. It is called once per array entry, which matches
        /// GetNumberSteps.
        /// </summary>
        private void UpdateProgressStatusForThisCategory(string categoryName)
        {
            this.itsCurrentPluginStatus = String.Format(this.itsMsgFormatProgressStatus, categoryName);
            if (this.itsProgressStatus != null)
            {
		        this.itsProgressStatus.UpdateStatus(this.itsCurrentPluginStatus);
		        this.itsProgressStatus.OneStep();
            }
        }

		private void AddHeaderInfo(XmlTextWriter writer)
		{
			// Root attributes: snapshot schema 3, machine name, local date and time, comma-joined
			// names of all enabled plugins (for example "A,B"), domain-qualified user and PATH.
			const int snapFileSchemaVersion = 3;
            writer.WriteAttributeString("schema", snapFileSchemaVersion.ToString());
			writer.WriteAttributeString("computer", Environment.MachineName);
			DateTime now = DateTime.Now;
			writer.WriteAttributeString("date", Util.DiffInternalDates.getDateString(now));
			writer.WriteAttributeString("time", Util.DiffInternalDates.getTimeString(now));
			StringBuilder pluginsNameSB = new StringBuilder();
			// Plugins that failed naming appear as "NoName"; null names are skipped, and no extra
			// comma is added for them.
			foreach(String pluginName in this.itsPlugginNames)
			{
				if (pluginName != null)
				{
					if (pluginsNameSB.Length > 0)
					{
						pluginsNameSB.Append(',');
					}
					pluginsNameSB.Append(pluginName);
				}
			}
			writer.WriteAttributeString(CollectorSchema.XmlConstants.Attributes.kPluginNames, pluginsNameSB.ToString());

			writer.WriteAttributeString("user", Environment.UserDomainName + "\\" + Environment.UserName);
			writer.WriteAttributeString("PATH", Environment.GetEnvironmentVariable("PATH"));		
		}
        /// <summary>
        /// Writes the same error element as a data failure; here plugin is null, so no description
        /// or schema is read.
        /// </summary>
        private void AppendFailedPluginLoad(XmlTextWriter writer, string message, string pluginName, IPluggableDataExtractor plugin, ILoggable logger)
        {
            AppendFailedPluginData(writer, message, pluginName, plugin, logger);        
        }
		/// <summary>
		/// Writes a complete, empty "c" element with name and error attributes. Description and
		/// version are each read in their own try, so a plugin that throws on them still gets its
		/// element; both are skipped when plugin is null.
		/// </summary>
		private  void AppendFailedPluginData(XmlTextWriter writer, string message, string pluginName, IPluggableDataExtractor plugin, ILoggable logger)
		{
            string categoryDesc = null;
            PluginSchemaVersion version = null;
            if (plugin != null)
            {
                try
                {
                    categoryDesc = plugin.CategoryDescription;
                }
                catch (Exception e)
                {
                    logger.LogError("AppendFailedPluginData: could not get category description for a plugin\n" + e.ToString());
                }
                try
                {
                    version = plugin.PluginVersion;
                }
                catch (Exception e)
                {
                    logger.LogError("AppendFailedPluginData: could not get version for a plugin\n" + e.ToString());
                }
            }

			writer.WriteStartElement("c");
			writer.WriteAttributeString("n",pluginName);

            // Line breaks, as found in exception text, become spaces, so the error attribute stays
            // on one line.
            message = message.Replace("\r", " ");
            message = message.Replace("\n", " ");
            writer.WriteAttributeString("error",message);
            if ((categoryDesc!=null) && categoryDesc.Equals(String.Empty)==false)
            {
                writer.WriteAttributeString("descrip", categoryDesc);
            }
			if (version != null)
			{
				writer.WriteAttributeString("schema",version.ToString());
			}
			writer.WriteEndElement();
		}
		#region IProgressStatus Members
		/// <summary>
		/// Replaces the listener given to the constructor; null turns progress reporting off.
		/// </summary>
		public void SetProgressStatus(IProgressStatus interestedParty)
		{
            itsProgressStatus = interestedParty;
        }
		/// <summary>
		/// Counts one step per entry, failed ones included, just as GetDataToFile takes one step
		/// per entry. It works only between Load and Unload, while the array is set.
		/// </summary>
		public int GetNumberSteps()
        {
            return this.itsPluggins.Length;
		}
		#endregion

		#region IPluginProgressStatus Members

		/// <summary>
		/// Plugins call this during GetData, and their text is appended to the current category
		/// prefix. Outside GetDataToFile's loop the prefix is null, and the call does nothing.
		/// </summary>
		public void UpdateStatus(string newStatus)
		{
			if (itsProgressStatus != null && itsCurrentPluginStatus != null)
			{
				this.itsProgressStatus.UpdateStatus(itsCurrentPluginStatus + newStatus);
			}
		}

		#endregion


        /// <summary>
        /// Returns a copy, so callers cannot change the stored names; like GetNumberOfPlugins, it
        /// works only after Load has run.
        /// </summary>
        public string [] GetNamesOfAllPlugins()
        {
            return (string[])this.itsPlugginNames.Clone();
        }

        public int  GetNumberOfPlugins()
        {
            return this.itsPlugginNames.Length;
        }
    }
}
