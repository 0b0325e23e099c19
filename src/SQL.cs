/*
 * Collects SQL Server configuration from the local machine into an XML tree: service states from
 * the service control manager, settings from the registry, and configuration rows from the master
 * database of each instance whose service is running. AddAllData first enumerates services. That
 * step writes the services subcategory and builds an SQLState holding installation flags and a
 * service-name-to-status dictionary, and the dictionary later decides which instances get a
 * database connection. Instances are then processed in a fixed order: client keys, the default
 * instance, the named instances from the InstalledInstances registry value, and finally SQLEXPRESS
 * when its service exists. Most registry sections catch SecurityException and log it, so one
 * unreadable key does not stop the rest of the collection; other exceptions propagate.
 */
using Microsoft.Win32;
using System.Data.SqlClient;

using System;
using System.Collections;
using System.ServiceProcess;
using System.Xml;
using System.Collections.Specialized;

using Pelvevel.Diff.CollectorSchema;
using Pelvevel.Diff.SharedResources;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.ProgressStatus;

using ServicesUtil = Pelvevel.Diff.Util.ServicesUtil;

namespace Pelvevel.Diff.Collector
{
    /// <summary>
    /// Collector Plug-in to collect SQL Server data.
    /// </summary>
    public class SQL : PluginWithSharedResource
    {
        //-----------------------------------------------------------------------------
        #region Constants

        // category name
        private const  string  kPluginName = "SQL Server";

        // plug-in description in Diff's 'Category Descriptions' tab
        // (file in SharedResources.dll/internalPluginDescriptions/SQL.htm) 
        private const  string  kPluginDescrip = "res://Pelvevel.Diff.SharedResources.dll/Pelvevel.Diff.SharedResources.internalPluginDescriptions.SQL.htm";

        /// <summary>
        /// Root of the named-instance registry tree: each instance is opened as a subkey named
        /// after it, and the InstalledInstances value lists the instance names.
        /// </summary>
        private const  string  kKeySQL        = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        /// <summary>
        /// Registry root for the default MSSQLSERVER instance; its settings subkeys are opened
        /// relative to this key itself, not to a named subkey.
        /// </summary>
        private const  string  kKeyPrimarySQL = @"SOFTWARE\Microsoft\MSSQLServer";
        /// <summary>
        /// Client configuration key read by ProcessSQLClientKeys; it lies under the default
        /// instance root.
        /// </summary>
        private const  string  kKeySQLClient  = @"SOFTWARE\Microsoft\MSSQLServer\Client";

        private const  string  kSubCatServices =  "SQL Services";

        /// <summary>
        /// Data names written under every service node by DoAppendServiceInfo.
        /// </summary>
        private const  string  kAttributeState = "State";
        private const  string  kAttributeAccount = "Account";

        private static readonly PluginSchemaVersion  kPluginVersion = new PluginSchemaVersion(2, 2);
        #endregion


        //-----------------------------------------------------------------------------
        // \brief           Default constructor
        // \param rm        Plugin resource accessor.
        // \param addInfoResource Additional plugin documentation.
        //-----------------------------------------------------------------------------
        public SQL(SharedResAccessor        rm, 
                   PluginAddInfoAccessor    addInfoResource) : base(rm, addInfoResource)
        {}

        /// <summary>
        /// \brief  Remote Agent-executed: plugin category name.
        /// </summary>
        public override string CategoryName
        {
            get { return kPluginName; }
        }

        /// <summary>
        /// \brief  Remote Agent-executed: plugin category description.
        /// </summary>
        public override string CategoryDescription
        {
            // Reads the description HTML from the additional-info resource under the fixed key
            // "SQL".
            get { return  itsAddInfoResource.GetHtml("SQL"); }
        }

        /// <summary>
        /// \brief  Remote Agent-executed: Get the schema version of this plugin.
        /// </summary>
        public override PluginSchemaVersion  PluginVersion
        {
            get { return  kPluginVersion;    }
        }


        //-----------------------------------------------------------
        // \brief           Remote Agent-executed:  Collect all plugin data 
        //                  from the current machine.
        // \param baseDataNode The base subnode for this plugin
        // \param interestedParty This is used to update the progress status for
        //                        collection and processing.  If it is null, it is
        //                        ignored.
        // \param traceLogger Tracing interface. may be null
        // \remark          Make any desired additions to 'baseDataNode'.
        //-----------------------------------------------------------
        protected override void AddAllData(XmlElement baseDataNode, 
                                           IPluginProgressStatus interestedParty, 
                                           ILoggable traceLogger)
        {
            // Service enumeration must come first. It writes the services subcategory and returns
            // the flags and status dictionary that decide which of the next two steps run and
            // which instances get a master database connection.
            SQLState  theState = ProcessServicesState(baseDataNode, traceLogger);

            // Client keys, the default instance and the named instances are collected only when
            // the default service or a non-express MSSQL$ service was found.
            if (theState.IsSQLSrvInstalled)     ProcessAllServerInstances(baseDataNode, theState.SQLServicesStatus, traceLogger);
            // Independent of the line above, so a machine with only SQL Server Express still gets
            // its instance node.
            if (theState.IsSqlExpressInstalled) ProcessSQLExpress(baseDataNode, theState.SQLServicesStatus, traceLogger);
        }


        /// <summary>
        /// Connects to one instance with Windows integrated security. It appends a "Master DB" node
        /// holding the server version and the value/comment rows of two master configuration
        /// tables. A null instance name selects the default instance. A failed login is recorded in
        /// the node, and any other SqlException propagates to the caller.
        /// </summary>
        private void ExtractDataFromMasterDB(string serverInstance, XmlElement baseDataNode)
        {
            // The node is appended before connecting, so a login failure still has a node to
            // record its message in.
            XmlElement myNode = PluginHelper.AppendSubCategoryNode("Master DB", baseDataNode);
            string connString;

            // if the instance is the default instance, connect to (local)
            if (serverInstance == null) connString = "data source=(local);integrated security=SSPI;";
            else {
                // Named instances are addressed as machine\instance. For example, machine HOST1
                // and instance SALES give "data source=HOST1\SALES;integrated security=SSPI;"; the
                // doubled backslash in the format string yields one.
                connString = String.Format("data source={0}\\{1};integrated security=SSPI;", Environment.MachineName, serverInstance);
            }

            // The using block closes the connection on every exit, including the early return
            // after a failed login.
            using (SqlConnection connection = new SqlConnection(connString))
            {
                try {
                    connection.Open();
                }
                catch (SqlException x) {
                    // A failed login is treated as expected data: its message is stored under
                    // "Error", and no version or table data is read for this instance.
                    if (x.Number == 18456) { // 'login failed' error...
                        PluginHelper.AppendStringData("Error", x.Message, myNode);
                        return;
                    }
                    else throw x;
                }
                // ServerVersion is read only after Open has succeeded.
                PluginHelper.AppendStringData("ServerVersion", connection.ServerVersion, myNode);

                // Each table's rows go under a subcategory named after the table, and both reads
                // share the one open connection.
                XmlElement  subNode = PluginHelper.AppendSubCategoryNode("syscurconfigs", myNode);
                ReadMasterTableValueAndComments("syscurconfigs", connection, subNode);

                subNode = PluginHelper.AppendSubCategoryNode("sysconfigures", myNode);
                ReadMasterTableValueAndComments("sysconfigures", connection, subNode);
            }
        }


        /// <summary>
        /// Runs "select value, comment" against master.dbo.&lt;tableName&gt; on an already open
        /// connection and appends one entry per row. tableName is inserted into the SQL text as is,
        /// so callers pass a literal table name.
        /// </summary>
        private void ReadMasterTableValueAndComments(string tableName, SqlConnection connection, XmlElement nodeToAppendTo)
        {
            SqlCommand             comm = new SqlCommand();
            comm.CommandText = string.Format("select value, comment from master.dbo.{0}", tableName);
            comm.Connection  = connection;
            using (SqlDataReader reader = comm.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Column 1, the comment, serves as both the entry name and its search text.
                    // GetString throws if a row's comment is NULL.
                    string key = reader.GetString(1);

                    // Column 0 is read as a 32-bit integer and written as decimal text; for
                    // example, a value of 1 becomes "1".
                    PluginHelper.AppendStringData(key, reader.GetInt32(0).ToString(), key, nodeToAppendTo);
                }
            }
        }


        // Handles all server instances.  Does so in this order:
        // -  SQL Client
        // -  MSSQLSERVER (default) instance
        // -  All other instances, except MSSQL$SQLEXPRESS, which is handled elsewhere
        private void ProcessAllServerInstances(XmlElement                baseDataNode, 
                                               StringDictionary          sqlServicesStatus, 
                                               ILoggable                 traceLogger)
        {
            ProcessSQLClientKeys(baseDataNode, traceLogger);
            // StringDictionary lookups are case-insensitive and return null for a missing key. If
            // the default service wasn't found, ProcessPrimarySQLInstance therefore gets null and
            // skips its database step.
            ProcessPrimarySQLInstance(baseDataNode, sqlServicesStatus["MSSQLSERVER"], traceLogger);
            // Receives the whole dictionary because each named instance looks up its own MSSQL$
            // service status.
            ProcessAllOtherSQLInstances(baseDataNode, sqlServicesStatus, traceLogger);
        }


        // Handles SQL Client keys.
        private void ProcessSQLClientKeys(XmlElement baseDataNode, ILoggable traceLogger)
        {
            const string kSubCatSQLClient = "SQLClient";

            // Created before the registry is opened, so the node appears even when the client key
            // is absent and can carry an error attribute if access is denied.
            XmlElement mySqlDataNode   = PluginHelper.AppendSubCategoryNode(kSubCatSQLClient, kSubCatSQLClient, null, baseDataNode);

            try {
                using (RegistryKey   key          = Registry.LocalMachine.OpenSubKey(kKeySQLClient))
                {
                    // OpenSubKey returns null for a missing key, and then nothing further is
                    // written.
                    if (key != null) { 
                        ProcessOneStringValue(key, "SharedMemoryOn", mySqlDataNode);

                        // ConnectTo and DB-Lib may be missing. Their null keys are passed on
                        // unchecked because ProcessOneStringValue ignores a null key.
                        using (RegistryKey connectTo = key.OpenSubKey("ConnectTo")) {
                            ProcessOneStringValue(connectTo, "DSQUERY", mySqlDataNode);
                        }
                        using (RegistryKey dB_Lib = key.OpenSubKey("DB-Lib")) {
                            ProcessOneStringValue(dB_Lib, "AutoAnsiToOem", mySqlDataNode);
                            ProcessOneStringValue(dB_Lib, "UseIntlSettings", mySqlDataNode);
                        }
                        // This key needs the explicit null check below because the called method
                        // enumerates its subkeys directly.
                        using (RegistryKey superSocket = key.OpenSubKey("SuperSocketNetLib"))
                        {
                            if (superSocket != null) {
                                ExtractAllClientSuperSocketKeysAndValues(superSocket, mySqlDataNode);
                            }
                        }
                    }
                }
            }
            catch (System.Security.SecurityException x) { // don't expect this exception; handle like all others
                // Only SecurityException is caught here. The message marks the client node, while
                // the full exception text goes to the trace log.
                PluginHelper.AppendErrorAttribute(x.Message, mySqlDataNode);
                traceLogger.LogError("Error: SQL client: can't access one registry key.\n" + x.ToString());        
            }
        }


        // Handles the SQLEXPRESS instance.
        private void ProcessSQLExpress(XmlElement                        baseDataNode, 
                                       StringDictionary                  sqlServicesStatus, 
                                       ILoggable                         traceLogger)
        {
            // The express instance's settings sit under the named-instance root, so the shared
            // ProcessSQLInstance is reused with the fixed name SQLEXPRESS.
            try {
                using (RegistryKey   key   = Registry.LocalMachine.OpenSubKey(kKeySQL))
                {
                    if (key != null) {
                        ProcessSQLInstance(baseDataNode, "SQLEXPRESS", sqlServicesStatus, key, traceLogger);
                   }
                }
            }
            catch (System.Security.SecurityException x) { // don't expect this exception; handle like all others
                // No instance node exists yet when the root key fails, so the failure is only
                // logged.
                traceLogger.LogError("Error: SQL: can't access main SQL registry key.\n" + x.ToString());        
            }
        }


        // Called to process all SQL instances listed in InstalledInstances except for:
        // -  MSSQLSERVER (default) instance
        // -  SQLEXPRESS instance
        private void ProcessAllOtherSQLInstances(XmlElement             baseDataNode, 
                                                 StringDictionary       sqlServicesStatus, 
                                                 ILoggable              traceLogger)
        {
            try {
                using (RegistryKey   key   = Registry.LocalMachine.OpenSubKey(kKeySQL))
                {
                    if (key != null) {
                        // InstalledInstances is a multi-string value; the cast throws
                        // InvalidCastException if it holds another type, and that exception is not
                        // caught here. A missing value returns null, and then no instance is
                        // processed.
                        string[]   installedInstances = (string[]) key.GetValue("InstalledInstances");
                        if (installedInstances != null)
                        {
                            // for each instance MSSQL$xxx...
                            bool  skipDefaultInstance;
                            foreach (string oneInstance in installedInstances)
                            {
                                // The comparison is case-sensitive. MSSQLSERVER has its own
                                // registry root and SQLEXPRESS is collected by ProcessSQLExpress,
                                // so both are skipped here; for example, {"MSSQLSERVER", "SALES"}
                                // processes only SALES.
                                skipDefaultInstance = oneInstance.Equals("MSSQLSERVER") || oneInstance.Equals("SQLEXPRESS");
                                if (! skipDefaultInstance) {
                                    // The open root key is passed down so that each instance opens
                                    // its own subkey of it.
                                    ProcessSQLInstance(baseDataNode, oneInstance, sqlServicesStatus, key, traceLogger);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Security.SecurityException x) { // don't expect;  just handle like all others
                // A denied root key skips every named instance at once, and only the log records
                // it.
                traceLogger.LogError("Error: SQL: can't access main SQL registry key.\n" + x.ToString());        
            }
        }


        /// <summary>
        /// Collects one named instance. It appends a node named after the instance, reads the
        /// instance's registry subtree under the given root, then reads its master database if its
        /// MSSQL$ service status is "Running". The database step runs even when the registry part
        /// failed or the subkey was missing.
        /// </summary>
        private void ProcessSQLInstance(XmlElement                          baseDataNode, 
                                        string                              oneInstance, 
                                        StringDictionary                    sqlServicesStatus, 
                                        RegistryKey                         theRegistryKey, 
                                        ILoggable                           traceLogger)
        {
            XmlElement  mySqlDataNode = PluginHelper.AppendSubCategoryNode(oneInstance, baseDataNode);

            try {
                // For example, instance SALES opens <root>\SALES, whose MSSQLServer, Providers and
                // other subkeys the three-argument overload reads.
                using (RegistryKey   oneSubKey = theRegistryKey.OpenSubKey(oneInstance))
                {
                    if (oneSubKey != null) {
                        ProcessSQLInstance(oneSubKey, mySqlDataNode, traceLogger);
                    }
                }
            }
            catch (System.Security.SecurityException x) { // don't expect this exception; handle like all others
                PluginHelper.AppendErrorAttribute(x.Message, mySqlDataNode);

                traceLogger.LogError("Error: SQL instance: " + oneInstance + " can't access one registry key.\n" + x.ToString());        
            }

            //get SQLServer master table data
            string  serverService = sqlServicesStatus["MSSQL$" + oneInstance];
            // Instance SALES looks up "MSSQL$SALES". A missing entry gives null, a stopped or
            // paused service gives other text, and both skip the connection.
            if (serverService != null  &&  serverService.Equals("Running"))
            {
                // The instance name, not the service name, forms the data source.
                ExtractDataFromMasterDB(oneInstance, mySqlDataNode);
            }
        }


        // Handles default SQL instance.
        private void ProcessPrimarySQLInstance(XmlElement         baseDataNode, 
                                               string             sqlServiceStatus, 
                                               ILoggable          traceLogger)
        {
            // The default instance node is always appended, even if its registry key is missing.
            XmlElement  mySqlDataNode   = PluginHelper.AppendSubCategoryNode("MSSQLSERVER", baseDataNode);

            try {
                // The default instance keeps its settings directly under this root, so the root
                // itself is passed as the instance key.
                using (RegistryKey   key = Registry.LocalMachine.OpenSubKey(kKeyPrimarySQL))
                {
                    if (key != null) {
                        ProcessSQLInstance(key, mySqlDataNode, traceLogger);
                   }
                }
            }
            catch (System.Security.SecurityException x) { // don't expect this exception; handle like all others
                PluginHelper.AppendErrorAttribute(x.Message, mySqlDataNode);
                traceLogger.LogError("Error: SQL: can't access one registry key.\n" + x.ToString());        
            }

            //get SQLServer master table data
            if (sqlServiceStatus != null  &&  sqlServiceStatus.Equals("Running"))
            {
                // Null selects the (local) data source in ExtractDataFromMasterDB.
                ExtractDataFromMasterDB(null, mySqlDataNode);
            }
        }


        /// <summary>
        /// Reads one instance's settings from the given key: server options, version, network
        /// library and provider subkeys, replication values and agent values. Each group reads
        /// either fixed value names or one level of subkeys. The SuperSocketNetLib, Providers,
        /// Replication and SQLServerAgent nodes are appended even when their keys are missing,
        /// which leaves them empty.
        /// </summary>
        private void ProcessSQLInstance(RegistryKey sqlSrvRegistryKey, XmlElement sqlDataNode, ILoggable traceLogger)
        {
            // usually multi-string
            using (RegistryKey   msSqlServerKey = sqlSrvRegistryKey.OpenSubKey("MSSQLServer"))
            {
                if (msSqlServerKey != null)
                {
                    // Each listed name is written only if present; ProcessOneStringValue writes
                    // multi-strings as lists and any other value as text.
                    string[]   keyStrings = {
                                         "AuditLevel", "DefaultCollationName", "DefaultDomain", "DefaultLogin", 
                                         "Map#", "Map$"
                    };
                    foreach (string key in keyStrings) {
                        ProcessOneStringValue(msSqlServerKey, key, sqlDataNode);
                    }
                    // ListenOn is cast to a string array, so a value of another type throws
                    // InvalidCastException; a missing value is skipped.
                    string[] listenOn = (string[]) msSqlServerKey.GetValue("ListenOn");
                    if (listenOn != null) {
                        PluginHelper.AppendListData("ListenOn", listenOn, sqlDataNode);
                    }
                    object loginMode = msSqlServerKey.GetValue("LoginMode");
                    if (loginMode != null) {
                        // A DWORD registry value comes back as int. Any other type is logged as
                        // corrupted, and nothing is written for it.
                        if (loginMode is int) {
                            PluginHelper.AppendStringData("LoginMode", loginMode.ToString(), 
                                "MSSQL Default LoginMode authentication", sqlDataNode);
                        }
                        else {
                            traceLogger.LogError("Error: SQL LoginMode key corrupted");
                        }
                    }
                }
            }

            // usually single string
            using (RegistryKey   currVersKey = sqlSrvRegistryKey.OpenSubKey(@"MSSQLServer\CurrentVersion"))
            {
                if (currVersKey != null)
                {
                    ProcessOneStringValue(currVersKey, "CSDVersion",     sqlDataNode);
                    ProcessOneStringValue(currVersKey, "CurrentVersion", sqlDataNode);
                }
            }

            // get any subkeys and HKLM keys below "Provider" and "SuperSocketNetLib"
            using (RegistryKey   superSocketKey = sqlSrvRegistryKey.OpenSubKey(@"MSSQLServer\SuperSocketNetLib"))
            {
                // Appended before the null check, so the node exists even when the key is absent.
                XmlElement   mySqlDataNode = PluginHelper.AppendSubCategoryNode("SuperSocketNetLib", sqlDataNode);
                if (superSocketKey != null) {
                    // Copies every value of each direct subkey; deeper subkeys are not visited.
                    ExtractAllSubkeysAndValues(superSocketKey, mySqlDataNode);
                }
            }

            using (RegistryKey   providersKey = sqlSrvRegistryKey.OpenSubKey("Providers"))
            {
                XmlElement   mySqlDataNode = PluginHelper.AppendSubCategoryNode("Providers", sqlDataNode);
                if (providersKey != null) {
                    ExtractAllSubkeysAndValues(providersKey, mySqlDataNode);
                }
            }

            // we can just write the entire 'Replication' key ourselves...
            using (RegistryKey   theKey = sqlSrvRegistryKey.OpenSubKey("Replication"))
            {
                XmlElement   mySqlDataNode = PluginHelper.AppendSubCategoryNode("Replication", sqlDataNode);
                if (theKey != null) {
                    // Only DistributionDB and IsInstalled are read from this key; its other values
                    // and subkeys are not copied.
                    ProcessOneStringValue(theKey, "DistributionDB", mySqlDataNode);
                    ProcessOneStringValue(theKey, "IsInstalled",    mySqlDataNode);
                }
            }
    
            // multi-string
            using (RegistryKey   key = sqlSrvRegistryKey.OpenSubKey("SQLServerAgent"))
            {
                // No null check here: a missing agent key is passed on, ProcessOneStringValue
                // ignores it, and the node stays empty.
                XmlElement   mySqlDataNode = PluginHelper.AppendSubCategoryNode("SQLServerAgent", sqlDataNode);
                string[] stringsToCollect = {
                                            "DownloadedMaxRows", "ErrorLoggingLevel", "JobHistoryMaxRows", 
                                            "JobHistoryMaxRowsPerJob", "MsxServerName", "NonAlertableErrors"
                };
                foreach (string valueName in stringsToCollect) {
                    ProcessOneStringValue(key, valueName, mySqlDataNode);
                }
            }
        }


        /// <summary>
        /// Copies one level below keyToStartFrom: a subcategory for each direct subkey, holding all
        /// of that subkey's values. keyToStartFrom must be non-null because its subkey names are
        /// read directly.
        /// </summary>
        private void ExtractAllSubkeysAndValues(RegistryKey keyToStartFrom, XmlElement baseNode)
        {
            string[]   subkeyNames = keyToStartFrom.GetSubKeyNames();
            if (subkeyNames != null)
            {
                foreach (string subKeyName in subkeyNames)
                {
                    // Appended before opening, so each enumerated subkey gets a node even if
                    // OpenSubKey returns null for it.
                    XmlElement mySqlDataNode = PluginHelper.AppendSubCategoryNode(subKeyName, baseNode);
                    using (RegistryKey   subKey = keyToStartFrom.OpenSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            string[]   valueNames = subKey.GetValueNames();
                            if (valueNames != null) {
                                foreach (string valueName in valueNames) {
                                    ProcessOneStringValue(subKey, valueName, mySqlDataNode);
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Client variant of the subkey walk. It first writes the Encrypt and ProtocolOrder values
        /// of the key itself, then one subcategory per direct subkey with all its values. The
        /// LastConnect subkey is left out, and the key must be non-null.
        /// </summary>
        private void ExtractAllClientSuperSocketKeysAndValues(RegistryKey keyToStartFrom, XmlElement baseNode)
        {
            ProcessOneStringValue(keyToStartFrom, "Encrypt",       baseNode);
            ProcessOneStringValue(keyToStartFrom, "ProtocolOrder", baseNode);

            string[]   subkeyNames = keyToStartFrom.GetSubKeyNames();
            if (subkeyNames != null)
            {
                foreach (string subKeyName in subkeyNames)
                {
                    // Ordinal, case-sensitive comparison, so only a subkey named exactly
                    // LastConnect is left out.
                    if ( ! subKeyName.Equals("LastConnect") )
                    {
                        XmlElement mySqlDataNode = PluginHelper.AppendSubCategoryNode(subKeyName, baseNode);
                        using (RegistryKey   subKey = keyToStartFrom.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                string[]   valueNames = subKey.GetValueNames();
                                if (valueNames != null) {
                                    foreach (string valueName in valueNames) {
                                        ProcessOneStringValue(subKey, valueName, mySqlDataNode);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        //-----------------------------------------------------------
        // \brief   if 'key' is non-null, function will try to retrieve the specified value name,
        //          which can be either a String-type value or a MultiString-type value
        // \param key  the registry key
        // \param name the name of the value of "key" that is to be retrieved
        // \param nodeToAppendTo appends the value to this XML node
        //-----------------------------------------------------------
        private void ProcessOneStringValue(RegistryKey key, string name, XmlElement nodeToAppendTo)
        {
            // A null key writes nothing, which lets callers pass the result of OpenSubKey
            // unchecked.
            if (key != null) {
                // GetValue returns null when the value is absent, and then nothing is written.
                object val = key.GetValue(name);

                if (val != null) {
                    // Of the types the registry returns (string, string array, int, long, byte
                    // array), only a string array passes this test. Numbers fall through to
                    // ToString; for example, a DWORD of 1 is written as "1".
                    if (val.GetType().IsAssignableFrom(typeof(string[]))) { // then multi-string
                        string[] asMulti = (string []) val;
                        // must declare as string array; avoids the overload that recognizes 'multiString' as 'single string'
                        PluginHelper.AppendListData(name, asMulti, name, nodeToAppendTo);
                    }
                    // note: appending empty string if necessary
                    else PluginHelper.AppendStringData(name, val.ToString(), name, nodeToAppendTo); // single string
                }
            }
        }


        // Reports each instance listed in InstalledInstances (other than the default and SQLEXPRESS
        // instances) that has no matching SQL service.
        private void VerifySQLServicesVersusInstalledInstances(ServicesUtil.ServiceInfo[] sqlInstancesInfo, XmlElement nodeToAppendTo)
        {
            // Reads the same InstalledInstances value as ProcessAllOtherSQLInstances, with the
            // same cast and the same two exclusions.
            using (RegistryKey   key   = Registry.LocalMachine.OpenSubKey(kKeySQL))
            {
                if (key != null)
                {
                    string[]   installedInstances = (string[]) key.GetValue("InstalledInstances");
                    if (installedInstances != null)
                    {
                        // for each instance MSSQL$xxx...
                        bool       serviceIsPresent;
                        string     serviceName, msgFmt, msg;
                        foreach (string oneInstance in installedInstances)
                        {
                            // SQLEXPRESS is excluded as well, so an instance of that name is never
                            // reported as unmatched.
                            if ( ! oneInstance.Equals("MSSQLSERVER")  &&  ! oneInstance.Equals("SQLEXPRESS") )  { // skip default instance
                                serviceIsPresent = false;
                                // Linear search over the named MSSQL$ services. That array is
                                // never null because GetInstallAndState always builds it with
                                // ToArray, though it may be empty.
                                foreach (ServicesUtil.ServiceInfo serviceInfo in sqlInstancesInfo) {
                                    // Instance SALES matches service MSSQL$SALES. The suffix test,
                                    // which is case-sensitive, would also accept any other name
                                    // ending in $SALES.
                                    serviceName = serviceInfo.Name;
                                    // Only MSSQL$ services are passed in here, because agent
                                    // services are kept in a separate array.
                                    if (serviceName.EndsWith("$" + oneInstance)) { // service name ends with '$oneInstance'
                                        serviceIsPresent = true;
                                        break;
                                    }
                                }
                                if (! serviceIsPresent)  {
                                    // The format string comes from the shared resources and
                                    // receives the instance name as its first argument. The entry,
                                    // named after the instance, goes directly under the node
                                    // passed in.
                                    msgFmt = itsSharedResource.GetString("SH:noMatchingSQLInstance");
                                    msg = String.Format(msgFmt, oneInstance);
                                    PluginHelper.AppendStringData(oneInstance, msg, nodeToAppendTo);
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Enumerates services, writes the unmatched-instance report and the services subcategory
        /// into baseDataNode, and returns the state that later steps use to choose what to collect.
        /// </summary>
        private SQLState ProcessServicesState(XmlElement                baseDataNode, 
                                              ILoggable                 traceLogger)
        {
            // examine the services to see if SQL installed, and also for all SQL services data
            bool       sqlIsInstalled;
            ServicesUtil.ServiceInfo  sql, adHelper, srvAgent, dtc, sqlExpress, 
                                      sqlADHelper, sqlBrowser, sqlWriter;
            ServicesUtil.ServiceInfo[]  otherSqlInstances, otherSqlAgentInstances;
            GetInstallAndState(out sqlIsInstalled, 
                               out sql, out adHelper, out srvAgent, out dtc, 
                               out sqlExpress, out sqlADHelper, out sqlBrowser, out sqlWriter,
                               out otherSqlInstances, out otherSqlAgentInstances,
                               traceLogger);
            // Runs before the services node is created, so unmatched-instance entries land
            // directly under the base node, even when no SQL service exists.
            VerifySQLServicesVersusInstalledInstances(otherSqlInstances, baseDataNode);

            // Express presence depends only on whether its service was found. It is kept apart
            // from sqlIsInstalled, which an express service never sets.
            bool       sqlExpressIsInstalled = (sqlExpress != null);
            // No services node is written when neither flag is set.
            if (sqlIsInstalled  ||  sqlExpressIsInstalled) {
                XmlElement  srvcNode = PluginHelper.AppendSubCategoryNode(kSubCatServices, baseDataNode);

                // Known services are appended in this fixed order, each only if found, followed by
                // the named server services and then the named agent services in enumeration
                // order.
                if (sql          != null) AppendServiceInfo(sql,           srvcNode, traceLogger);
                if (adHelper     != null) AppendServiceInfo(adHelper,      srvcNode, traceLogger);
                if (srvAgent     != null) AppendServiceInfo(srvAgent,      srvcNode, traceLogger);
                if (dtc          != null) AppendServiceInfo(dtc,           srvcNode, traceLogger);
                if (sqlExpress   != null) AppendServiceInfo(sqlExpress,    srvcNode, traceLogger);
                if (sqlADHelper  != null) AppendServiceInfo(sqlADHelper,   srvcNode, traceLogger);
                if (sqlBrowser   != null) AppendServiceInfo(sqlBrowser,    srvcNode, traceLogger);
                if (sqlWriter    != null) AppendServiceInfo(sqlWriter,     srvcNode, traceLogger);
                // Both arrays are non-null here because GetInstallAndState assigns them from
                // ToArray; an empty array adds nothing.
                for (int i = 0; i < otherSqlInstances.Length;      i++) {
                    AppendOtherServiceInfo(otherSqlInstances[i], srvcNode, traceLogger);
                }
                for (int i = 0; i < otherSqlAgentInstances.Length; i++) {
                    AppendOtherServiceInfo(otherSqlAgentInstances[i], srvcNode, traceLogger);
                }
            }

            // save running instances in a StringDictionary to be used later
            return new SQLState(sqlIsInstalled, sql, otherSqlInstances, sqlExpressIsInstalled);
        }


        private static void AppendServiceInfo(ServicesUtil.ServiceInfo service, XmlElement nodeToAppendTo, ILoggable traceLogger) {
            // Well-known services get search terms made from their Name plus " Service".
            string displayName = service.Name + " Service";

            DoAppendServiceInfo(service, nodeToAppendTo, displayName, traceLogger);
        }


        private static void AppendOtherServiceInfo(ServicesUtil.ServiceInfo service, XmlElement nodeToAppendTo, ILoggable traceLogger) {
            // Named MSSQL$ and SQLAgent$ services are appended without search terms.
            DoAppendServiceInfo(service, nodeToAppendTo, null, traceLogger);
        }


        /// <summary>
        /// Appends one node per service, named after it, holding its state text, its account text
        /// and a minimal file node for its executable. A non-null searchTerms selects the node
        /// overload that takes search terms.
        /// </summary>
        private static void DoAppendServiceInfo(ServicesUtil.ServiceInfo service, XmlElement nodeToAppendTo, string searchTerms, ILoggable traceLogger) {
            XmlElement  serviceNode;
            if (searchTerms != null) serviceNode = PluginHelper.AppendSubCategoryNode(service.Name, searchTerms, null, nodeToAppendTo);
            else                     serviceNode = PluginHelper.AppendSubCategoryNode(service.Name, nodeToAppendTo);

            PluginHelper.AppendStringData(kAttributeState,   service.Status,  serviceNode);
            PluginHelper.AppendStringData(kAttributeAccount, service.Account, serviceNode);
            string fileName = service.ExecutableNameWithPath;
            PluginHelperFileNodes.AppendProgramFileNodeMinData(fileName, serviceNode, traceLogger); // auxiliary file metadata
        }


        /// <summary>
        /// Walks all services on the local machine once and sorts them, by exact case-sensitive
        /// service name, into the single-service outputs or the two named-service lists. Services
        /// that are not found leave their output null.
        /// </summary>
        private void GetInstallAndState(out bool                          sqlIsInstalled, 
                                        out ServicesUtil.ServiceInfo      sql, 
                                        out ServicesUtil.ServiceInfo      adHelper, 
                                        out ServicesUtil.ServiceInfo      srvAgent, 
                                        out ServicesUtil.ServiceInfo      dtc, 
                                        out ServicesUtil.ServiceInfo      sqlExpress, 
                                        out ServicesUtil.ServiceInfo      sqlADHelper, 
                                        out ServicesUtil.ServiceInfo      sqlBrowser, 
                                        out ServicesUtil.ServiceInfo      sqlWriter,
                                        out ServicesUtil.ServiceInfo[]    otherSqlInstances, 
                                        out ServicesUtil.ServiceInfo[]    otherSqlAgentInstances,
                                        ILoggable                         traceLogger)
        {
            // C# requires every out parameter to be assigned before return. These defaults are
            // what a machine without the service reports.
            sqlIsInstalled     = false;
            sql                = null; 
            adHelper           = null;
            srvAgent           = null;
            dtc                = null;
            sqlExpress         = null;
            sqlADHelper        = null;
            sqlBrowser         = null;
            sqlWriter          = null;
            otherSqlInstances  = null;
            otherSqlAgentInstances = null;

            ArrayList  sqlSrvInstances    = new ArrayList();
            ArrayList  sqlAgentInstances  = new ArrayList();

            // Exceptions from the service control manager are not caught here and propagate to the
            // caller.
            ServiceController[]   allSrvcs = ServiceController.GetServices();
            
            foreach (ServiceController srvc in allSrvcs)
            {
                // The first matching branch wins, so the order of these tests decides which output
                // a service name reaches.
                if (srvc.ServiceName.Equals("MSSQLSERVER"))
                {
                    // Among the fixed names, only the default service sets sqlIsInstalled; named
                    // MSSQL$ instances set it further below.
                    sqlIsInstalled = true;
                    // Status is stored as the enum name, such as "Running" or "Stopped", which is
                    // the text later compared with "Running".
                    sql = new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, "MSSQLSERVER", traceLogger);    
                }
                else if (srvc.ServiceName.Equals("MSSQLServerADHelper"))  {
                    adHelper = new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, "MSSQLServerADHelper", traceLogger);
                }
                else if (srvc.ServiceName.Equals("SQLSERVERAGENT"))  {
                    srvAgent = new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, "SQLSERVERAGENT", traceLogger);
                }
                else if (srvc.ServiceName.Equals("MSDTC"))  {
                    dtc = new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, "MSDTC", traceLogger);
                }
                else if (srvc.ServiceName.Equals("MSSQLServerADHelper"))  {
                    sqlADHelper = new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, "MSSQLServerADHelper", traceLogger);
                }
                else if (srvc.ServiceName.Equals("SQLBrowser"))  {
                    sqlBrowser = new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, "SQLBrowser", traceLogger);
                }
                else if (srvc.ServiceName.Equals("SQLWriter"))  {
                    sqlWriter = new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, "SQLWriter", traceLogger);
                }
                else if (srvc.ServiceName.StartsWith("MSSQL$"))  {
                    // Any service name that begins with MSSQL$SQLEXPRESS is stored as the express
                    // service under that fixed name, and sqlIsInstalled is left unchanged. If
                    // several names match, the last one enumerated is kept.
                    if (srvc.ServiceName.StartsWith("MSSQL$SQLEXPRESS")) { // means there is a MSSQL$SQLEXPRESS
                        sqlExpress = new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, "MSSQL$SQLEXPRESS", traceLogger);
                    }
                    else {
                        sqlIsInstalled = true;
                        // Other MSSQL$ services are collected under their full service name, such
                        // as MSSQL$SALES, and mark SQL Server as installed.
                        sqlSrvInstances.Add(new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, srvc.ServiceName, traceLogger));
                    }
                }
                else if (srvc.ServiceName.StartsWith("SQLAgent$"))  {
                    // Agent services are listed but never set the installed flag.
                    sqlAgentInstances.Add(new ServicesUtil.ServiceInfo(srvc.Status.ToString(), srvc.DisplayName, srvc.ServiceName, traceLogger));
                }
            }
    
            // ToArray with the element type produces typed arrays, which are empty when no named
            // services exist.
            otherSqlInstances = (ServicesUtil.ServiceInfo[]) sqlSrvInstances.ToArray(typeof(ServicesUtil.ServiceInfo));
            otherSqlAgentInstances = (ServicesUtil.ServiceInfo[]) sqlAgentInstances.ToArray(typeof(ServicesUtil.ServiceInfo));
        }
    }

    //--------------------------------
    // Class pairing SQL running state with installation presence
    sealed internal class SQLState
    {
        /// <summary>
        /// Set from the caller's flag, which is true when the default service or a non-express
        /// MSSQL$ service was found.
        /// </summary>
        private bool               itsFlagSQLServerInstalled;
        private bool               itsFlagSqlExpressInstalled;
        /// <summary>
        /// This maps service name to status text, for example "MSSQL$SALES" to "Stopped", for
        /// running and non-running services alike.
        /// </summary>
        private StringDictionary   itsSQLServicesStatus = new StringDictionary();


        /// <summary>
        /// Copies the flags and, only when sqlSrvInstalled is true, fills the status dictionary
        /// keyed by each service's Name; otherSqlInstances must then be non-null. StringDictionary
        /// keys are case-insensitive, and Add throws ArgumentException on a duplicate key.
        /// </summary>
        public SQLState(bool                              sqlSrvInstalled, 
                        ServicesUtil.ServiceInfo          primarySqlInstance,
                        ServicesUtil.ServiceInfo[]        otherSqlInstances, 
                        bool                              sqlExpressInstalled)
        {
            itsFlagSQLServerInstalled = sqlSrvInstalled;

            if (sqlSrvInstalled) {
                // can either be a running or non-running service
                if (primarySqlInstance != null) itsSQLServicesStatus.Add(primarySqlInstance.Name, primarySqlInstance.Status);
                for (int i = 0; i < otherSqlInstances.Length; i++) {
                    itsSQLServicesStatus.Add(otherSqlInstances[i].Name, otherSqlInstances[i].Status);
                }
            }
    
            itsFlagSqlExpressInstalled = sqlExpressInstalled;
        }


        public bool IsSqlExpressInstalled
        {
            get { return itsFlagSqlExpressInstalled; }
        }

        public bool IsSQLSrvInstalled
        {
            get { return itsFlagSQLServerInstalled; }
        }

        /// <summary>
        /// Returns the dictionary itself, so callers look up statuses by service name and get null
        /// for unknown names.
        /// </summary>
        public StringDictionary SQLServicesStatus
        {
            get { return itsSQLServicesStatus; }
        }
    }
}
