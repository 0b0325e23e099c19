using System;
using System.IO;
using System.Xml;
using System.Security;
using Microsoft.Win32;

using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.SharedResources;

namespace Pelvevel.Diff.Collector
{
    /// <summary>
    /// Collect Active Setup, Internet Explorer and Outlook Components info on a machine.
    /// </summary>
    public class ActiveSetup : PluginWithSharedResource
    {
        private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion (4, 2);

        #region constants

        private const string kPluginName = "IE/Outlook Components";
        // resource access format string. Access via SharedResourceConnector class.
        private const string kPluginDescrip = "res://Pelvevel.Diff.SharedResources.dll/" +
            "Pelvevel.Diff.SharedResources.internalPluginDescriptions.ActiveSetup.htm";
        // registry keys
		
        private const string kKeyActiveSetup = "SOFTWARE\\Microsoft\\Active Setup\\Installed Components";
        private const string kKeyMime = "SOFTWARE\\Microsoft\\Active Setup\\MimeFeature";
        private const string kKeyIEBrowserHelper = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer" +
            "\\Browser Helper Objects";
        private const string kKeyIEExtension = "SOFTWARE\\Microsoft\\Internet Explorer\\Extensions";
        private const string kKeyIESettings = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        // output XML data for sub category
        // attributes
        private const string kAttributeProduct = "Product";
        private const string kAttributeVersion = "Version";
        private const string kAttributeId = "Component Id";

        // for subcategory Mime Mapping
        private const string kSubCategoryMimeMapping = "Mime Mapping";

        // for subcategory install component
        private const string kSubCategoryInstalledComponent = "Installed Components";

        // for subcategory IE Browser Helper
        private const string kSubCategoryIEBrowserHelper = "Helper Objects";

        // for subcategory IE Extensions
        private const string kSubCategoryIEExtensions = "IE Extensions";
        // end of output XML data for sub category

        // for IE 'Tools | Internet Options' subcategory
        private const string kSubCategoryIESettings = "IE User Settings";
        #endregion constants

        public ActiveSetup(SharedResAccessor rm, PluginAddInfoAccessor addInfoResource)
            : base (rm, addInfoResource) {}

        // start of interface methods and properties

        /// <summary>
        /// Interface method to get the unique name of the plugin.
        /// </summary>
        /// <returns>the unique name of the plugin.</returns>
        public override string CategoryName
        {
            get
            {
                return kPluginName;
            }
        }

        /// <summary>
        /// Interface method to get the version of the plugin.
        /// </summary>
        /// <returns>the version of the plugin.</returns>
        public override PluginSchemaVersion PluginVersion
        {
            get
            {   // Remember to increment the plugin schema schemaVersion number above if schema changes!!!
                return kPluginVersion;
            }
        }

        /// <summary>
        /// Interface method to get the description of the plugin as a HTML string.
        /// </summary>
        /// <returns>plugin description, an HTML string.</returns>
        public override string CategoryDescription
        {
            get
            {
                return itsAddInfoResource.GetHtml("ActiveSetup");
            }
        }

        // end of interface methods and properties
        /*******************************************************/

        #region internal static methods
        /// <summary>
        /// Packs the install component data into the parent node and 
        /// children nodes. It requires the parent node passed to it to
        /// be the node for the install components category
        /// </summary>
        /// <param name="categoryDataNode">The node to put the data to</param>
        protected override void AddAllData (XmlElement categoryDataNode,
            IPluginProgressStatus interestedParty, ILoggable traceLogger)
        {
            // Open the install component data base
            try
            {
                // Each of the five sections below has its own try block, so a SecurityException on
                // one registry key records an error node for that section only and the remaining
                // sections are still collected.
                using (RegistryKey myRegistryKey = Registry.LocalMachine.OpenSubKey(kKeyActiveSetup))
                {
                    // OpenSubKey returns null when the key is absent, so a missing key becomes an
                    // error node rather than an exception.
                    if (myRegistryKey != null)
                    {
                        XmlElement installList = PluginHelper.AppendSubCategoryNode(kSubCategoryInstalledComponent,
                            categoryDataNode);

                        // loop through all install component keys
                        // store the component key name, version info,product info and
                        // signature information all at the same time
                        ProcessAllComponentKeys(myRegistryKey, installList, traceLogger);
                    }
                    else
                    {
                        AppendCategoryKeyDoesnotExistError(kSubCategoryInstalledComponent, kKeyActiveSetup,
                            categoryDataNode);
                    }
                }
            }
            catch (SecurityException seEx)
            {
                PluginHelper.AppendCategoryNodeWithError(kSubCategoryInstalledComponent, seEx.Message,
                    categoryDataNode);
                traceLogger.LogError("Error: ActiveSetup 1: can't access one registry key." + "\n" + seEx.ToString());
            }

            // get the mime feature subKey
            try
            {
                using (RegistryKey myRegistryKey = Registry.LocalMachine.OpenSubKey(kKeyMime))
                {
                    if (myRegistryKey != null)
                    {
                        XmlElement mimeMappingNode = PluginHelper.AppendSubCategoryNode(kSubCategoryMimeMapping,
                            categoryDataNode);
                        ProcessAllMimeKeys(myRegistryKey, mimeMappingNode,
                            traceLogger);
                    }
                    else
                    {
                        AppendCategoryKeyDoesnotExistError(kSubCategoryMimeMapping, kKeyMime,
                            categoryDataNode);
                    }
                }
            }
            catch (SecurityException seEx)
            {
                PluginHelper.AppendCategoryNodeWithError(kSubCategoryMimeMapping, seEx.Message,
                    categoryDataNode);
                traceLogger.LogError("Error: ActiveSetup 2: can't access one registry key." + "\n" + seEx.ToString());
            }

            // append IE browser helper obj.
            try
            {
                // Unlike the installed components, MIME and user settings sections, a missing
                // helper objects key adds no node at all, so the snapshot simply has no such
                // subcategory.
                using (RegistryKey myRegistryKey = Registry.LocalMachine.OpenSubKey(kKeyIEBrowserHelper))
                {
                    if (myRegistryKey != null)
                    {
                        XmlElement browserHelperNode = PluginHelper.AppendSubCategoryNode(kSubCategoryIEBrowserHelper,
                            categoryDataNode);

                        ProcessAllHelperObjects(myRegistryKey, browserHelperNode, traceLogger);
                    }
                }

            }
            catch (SecurityException seEx)
            {
                PluginHelper.AppendCategoryNodeWithError(kSubCategoryIEBrowserHelper, seEx.Message,
                    categoryDataNode);
                traceLogger.LogError("Error: ActiveSetup 3: can't access one registry key." + "\n" + seEx.ToString());
            }
  
            // append IE extensions
            try
            {
                // A missing extensions key is also silently skipped; only a SecurityException
                // produces an error node here.
                using (RegistryKey myRegistryKey = Registry.LocalMachine.OpenSubKey(kKeyIEExtension))
                {
                    if (myRegistryKey != null)
                    {
                        XmlElement extensionsNode = PluginHelper.AppendSubCategoryNode(kSubCategoryIEExtensions,
                            kSubCategoryIEExtensions, null, categoryDataNode);


                        ProcessAllIEExt(myRegistryKey, extensionsNode, traceLogger);
                    }
                }

            }
            catch (SecurityException seEx)
            {
                PluginHelper.AppendCategoryNodeWithError(kSubCategoryIEExtensions, seEx.Message,
                    categoryDataNode);
                traceLogger.LogError("Error: ActiveSetup 4: can't access one registry key." + "\n" + seEx.ToString());
            }


            // append IE settings (these are user-specific settings under HKEY_CURRENT_USER)
            try
            {
                // This section reads HKEY_CURRENT_USER, so its contents depend on the account the
                // collector runs under, while the other sections read HKEY_LOCAL_MACHINE.
                using (RegistryKey myRegistryKey = Registry.CurrentUser.OpenSubKey(kKeyIESettings))
                {
                    if (myRegistryKey != null)
                    {
                        XmlElement settingsNode = PluginHelper.AppendSubCategoryNode(kSubCategoryIESettings,
                            categoryDataNode);

                        ProcessAllIEUserSettingsKey(myRegistryKey, settingsNode, traceLogger);
                    }
                    else 
                    {
                        AppendCategoryKeyDoesnotExistError(kSubCategoryIESettings, kKeyIESettings,
                            categoryDataNode);
                    }
                }
            }
            catch (SecurityException seEx)
            {
                PluginHelper.AppendCategoryNodeWithError(kSubCategoryIESettings, seEx.Message,
                    categoryDataNode);
                traceLogger.LogError("Error: ActiveSetup 5: can't access one registry key." + "\n" + seEx.ToString());
            }

        }// end of AddAllData ()

        /// <summary>
        /// Gets all Proxy Settings for a user from the key HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings
        /// and appends each value that is found.
        /// </summary>
        /// <param name="key">(RegistryKey) containing the IE settings</param>
        /// <param name="node">(XmlElement) node to append XML tags to</param>

        private void ProcessAllIEUserSettingsKey(RegistryKey key, XmlElement node, ILoggable traceLogger)
        {
            // Only these five named values are recorded; any other value under Internet Settings
            // is ignored.
            String[] settingNames = new String[] {"AutoConfigURL", "ProxyServer", "ProxyEnable", "ProxyOverride",
                "EnableHttp1_1"} ;

            foreach (string settingName in settingNames)
            {
                try
                {
                    object val = key.GetValue(settingName);

                    if (val != null)
                    {
                        // Values of other registry types, such as binary or multi-string, are
                        // skipped without a log entry, so a setting stored in another type never
                        // appears in the snapshot.
                        if (val is String || val is Int32)
                        {
                            PluginHelper.AppendStringData(settingName, val.ToString(), settingName, node);
                        }
                    }
                }
                catch (SecurityException seEx)
                {
                    traceLogger.LogError("Error: ActiveSetup ProcessAllIEUserSettingsKey: can't access registry key "
                        + settingName + "\n" + seEx.ToString());
                }
            }

        }

        // functions for processing Browser Helper Objects
        private void ProcessAllHelperObjects(RegistryKey myRegistryKey, XmlElement parentNode, ILoggable traceLogger)
        {
            // icon object will default to install components generic icon
            String missingIconObj = null;

            String[] subKeyNames = myRegistryKey.GetSubKeyNames();
            
            foreach (string name in subKeyNames)
            {
                String nodeName = name;

                // A node is added for every helper object key even when its CLSID cannot be
                // resolved, so the key name itself always reaches the snapshot.
                XmlElement helperNode = PluginHelper.AppendSubCategoryNode(name, nodeName, missingIconObj,
                    parentNode);

                // open CLSID
                RegistryKey CLSIDKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + name);

                // The CLSID key is opened outside a using block, so this try/finally is what
                // releases it on every path.
                try
                {
                    if (CLSIDKey != null)
                    {
                        // Get class name
                        string className = (String)CLSIDKey.GetValue(null);
                        if (className != null)
                        {

                            // From here on the node name is the class name, so the Product string
                            // data below is filed under the class name inside the key node.
                            nodeName = className;

                            XmlElement classNameNode = PluginHelper.AppendSubCategoryNode(className, nodeName, missingIconObj,
                                helperNode);

                            // find product name (no uniform way to find this in BHO
                            String product = null;

                            // Find shell extension (.dll|.ocx) file for browser helper object
                            using (RegistryKey shellKey = CLSIDKey.OpenSubKey("InprocServer32"))
                            {
                                if (shellKey != null)
                                {
                                    product = (string)shellKey.GetValue(null);
                                }
                                // shell key

                            }

                            if (product != null)
                            {
                                // Check whether file exists
                                if (File.Exists(product))
                                {
                                    // Get filename from full path of file for product name
                                    int pathSepLocation = className.LastIndexOf(@"\");
                                    if (pathSepLocation != -1)
                                    {
                                        product = className.Substring(pathSepLocation + 1);
                                    }

                                    // Add 'File node data' for <MenuText> element
                                    PluginHelperFileNodes.AppendFileNode(product, classNameNode,
                                        true, false, traceLogger);
                                }
                                else
                                {
                                    // A server path that does not exist on disk is still recorded
                                    // as plain text, so a missing file remains visible in the
                                    // snapshot.
                                    PluginHelper.AppendStringData(kAttributeProduct, product,
                                        nodeName, helperNode);
                                }
                            }
                        }
                    } // CLSID key

                }
                finally
                {
                    if (CLSIDKey != null)
                    {
                        CLSIDKey.Dispose();
                    }
                }
            } // Sub key loop

         }// ProcessAllHelperObjects
 
        // functions for processing Internet Explorer Extensions
        private void ProcessAllIEExt(RegistryKey myRegistryKey, XmlElement parentNode, ILoggable traceLogger)
        {
            String[] IEExtensions = myRegistryKey.GetSubKeyNames();
            foreach (String extName in IEExtensions)
            {
                // icon object will default to install components generic icon
                String missingIconObj = null;
                String nodeName;
                String productString;

                // Try for product name for sub key, if not, just use unique
                // identifier as name for sub category element
                String productName = FindProductNameFromIEExtKeyValues(myRegistryKey, extName);
                if (productName == null)
                {
                    productName = extName;
                    nodeName = extName; // The UID
                    productString = extName;
                }
                else
                {
                    // For example product "Research" with key "{ABC}" gives the node name
                    // "Research (UID: {ABC})", which keeps two extensions with the same display
                    // text apart.
                    nodeName = productName + " (UID: " + extName + ")";
                    productString = productName;
                }

                XmlElement IEMenuTextNode = PluginHelper.AppendSubCategoryNode(nodeName, productString,
                    missingIconObj, parentNode);

                // Opened outside a using block, so the finally below releases it.
                RegistryKey aKeyWithKeyValues = myRegistryKey.OpenSubKey(extName);

                try
                {
                    if (aKeyWithKeyValues != null)
                    {
                        ProcessAllIEExtensionsKeyValues(aKeyWithKeyValues, IEMenuTextNode, traceLogger);
                    }
                }
                finally
                {
                    if (aKeyWithKeyValues != null)
                    {
                        aKeyWithKeyValues.Dispose();
                    }
                }
            } // Sub key loop

        }// ProcessAllIEExt()

        private void ProcessAllIEExtensionsKeyValues(RegistryKey aRegistryKey,
            XmlElement nodeToInsertTo, ILoggable traceLogger)
        {
            String[] keyValues = aRegistryKey.GetValueNames();

            foreach (String value in keyValues)
            {
                // Skip the default (unnamed) value
                if (value.Equals(String.Empty))
                {
                    continue;
                }

                Object objValue = aRegistryKey.GetValue(value);
                if (objValue == null)
                {
                    continue;
                }

                if ( ! (objValue is String))
                {
                    continue;
                }

                // Should be string
                String stringValue = objValue.ToString();
                
                // if the value of keyName = ClsidExtension, BandCLSID, need go to CLSID
                // and find the file name associated...
                if (value.Equals("ClsidExtension") || value.Equals("BandCLSID"))
                {
                    XmlElement CLSIDNode = PluginHelper.AppendSubCategoryNode(value,nodeToInsertTo);
                    AppendCLSID(stringValue, CLSIDNode, traceLogger);
                }
                else if (value.Equals("Exec"))
                {
                    // An Exec target that exists becomes a file node; otherwise the raw string is
                    // kept so that the reference is not lost.
                    if(File.Exists(stringValue))
                    {
                        XmlElement execFileNode = PluginHelper.AppendSubCategoryNode(value, nodeToInsertTo);
                        PluginHelperFileNodes.AppendFileNode(stringValue, execFileNode,true, false, traceLogger);
                    }
                    else
                    {
                        PluginHelper.AppendStringData(value, stringValue, nodeToInsertTo);
                    }
                }
                else
                {
                    // regular key value such as ButtonText, MenuText, etc.
                    PluginHelper.AppendStringData(value, stringValue, nodeToInsertTo);
                }
            }
        }

        /// <summary>
        /// Tries the name sources in a fixed order: menu or button text, the server file of
        /// ClsidExtension, Script, then the file name from Exec. The first non-null result wins,
        /// and null means the caller falls back to the key name.
        /// </summary>
        private String FindProductNameFromIEExtKeyValues(RegistryKey myRegistryKey, String subkey)
        {
            using (RegistryKey keyWithKeyValues = myRegistryKey.OpenSubKey(subkey))
            {
                if (keyWithKeyValues != null)
                {
                    // Check for MenuText, then ButtonText
                    String product = GetProductNameFromMenuOrButtonText(keyWithKeyValues);
                    if (product != null)
                    {
                        return product;
                    }

                    // Check for value "ClsidExtension" and go to CLSID, if present
                    product = GetProductNameFromClsidExtension(keyWithKeyValues);
                    if (product != null)
                    {
                        return product;
                    }

                    // Script
                    product = GetStringOrNullFromRegistryObject(keyWithKeyValues, "Script");
                    if (product != null)
                    {
                        return product;
                    }

                    // All IE containers end with extension .dll or .ocx and
                    // reside on the filesystem, so exec will contain the
                    // filename of the helper object without extension e.g. SONEXIE
                    product = GetFilenameFromPath( GetStringOrNullFromRegistryObject(keyWithKeyValues, "Exec"));
                    if (product != null)
                    {
                        return product;
                    }
                }
            }

            // No product name found
            return null;

        }
        

        /// <summary>
        /// Returns the file name part of the InprocServer32 default value, for example
        /// "C:\dir\x.dll" gives "x.dll"; returns null if any key or value on the way is missing.
        /// </summary>
        private String GetProductNameFromClsidExtension(RegistryKey k)
        {
            String product = null;

            // Check for key ClsidExtension and then go to CLSID search
            String clsidValue = GetStringOrNullFromRegistryObject(k, "ClsidExtension");
            if (clsidValue != null)
            {
               using (RegistryKey CLSIDKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsidValue))
               {
                    if (CLSIDKey != null)
                    {
                        // Open shell CLSID key and get product name
                        using (RegistryKey CLSIDShellkey = CLSIDKey.OpenSubKey(@"InprocServer32"))
                        {
                            if (CLSIDShellkey != null)
                            {
                                String foundValue = (String) CLSIDShellkey.GetValue(null);
                                if (foundValue != null)
                                {
                                    // Get file name from path
                                    int pathSepLocation = foundValue.LastIndexOf(@"\");
                                    if ( pathSepLocation == -1)
                                    {
                                        product = foundValue;
                                    }
                                    else
                                    {
                                        product = foundValue.Substring(pathSepLocation+1);
                                    }
                                }
                            }
                        }
                    }
               }
            }

            return product;
        }

        private String GetProductNameFromMenuOrButtonText(RegistryKey k)
        {
            String product = GetStringOrNullFromRegistryObject(k, "MenuText");
            if (product != null)
            {
                // Indirect Text e.g. '@shdoclc.dll,-4848'
                if (! product.StartsWith("@") )
                {
                    return product;
                }
            }

            product = GetStringOrNullFromRegistryObject(k, "ButtonText");
            if (product != null)
            {
                // Indirect Text e.g. '@shdoclc.dll,-4848'   
                if (! product.StartsWith("@") )
                {
                    return product;
                }
            }

            return null;
        }


        // Get filename portion of a string, requires PATHSEPARATOR e.g. \
        private String GetFilenameFromPath(String path)
        {
            if (path == null)
            {
                return null;
            }

            // Extract file name from Exec reference
            String retVal;
            int sepPos = path.LastIndexOf(@"\");
            if (sepPos == -1)
            {
                // No path separator, just use given value
                retVal = path;
            }
            else
            {
                // Extract filename from full path
                retVal = path.Substring(sepPos + 1);
            }

            return retVal;
        }

        private void AppendCLSID(String clsidValue, XmlElement nodeToAppendTo, ILoggable traceLogger)
        {
            // Both keys are released in nested finally blocks because neither is opened in a using
            // statement.
            RegistryKey CLSIDKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsidValue);
            try
            {
                if (CLSIDKey != null)
                {
                    // inproc server = file name ?
                     RegistryKey inProcKey = CLSIDKey.OpenSubKey("InprocServer32");

                     try
                    {
                        if (inProcKey != null)
                        {
                            string product = (string) inProcKey.GetValue(null);
                            if (product != null)
                            {
                                // Get file name only as full path is appended as file node data
                                string productName;
                                int delimIndex = product.LastIndexOf(@"\");
                                if (delimIndex == -1)
                                {
                                    productName = product;
                                }
                                else
                                {
                                    productName = product.Substring(delimIndex + 1);
                                }

                                // The file name alone serves as both the node name and the Product
                                // value; the full path goes into the file node only when the file
                                // exists.
                                PluginHelper.AppendStringData(kAttributeProduct, productName, productName, nodeToAppendTo);

                                if (File.Exists(product))
                                {
                                    PluginHelperFileNodes.AppendFileNode(product, nodeToAppendTo, true, false, traceLogger);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (inProcKey != null)
                        {
                            inProcKey.Dispose();
                        }
                    }
                }
            }
            finally // ClsidKey
            {
                if (CLSIDKey != null)
                {
                    CLSIDKey.Dispose();
                }
            }
        }


        private void ProcessAllMimeKeys(RegistryKey myRegistryKey, XmlElement mimeMappingNode
            , ILoggable traceLogger)
        {
            // Used as the icon text when a MIME entry has no installed component description.
            String installedStringDefault = itsSharedResource.GetString("SH:installed");
            
            // We know we are only getting string objects. Otherwise,
            // put some type checking in here.
            // get a value array of all the values under the install components
            String[] mimeValues = myRegistryKey.GetValueNames();

            foreach (String mimeValue in mimeValues)
            {
                // The cast throws InvalidCastException if a value is not a string, and nothing
                // here catches it.
                String valuePathString = (String)myRegistryKey.GetValue(mimeValue);
                if (valuePathString != null && !(valuePathString.Equals(String.Empty)))
                {
                    int bracket = valuePathString.IndexOf("{");
                    int closeBracket = valuePathString.IndexOf("}");
                    // if the machine is based on English OS, then the name of the install on 
                    // is installed that this user uses, 
                    // else the name of this key name pairs will be installed
                    if ((bracket != -1) && (closeBracket != -1))
                    {
                        // If the first "}" comes before the first "{", the key looked up below is
                        // not braced and is normally not found, so the entry falls to the else
                        // branch.
                        String classKey = valuePathString.Substring(0, closeBracket + 1);

                        using (RegistryKey componentKey = 
                            Registry.LocalMachine.OpenSubKey(
                                @"SOFTWARE\Microsoft\Active Setup\Installed Components\" + classKey))
                        {
                            if (componentKey != null)
                            {
                                String description = (String)componentKey.GetValue(null);
                                String productIcon = (description != null) ? description : installedStringDefault;

                                XmlElement mimeKeyNode = PluginHelper.AppendSubCategoryNode(mimeValue, mimeValue,
                                    productIcon, mimeMappingNode);

                                if (description != null)
                                {
                                    PluginHelper.AppendStringData(kAttributeProduct, description, mimeKeyNode);
                                }

                                PluginHelper.AppendStringData(kAttributeVersion,
                                    GetVersion(componentKey, traceLogger), mimeKeyNode);
                            }
                            else
                            {
                                PluginHelper.AppendSubCategoryNode(mimeValue, mimeValue,
                                    installedStringDefault, mimeMappingNode);
                            }
                        }
                    }
                }
            }
        } // end of ProcessAllMimeKeys ()

        // return the string value of version key, empty if can't find it
        private String GetVersion(RegistryKey regKey, ILoggable traceLogger)
        {
            String versionStr = String.Empty;

            object version = regKey.GetValue(kAttributeVersion);
            if (version != null)
            {
                // in general, version should be string data type
                if (version is String)
                {
                    versionStr = (String) version;
                }
                else if (version is byte[])        // in this case version should be binary
                {
                    versionStr = "";

                    byte[] bByte = (byte[]) version;

                    for (int i = 0; i < bByte.Length; ++i)
                    {
                        versionStr += bByte[i].ToString("x2") + " ";
                    }
                }
                else if (version is System.Int32)
                {
                    versionStr = version.ToString();
                }
                else
                {   // otherwise, just convert it into a string and put an error there
                    versionStr = version.ToString();
                    String message = string.Format("ActiveSetup plugin: product: {0} has" +
                        " unknown version key type: {1}", regKey.Name,
                        version.GetType().ToString());
                    traceLogger.LogError(message);
                }
            }
            return versionStr;
        }

        private void ProcessAllComponentKeys(RegistryKey myRegistryKey, XmlElement categoryDataNode,
            ILoggable traceLogger)
        {
            // get a value array of all the values under the install components
            String[] componentSubKeyNames = myRegistryKey.GetSubKeyNames();
            foreach (string cKeyName in componentSubKeyNames)
            {
                // open subsequent nested install components
                RegistryKey cKey = myRegistryKey.OpenSubKey(cKeyName);

                try
                {
                    if (cKey != null)
                    {
                        // A component whose default value is missing, or is not a string, is
                        // skipped entirely; only an empty default falls back to ComponentId and
                        // then to the key name.
                        String nodeValueName = cKey.GetValue(null) as String;
                        if (nodeValueName != null)
                        {
                            string componentName = (string)cKey.GetValue("ComponentId");
                            if (nodeValueName.Equals(String.Empty) && componentName != null)
                            {
                                nodeValueName = componentName;
                            }

                            // Just in case all else fails use the key name so this gets added to the snapshot
                            if (nodeValueName.Equals(String.Empty))
                            {
                                nodeValueName = cKeyName;
                            }

                            string version = GetVersion(cKey, traceLogger);

                            // FindOrCreate merges components that resolve to the same name into
                            // one node, and the AppendToExisting calls then add their data to it
                            // instead of making duplicates.
                            XmlElement compNode = PluginHelper.FindOrCreateSubCategory(nodeValueName,
                                nodeValueName, version, categoryDataNode);

                            // append other keys to the sub tree
                            if (componentName != null)
                            {
                                PluginHelper.AppendToExistingStringData(kAttributeId, componentName, compNode);
                            }

                            PluginHelper.AppendToExistingStringData(kAttributeVersion, version, compNode);
                        }
                    }
                }
                finally
                {
                    if (cKey != null)
                    {
                        cKey.Dispose();
                    }
                }
            } // end of sub key loop
        }// end of ProcessAllComponentKeys ()

        /// <summary>
        /// Get a string from the Registry value with the given name, return null
        /// if the key does not exist or the Registry Value is not a 'string'.
        /// </summary>
        /// 
        /// See: http://msdn2.microsoft.com/en-us/library/microsoft.win32.registryvaluekind.aspx
        /// for a list of .NET RegistryValue types. This method is defensive.
        /// 
        /// <param name="key">registry key to retrieve value for</param>
        /// <param name="name">registry value name</param>
        /// <returns>Registry value as a string or null.</returns>
        static private string GetStringOrNullFromRegistryObject(RegistryKey key, string name)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            object o = key.GetValue(name);

            if (o is String)
            {
                return o.ToString();
            }

            return null;
        }

        #endregion internal static methods
    }
}
