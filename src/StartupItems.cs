using System;
using System.IO;
using System.Resources;
using System.Xml;
using System.ServiceProcess;
using Microsoft.Win32;

using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.ProgressStatus;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.Util;
using Pelvevel.Diff.SharedResources;

namespace Pelvevel.Diff.Collector
{
	/// <summary>
	/// Lists boot-time programs from the HKLM Run key and from the legacy Win.ini file, both under
	/// one Startup Items category.
	/// </summary>
	public class StartupItems : PluginWithSharedResource
	{
		private const string kPluginName       = "Startup Items";
		private const string kPluginDescrip    = "res://Pelvevel.Diff.SharedResources.dll/Pelvevel.Diff.SharedResources.internalPluginDescriptions.StartupItems.htm";
		private const string kKeyStartupItems  = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
		private const string kWinIni           = @"%windir%\Win.Ini";
		private const string kIniFileCountFormat = "{0} items";
		private const string kAttributeIniFileUnknownLine = "(data)";
		private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion(2,0);

		public StartupItems( SharedResAccessor rm, PluginAddInfoAccessor addInfoResource ) : base(rm, addInfoResource) { }
        public override string     CategoryName   { get { return kPluginName; } }
        public override PluginSchemaVersion PluginVersion  { get { return kPluginVersion; } }
        public override string     CategoryDescription   { get { return itsAddInfoResource.GetHtml("StartupItems"); } }

		// ----------------------------------------------------------------------------
		// Include method's that implement the starup items as a virtual method.
		// Complex data gathering will involve file operations, etc and as such
		// can cause the plugin to fail.  We need to wrap these method calls so
		// as to allow for robust error handling at the plugin level.
		// ----------------------------------------------------------------------------

		protected override void AddAllData(XmlElement pStartupItemsNode, IPluginProgressStatus interestedParty,
											ILoggable traceLogger)
		{
			// Both sources are always written. Each handles its own errors, so a registry failure
			// never stops the ini scan.
			ProcessStartupRunKey(pStartupItemsNode, traceLogger);
			ProcessIniFile(kWinIni, pStartupItemsNode, traceLogger);
		}

        /// <summary>
        /// For applications that don't have registry keys that show a list of start-up programs, there are applications
        /// that contain .ini files. With this test case, we will check to see if the locaiton of an INI file reads correctly.
        /// </summary>
        /// <param name="pIniFilename">an string with the windows path of the INI to test</param>
        public void TestProcessIniFile(string pIniFilename, XmlElement pParentNode, ILoggable pLog)
        {
            ProcessIniFile(pIniFilename, pParentNode, pLog);
        }
        #region private methods
        private void ProcessIniFile(string pIniFilename, XmlElement runAtStartupDataNode,
										ILoggable pLog)
        {
            // The default ini path holds %windir%, so it has to be expanded before it can be
            // opened. Only the bare file name becomes the node name.
            string iniFileFullPath = Environment.ExpandEnvironmentVariables(pIniFilename);
			string iniFileName = Path.GetFileName(iniFileFullPath);
			
			// add place holder for all ini file keys
			XmlElement iniRootNode = PluginHelper.AppendSubCategoryNode(iniFileName, runAtStartupDataNode);

			int lineNumber = 0;
            try
            {
                // An ini file that is missing leaves an empty subcategory node and no error. Any
                // other read failure marks that node with an error attribute.
                using (StreamReader iniReader = new StreamReader(iniFileFullPath))
                {
					XmlElement iniKeyNode = null;		// place holder for each ini file key's node
					int keyCount = 0;

					// lineNumber is counted from 1 and moves with every physical line, blank and
					// comment lines included, so logged positions match the file.
					string lineData = iniReader.ReadLine();
					lineNumber = 1;
                    while (lineData != null)
                    {
                        lineData = lineData.Trim();
                        // Blank lines and lines starting with ';' are skipped before any section
                        // or key test.
                        if (lineData.Length > 0 && !lineData.StartsWith(";"))
                        {
							// new key ([key]) item or parameter key=value
							if      (lineData.StartsWith("[") && lineData.EndsWith("]"))
							{
								// Starting a new section closes off the previous one, which gets
								// the number of entries read under it (for example "3 items").
								if (iniKeyNode != null)
								{
									string keyCountData = string.Format(kIniFileCountFormat, keyCount);
									iniKeyNode.SetAttribute("missing", keyCountData);
								}

								// This strips only the outer brackets, so "[windows]" becomes
								// "windows". Inner text is kept as it is and is not trimmed.
								string key = lineData.Substring(1, lineData.Length-2);
								iniKeyNode = PluginHelper.AppendSubCategoryNode(key, iniRootNode);
								keyCount = 0;
							}
							else if (lineData.IndexOf("=") > 0 && iniKeyNode != null)
							{	// important parameter!
								int equalIndex = lineData.IndexOf("=");
								string parameter = lineData.Substring(0, equalIndex).Trim();
								string parameterValue = lineData.Substring(equalIndex+1).Trim();
								PluginHelper.AppendStringData(parameter, parameterValue, iniKeyNode);
								keyCount++;
							}
							else 
							{	// some unknown element of interest in ini file
								// A line that comes before any section is still recorded under the
								// file node with the "(data)" name. A malformed line inside a
								// section is only logged.
								if (iniKeyNode == null)
								{	// parameter without a key;
									PluginHelper.AppendStringData(kAttributeIniFileUnknownLine, lineData, iniRootNode);
									keyCount++;
								}
								
								string unknownIniError = "Skipping mis-formatted item in {0} at line {1}: {2}";
								string unknownIniErrorData = string.Format(unknownIniError, iniFileName, lineNumber, lineData);
								pLog.LogError(unknownIniErrorData);
							}
						}
                        lineData = iniReader.ReadLine();
                        lineNumber++;
                    }
                    iniReader.Close();

					// The last section never meets a following header, so its count has to be set
					// here after the loop ends.
					if (iniKeyNode != null)
					{
						string keyCountData = string.Format(kIniFileCountFormat, keyCount);
						iniKeyNode.SetAttribute("missing", keyCountData);
					}
                }
            }
            catch (System.IO.FileNotFoundException)
            {
				// There isn't anything interesting in a missing file,
				//  so we don't display any data
			}
            catch (Exception e)
            {
				iniRootNode.SetAttribute("error", e.Message);
				string iniErrorMsg = "Error parsing {0} at line {1}\r\n{2}";
				string iniErrorMsgData = string.Format(iniErrorMsg, iniFileName, lineNumber, e.ToString());
				pLog.LogError(iniErrorMsgData);
            }
        }

        private void ProcessStartupRunKey(XmlElement pStartupItemsNode, ILoggable traceLogger)
        {
            try
            {
                // The display path is fixed to HKLM, so the node name stays the same whether or
                // not the key opens.
                using (RegistryKey runKey = Registry.LocalMachine.OpenSubKey(kKeyStartupItems))
				{
					XmlElement runAtStartupDataNode = PluginHelper.AppendSubCategoryNode(
																	@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
																	pStartupItemsNode);
					// If the Run key is missing, the node is kept and given a key-does-not-exist
					// error attribute.
					if (runKey != null) 
					{
						ProcessAllStartupItems(runKey, runAtStartupDataNode, traceLogger);
						runKey.Close();
					}
					else
					{
						AddKeyDoesnotExistErrorAttribute(kKeyStartupItems, runAtStartupDataNode);
					}
				}
            }
            catch (Exception se)
            {		// cannot read the Run key or its programs, catch error and print to log
                PluginHelper.AppendCategoryNodeWithError(kKeyStartupItems, 
					se.Message, pStartupItemsNode);
				traceLogger.LogError("Error: startup item: can't access registry key.\n" + se.ToString());
            }
        }

        private void ProcessAllStartupItems(RegistryKey runKey, XmlElement runAtStartupDataNode,
											ILoggable traceLogger)
        {
			string[] valueNames = runKey.GetValueNames();   // type: REG_SZ - example is line VMwareUser=C:\Program...
            foreach (string valueName in valueNames) 
            {
				// Skips the unnamed default value. Values that are not strings are dropped by the
				// 'as string' cast without an error.
				if (valueName != null  &&  valueName.Length > 0) 
				{
					string regValue = runKey.GetValue(valueName) as string;   // C:\Program Files\VMware\VMware Tools\VMware

					if (regValue != null)
					{
						string             exeName;
						bool               isLogError;
						XmlElement         appElement;
						string             errorMsg  = string.Empty;

						isLogError = false;
						
						exeName = FindLeadingExeName(regValue);
						if (exeName.Length > 0)
						{
							// For rundll32 entries the DLL being launched is what gets reported,
							// not rundll32 itself.
							if (exeName.ToLower().EndsWith("rundll32.exe"))
							{
								exeName = FindRundllDllName(regValue);
								if (exeName.Length <= 0)
								{
									isLogError = true;
									errorMsg = "Unable to determine name of DLL from: " + regValue;
								}
							}
						}
						else
						{
							isLogError = true;
							errorMsg = "Unable to determine name of EXE from: " + regValue;
						}

						// An entry whose program cannot be resolved is only logged and gets no XML
						// node.
						if (!isLogError)
						{
							appElement = PluginHelper.AppendSubCategoryNode(valueName, valueName, null, runAtStartupDataNode);

							PluginHelperFileNodes.AppendEnvVarProgramFileNodeWithVersion(exeName, appElement, traceLogger);
						}
						else
						{
							traceLogger.LogError("ProcessAllStartupItems: " + errorMsg);
						}
					}
				}
			}
		}

        /// <summary>
        /// Takes the text between the first space and the first comma. For example, "rundll32.exe
        /// foo,Entry" gives "foo", which then becomes "foo.dll".
        /// </summary>
        private string FindRundllDllName(string pValue)
        {
			// look for rundll32.exe [f:\pgm files\test\testapp.dll,test3000]
            int dllStartIndex = pValue.IndexOf(" ") + 1;
            int dllLength = pValue.IndexOf(",") - dllStartIndex;
            // If there is no space, or the comma comes before the space, the result is empty and
            // the caller logs an error.
            if (dllStartIndex > 0 && dllLength > 0)
            {
                string dllFile = pValue.Substring(dllStartIndex, dllLength);
                // insert dll extension if it's missing
                if (dllFile.IndexOf(".") == -1) dllFile = dllFile + ".dll";
                return dllFile;
            }
            else
            {
                return string.Empty;
            }
        }

        private static string FindLeadingExeName(string pValue)
        {
            // replace any environment variable with real path
			string pathAndParams = System.Environment.ExpandEnvironmentVariables(pValue);
			
			// A command with no backslash is treated as a bare program name and resolved against
			// the Windows folders.
			if (pathAndParams.IndexOf("\\") <= -1)
			{	// e.g. "loadqm.exe"
				pathAndParams = GetProgramWithPath(pathAndParams);
				if (pathAndParams == null)
					return string.Empty;
			}
			
			string exePath = FileUtil.ExtractFullExePathFromPathAndParams(pathAndParams, false);

			if (exePath == null)
			{
				return string.Empty;
			}
			else
			{
				return exePath;
			}
        }

		/// <summary>
		/// Tries System32 first and then falls back to %SystemRoot%. The fallback path is returned
		/// without checking that it exists.
		/// </summary>
		private static string GetProgramWithPath(string program)
		{	// Check in System32 first, then Windows folder
			string path = @"%SystemRoot%\System32\" + program;
			path = System.Environment.ExpandEnvironmentVariables(path);
			if ( !File.Exists(path) )
			{	// check in %SystemRoot% instead
				path = @"%SystemRoot%\" + program;
				path = System.Environment.ExpandEnvironmentVariables(path);
			}
			return path;
		}
        #endregion
	}
}
