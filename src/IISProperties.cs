/*
 * Holds fixed lists of configuration property names, one list per kind of server object: web
 * server, virtual and web directory, filter, compression, application pool, FTP and SMTP. Callers
 * read a list through a static getter and get back one string array. Most getters pick between a
 * full list and a short list using one private static flag; five getters return a single list no
 * matter what the flag holds. No call order is needed, since every array is built when the type
 * initializes. The flag and the arrays are static, so every caller in the process shares them.
 */
namespace Pelvevel.Diff.Collector
{
	/// <summary>
	/// Only static members are declared, so nothing here needs an instance; the lists are reached
	/// through the class name alone.
	/// </summary>
	internal class IISProperties
	{
		/// <summary>
		/// Chooses the list size for every switching getter: false gives the full list, true gives
		/// the short one. Each short list holds only names that also appear in its full
		/// counterpart, so turning it on narrows the output without adding names. While it keeps
		/// its initial false, the switching getters return their full lists.
		/// </summary>
		private static bool itsFilterMinimum = false;
		/// <summary>
		/// Returns the stored array itself, not a copy. The fields are not readonly, so a caller
		/// that writes an element changes that list for every later caller. The same holds for each
		/// getter below.
		/// </summary>
		public static string[] MimeMap {get{return kMimeMap;}}
		/// <summary>
		/// Shows the switching pattern used by most getters. With the flag false it returns the
		/// 20-name filter list; with it true, only FilterDescription and FilterEnabled.
		/// </summary>
		public static string[] Filter {get{return ((itsFilterMinimum) ? kFilterDebug : kFilter);}}
		public static string[] WebServer {get{return ((itsFilterMinimum) ? kWebServerDebug : kWebServer);}}
		public static string[] VirtualDir {get{return ((itsFilterMinimum) ? kVirtualDirDebug : kVirtualDir);}}
		/// <summary>
		/// Ignores the flag and always returns the one-element list holding FilterLoadOrder. It is
		/// separate from Filter above, which lists per-filter names.
		/// </summary>
		public static string[] AllFilters {get{return kFilters;}}
		public static string[] WebDirectory {get{return ((itsFilterMinimum) ? kWebDirectoryDebug : kWebDirectory);}}
		public static string[] CompressionScheme {get{return ((itsFilterMinimum) ? kCompressionSchemeDebug : kCompressionScheme);}}
		/// <summary>
		/// Pairs with CompressionScheme above. The full list here has 17 names, and three of them
		/// (HcDoDynamicCompression, HcDoOnDemandCompression, HcDoStaticCompression) also appear in
		/// the 11-name per-scheme list.
		/// </summary>
		public static string[] AllCompressionSchemes {get{return ((itsFilterMinimum) ? kAllCompressionSchemesDebug : kAllCompressionSchemes);}}
		public static string[] WebInfo {get{return ((itsFilterMinimum) ? kWebInfoDebug : kWebInfo);}}
		public static string[] ApplicationPool {get{return ((itsFilterMinimum) ? kApplicationPoolDebug : kApplicationPool);}}
		/// <summary>
		/// FtpVirtualDir, FtpInfo and MimeMap have no short variant. They return the same array
		/// whatever the flag holds.
		/// </summary>
		public static string[] FtpVirtualDir {get{return kFtpVirtualDir;}}
		public static string[] FtpService {get{return ((itsFilterMinimum) ? kFtpServiceDebug : kFtpService);}}
		public static string[] FtpServer {get{return ((itsFilterMinimum) ? kFtpServerDebug : kFtpServer);}}
		/// <summary>
		/// Returns a one-name list whose single entry, LogModuleList, is also part of the full web
		/// info list.
		/// </summary>
		public static string[] FtpInfo {get{return kFtpInfo;}}
		public static string[] SmtpService {get{return ((itsFilterMinimum) ? kSmtpServiceDebug : kSmtpService);}}
		public static string[] SmtpServer {get{return ((itsFilterMinimum) ? kSmtpServerDebug : kSmtpServer);}}
		/// <summary>
		/// Returns an empty array, never null, so a caller looping over it runs zero times and
		/// needs no null check.
		/// </summary>
		public static string[] SmtpInfo {get{return kSmtpInfo;}}
		
		/// <summary>
		/// Single-entry list used by MimeMap. The same name also appears inside the full web
		/// server, virtual directory and web directory lists.
		/// </summary>
		private static string[] kMimeMap = new string[]{"MimeMap"};

		/// <summary>
		/// Short filter list. Both of its names come first among the filter names in the full list
		/// below.
		/// </summary>
		private static string[] kFilterDebug = new string[]{"FilterDescription", "FilterEnabled"};
		/// <summary>
		/// Full filter list of 20 names. The order is not alphabetical, and callers see the names
		/// in exactly this order.
		/// </summary>
		private static string[] kFilter = new string[]{"FilterDescription", "NotifyNonSecurePort", "FilterEnabled", "NotifyOrderHigh", "FilterFlags", "NotifyOrderLow", "FilterPath", "NotifyOrderMedium", "FilterState", "NotifyPreProcHeaders", "NotifyAccessDenied", "NotifyReadRawData", "NotifyAuthentication", "NotifySecurePort", "NotifyEndOfNetSession", "NotifySendRawData", "NotifyEndOfRequest", "NotifySendResponse", "NotifyLog", "NotifyUrlMap"};

		/// <summary>
		/// Short list shared in content with the web directory short list: both hold AccessExecute
		/// and AnonymousUserName.
		/// </summary>
		private static string[] kWebServerDebug = new string[]{"AccessExecute", "AnonymousUserName"};
		/// <summary>
		/// Longest list in the class. The order is only roughly alphabetical;
		/// DirectoryLevelsToScan, for example, sits between DirBrowseFlags and DirBrowseShowDate.
		/// </summary>
		private static string[] kWebServer = new string[]{"AccessExecute", "AccessFlags", "AccessNoRemoteExecute", "AccessNoRemoteRead", "AccessNoRemoteScript", "AccessNoRemoteWrite", "AccessRead", "AccessScript", "AccessSource", "AccessSSL", "AccessSSL128", "AccessSSLFlags", "AccessSSLMapCert", "AccessSSLNegotiateCert", "AccessSSLRequireCert", "AccessWrite", "AllowKeepAlive", "AllowPathInfoForScriptMappings", "AnonymousPasswordSync", "AnonymousUserName", "AppAllowClientDebug", "AppAllowDebugging", "AppFriendlyName", "AppIsolated", "AppOopRecoverLimit", "AppPackageID", "AppPackageName", "AppRoot", "AspAllowOutOfProcComponents", "AspAllowSessionState", "AspBufferingOn", "AspCodepage", "AspEnableApplicationRestart", "AspEnableAspHtmlFallback", "AspEnableChunkedEncoding", "AspEnableParentPaths", "AspEnableTypelibCache", "AspErrorsToNTLog", "AspExceptionCatchEnable", "AspLogErrorRequests", "AspProcessorThreadMax", "AspQueueConnectionTestTime", "AspQueueTimeout", "AspRequestQueueMax", "AspScriptEngineCacheMax", "AspScriptErrorMessage", "AspScriptErrorSentToBrowser", "AspScriptFileCacheSize", "AspScriptLanguage", "AspScriptTimeout", "AspSessionMax", "AspSessionTimeout", "AspThreadGateEnabled", "AspThreadGateLoadHigh", "AspThreadGateLoadLow", "AspThreadGateSleepDelay", "AspThreadGateSleepMax", "AspThreadGateTimeSlice", "AspTrackThreadingModel", "AuthAnonymous", "AuthBasic", "AuthFlags", "AuthNTLM", "AuthPersistence", "AuthPersistSingleRequest", "AuthPersistSingleRequestAlwaysIfProxy", "AuthPersistSingleRequestIfProxy", "CacheControlCustom", "CacheControlMaxAge", "CacheControlNoCache", "CacheISAPI", "CGITimeout", "ConnectionTimeout", "ContentIndexed", "CPUResetInterval", "CpuAppEnabled", "CpuCgiEnabled", "CpuEnableActiveProcs", "CpuEnableAllProcLogging", "CpuEnableAppLogging", "CpuEnableCgiLogging", "CpuEnableEvent", "CpuEnableKernelTime", "CpuEnablePageFaults", "CpuEnableProcType", "CpuEnableTerminatedProcs", "CpuEnableTotalProcs", "CpuEnableUserTime", "CpuLimitLogEvent", "CpuLimitPause", "CpuLimitPriority", "CpuLimitProcStop", "CpuLimitsEnabled", "CpuLoggingInterval", "CpuLoggingMask", "CpuLoggingOptions", "CreateCGIWithNewConsole", "CreateProcessAsUser", "DefaultDoc", "DefaultDocFooter", "DefaultLogonDomain", "DirBrowseFlags", "DirectoryLevelsToScan", "DirBrowseShowDate", "DirBrowseShowExtension", "DirBrowseShowLongDate", "DirBrowseShowSize", "DirBrowseShowTime", "DisableSocketPooling", "DontLog", "EnableDefaultDoc", "EnableDirBrowsing", "EnableDocFooter", "EnableReverseDns", "FrontPageWeb", "HttpCustomHeaders", "HttpErrors", "HttpExpires", "HttpPics", "HttpRedirect", "InProcessIsapiApps", "IPSecurity", "LogExtFileBytesRecv", "LogExtFileBytesSent", "LogExtFileClientIp", "LogExtFileComputerName", "LogExtFileCookie", "LogExtFileDate", "LogExtFileFlags", "LogExtFileHttpStatus", "LogExtFileMethod", "LogExtFileProtocolVersion", "LogExtFileReferer", "LogExtFileServerIp", "LogExtFileServerPort", "LogExtFileSiteName", "LogExtFileTime", "LogExtFileTimeTaken", "LogExtFileUriQuery", "LogExtFileUriStem", "LogExtFileUserAgent", "LogExtFileUserName", "LogExtFileWin32Status", "LogFileDirectory", "LogFileLocaltimeRollover", "LogFilePeriod", "LogFileTruncateSize", "LogOdbcDataSource", "LogOdbcPassword", "LogOdbcTableName", "LogOdbcUserName", "LogonMethod", "LogPluginClsid", "LogType", "MaxBandwidth", "MaxBandwidthBlocked", "MaxConnections", "MaxEndpointConnections", "MimeMap", "NetLogonWorkstation", "NotDeletable", "NTAuthenticationProviders", "PasswordCacheTTL", "PasswordChangeFlags", "PasswordExpirePrenotifyDays", "PoolIdcTimeout", "ProcessNTCRIfLoggedOn", "PutReadSize", "Realm", "RedirectHeaders", "ScriptMaps", "SecureBindings", "ServerAutoStart", "ServerBindings", "ServerComment", "ServerListenBacklog", "ServerListenTimeout", "ServerSize", "ServerState", "SSIExecDisable", "UNCAuthenticationPassthrough", "SslUseDsMapper", "UploadReadAheadSize", "UseHostName", "WAMUserName"};

		/// <summary>
		/// Three-name short list. It is the only short list that includes Path, matching the full
		/// virtual directory list, which carries Path where the web directory list does not.
		/// </summary>
		private static string[] kVirtualDirDebug = new string[]{"AnonymousUserName", "AppRoot", "Path"};
		/// <summary>
		/// Nearly the same as the web directory list below. It also carries Path, AccessSource and
		/// UNCUserName, which the web directory list leaves out.
		/// </summary>
		private static string[] kVirtualDir = new string[]{"AccessExecute", "AccessFlags", "AccessNoRemoteExecute", "AccessNoRemoteRead", "AccessNoRemoteScript", "AccessNoRemoteWrite", "AccessRead", "AccessScript", "AccessSource", "AccessSSL", "AccessSSL128", "AccessSSLFlags", "AccessSSLMapCert", "AccessSSLNegotiateCert", "AccessSSLRequireCert", "AccessWrite", "AnonymousPasswordSync", "AnonymousUserName", "AppAllowClientDebug", "AppAllowDebugging", "AppFriendlyName", "AppIsolated", "AppOopRecoverLimit", "AppPackageID", "AppPackageName", "AppRoot", "AspAllowOutOfProcComponents", "AspAllowSessionState", "AspBufferingOn", "AspCodepage", "AspEnableApplicationRestart", "AspEnableAspHtmlFallback", "AspEnableChunkedEncoding", "AspEnableParentPaths", "AspEnableTypelibCache", "AspErrorsToNTLog", "AspExceptionCatchEnable", "AspLogErrorRequests", "AspProcessorThreadMax", "AspQueueConnectionTestTime", "AspQueueTimeout", "AspRequestQueueMax", "AspScriptEngineCacheMax", "AspScriptErrorMessage", "AspScriptErrorSentToBrowser", "AspScriptFileCacheSize", "AspScriptLanguage", "AspScriptTimeout", "AspSessionMax", "AspSessionTimeout", "AspThreadGateEnabled", "AspThreadGateLoadHigh", "AspThreadGateLoadLow", "AspThreadGateSleepDelay", "AspThreadGateSleepMax", "AspThreadGateTimeSlice", "AspTrackThreadingModel", "AuthAnonymous", "AuthBasic", "AuthFlags", "AuthNTLM", "AuthPersistence", "AuthPersistSingleRequest", "AuthPersistSingleRequestAlwaysIfProxy", "AuthPersistSingleRequestIfProxy", "CacheControlCustom", "CacheControlMaxAge", "CacheControlNoCache", "CacheISAPI", "ContentIndexed", "CpuAppEnabled", "CpuCgiEnabled", "CreateCGIWithNewConsole", "CreateProcessAsUser", "DefaultDoc", "DefaultDocFooter", "DefaultLogonDomain", "DirBrowseFlags", "DirBrowseShowDate", "DirBrowseShowExtension", "DirBrowseShowLongDate", "DirBrowseShowSize", "DirBrowseShowTime", "DontLog", "EnableDefaultDoc", "EnableDirBrowsing", "EnableDocFooter", "EnableReverseDns", "HttpCustomHeaders", "HttpErrors", "HttpExpires", "HttpPics", "HttpRedirect", "IPSecurity", "LogonMethod", "MimeMap", "Path", "PoolIdcTimeout", "PutReadSize", "Realm", "RedirectHeaders", "ScriptMaps", "SSIExecDisable", "UNCAuthenticationPassthrough", "UNCUserName", "UploadReadAheadSize"};

		/// <summary>
		/// Backs AllFilters; it is not switched by the flag.
		/// </summary>
		private static string[] kFilters = new string[]{"FilterLoadOrder"};

		/// <summary>
		/// Same two names as the web server short list, so with the flag true both getters yield
		/// equal contents in separate arrays.
		/// </summary>
		private static string[] kWebDirectoryDebug = new string[]{"AccessExecute", "AnonymousUserName"};
		/// <summary>
		/// Matches the virtual directory list except for the three names noted there.
		/// </summary>
		private static string[] kWebDirectory = new string[]{"AccessExecute", "AccessFlags", "AccessNoRemoteExecute", "AccessNoRemoteRead", "AccessNoRemoteScript", "AccessNoRemoteWrite", "AccessRead", "AccessScript", "AccessSSL", "AccessSSL128", "AccessSSLFlags", "AccessSSLMapCert", "AccessSSLNegotiateCert", "AccessSSLRequireCert", "AccessWrite", "AnonymousPasswordSync", "AnonymousUserName", "AppAllowClientDebug", "AppAllowDebugging", "AppFriendlyName", "AppIsolated", "AppOopRecoverLimit", "AppPackageID", "AppPackageName", "AppRoot", "AspAllowOutOfProcComponents", "AspAllowSessionState", "AspBufferingOn", "AspCodepage", "AspEnableApplicationRestart", "AspEnableAspHtmlFallback", "AspEnableChunkedEncoding", "AspEnableParentPaths", "AspEnableTypelibCache", "AspErrorsToNTLog", "AspExceptionCatchEnable", "AspLogErrorRequests", "AspProcessorThreadMax", "AspQueueConnectionTestTime", "AspQueueTimeout", "AspRequestQueueMax", "AspScriptEngineCacheMax", "AspScriptErrorMessage", "AspScriptErrorSentToBrowser", "AspScriptFileCacheSize", "AspScriptLanguage", "AspScriptTimeout", "AspSessionMax", "AspSessionTimeout", "AspThreadGateEnabled", "AspThreadGateLoadHigh", "AspThreadGateLoadLow", "AspThreadGateSleepDelay", "AspThreadGateSleepMax", "AspThreadGateTimeSlice", "AspTrackThreadingModel", "AuthAnonymous", "AuthBasic", "AuthFlags", "AuthNTLM", "AuthPersistence", "AuthPersistSingleRequest", "AuthPersistSingleRequestAlwaysIfProxy", "AuthPersistSingleRequestIfProxy", "CacheControlCustom", "CacheControlMaxAge", "CacheControlNoCache", "CacheISAPI", "ContentIndexed", "CpuAppEnabled", "CpuCgiEnabled", "CreateCGIWithNewConsole", "CreateProcessAsUser", "DefaultDoc", "DefaultDocFooter", "DefaultLogonDomain", "DirBrowseFlags", "DirBrowseShowDate", "DirBrowseShowExtension", "DirBrowseShowLongDate", "DirBrowseShowSize", "DirBrowseShowTime", "DontLog", "EnableDefaultDoc", "EnableDirBrowsing", "EnableDocFooter", "EnableReverseDns", "HttpCustomHeaders", "HttpErrors", "HttpExpires", "HttpPics", "HttpRedirect", "IPSecurity", "LogonMethod", "MimeMap", "PoolIdcTimeout", "PutReadSize", "Realm", "RedirectHeaders", "ScriptMaps", "SSIExecDisable", "UNCAuthenticationPassthrough", "UploadReadAheadSize"};

		/// <summary>
		/// Short per-scheme list of two names, taken from the 11-name list below.
		/// </summary>
		private static string[] kCompressionSchemeDebug = new string[]{"HcCompressionDll", "HcMimeType"};
		/// <summary>
		/// With the flag false, CompressionScheme returns these 11 names; with it true, the 2
		/// above.
		/// </summary>
		private static string[] kCompressionScheme = new string[]{"HcCompressionDll", "HcFileExtensions", "HcCreateFlags", "HcMimeType", "HcDoDynamicCompression", "HcOnDemandCompLevel", "HcDoStaticCompression", "HcPriority", "HcDoOnDemandCompression", "HcScriptFileExtensions", "HcDynamicCompressionLevel"};

		/// <summary>
		/// Its two names are the first two entries of the 17-name list below.
		/// </summary>
		private static string[] kAllCompressionSchemesDebug = new string[]{"HcCacheControlHeader", "HcIoBufferSize"};
		/// <summary>
		/// The Do-compression names here repeat those in the per-scheme list, so a caller reading
		/// both lists sees them twice.
		/// </summary>
		private static string[] kAllCompressionSchemes = new string[]{"HcCacheControlHeader", "HcIoBufferSize", "HcCompressionBufferSize", "HcMaxDiskSpaceUsage", "HcCompressionDirectory", "HcMaxQueueLength", "HcDoDiskSpaceLimiting", "HcMinFileSizeForComp", "HcDoDynamicCompression", "HcNoCompressionForHttp10", "HcDoOnDemandCompression", "HcNoCompressionForProxies", "HcDoStaticCompression", "HcNoCompressionForRange", "HcExpiresHeader", "HcSendCacheHeaders", "HcFilesDeletedPerDiskFree"};

		/// <summary>
		/// One-name short list; AdminServer is also the first entry of the full list.
		/// </summary>
		private static string[] kWebInfoDebug = new string[]{"AdminServer"};
		/// <summary>
		/// Eight names; LogModuleList here is the same name that forms the FTP info list.
		/// </summary>
		private static string[] kWebInfo = new string[]{"AdminServer", "ServerConfigFlags", "CustomErrorDescriptions", "ServerConfigSSL128", "LogModuleList", "ServerConfigSSL40", "ServerConfigAutoPWSync", "ServerConfigSSLAllowEncrypt"};

		/// <summary>
		/// Short pool list. It skips AdminACLBin, the first full entry, and keeps the next two.
		/// </summary>
		private static string[] kApplicationPoolDebug = new string[]{"AppPoolAutoStart", "AppPoolCommand"};
		/// <summary>
		/// Application pool names. Some, such as LogonMethod, WAMUserName and CPUResetInterval,
		/// also occur in the web server list.
		/// </summary>
		private static string[] kApplicationPool = new string[]{"AdminACLBin", "AppPoolAutoStart", "AppPoolCommand", "AppPoolIdentityType", "AppPoolQueueLength", "AppPoolRecycleConfigChange", "AppPoolRecycleIsapiUnhealthy", "AppPoolRecycleMemory", "AppPoolRecycleOnDemand", "AppPoolRecyclePrivateMemory", "AppPoolRecycleRequests", "AppPoolRecycleSchedule", "AppPoolRecycleTime", "AppPoolState", "AutoShutdownAppPoolExe", "AutoShutdownAppPoolParams", "CPUAction", "CPULimit", "CPUResetInterval", "DisallowOverlappingRotation", "DisallowRotationOnConfigChange", "IdleTimeout", "LoadBalancerCapabilities", "LogEventOnRecycle", "LogonMethod", "MaxProcesses", "Name", "OrphanActionExe", "OrphanActionParams", "OrphanWorkerProcess", "PeriodicRestartMemory", "PeriodicRestartPrivateMemory", "PeriodicRestartRequests", "PeriodicRestartSchedule", "PeriodicRestartTime", "PingingEnabled", "PingInterval", "PingResponseTime", "RapidFailProtection", "RapidFailProtectionInterval", "RapidFailProtectionMaxCrashes", "ShutdownTimeLimit", "SMPAffinitized", "SMPProcessorAffinityMask", "StartupTimeLimit", "WAMUserName", "Win32Error"};

		/// <summary>
		/// Two-name list behind FtpVirtualDir, with no short counterpart.
		/// </summary>
		private static string[] kFtpVirtualDir = new string[]{"AccessFlags", "Path"};

		/// <summary>
		/// Short FTP service list holding only its first full entry, AllowAnonymous.
		/// </summary>
		private static string[] kFtpServiceDebug = new string[]{"AllowAnonymous"};
		/// <summary>
		/// Seventeen FTP service names; several logging names here also appear in the web server
		/// list.
		/// </summary>
		private static string[] kFtpService = new string[]{"AllowAnonymous", "AnonymousOnly", "AnonymousPasswordSync", "AnonymousUserName", "ConnectionTimeout", "ExitMessage", "LogAnonymous", "LogExtFileFlags", "LogFileDirectory", "LogFilePeriod", "LogFileTruncateSize", "LogNonAnonymous", "LogOdbcTableName", "LogType", "MaxClientsMessage", "MaxConnections", "MSDOSDirOutput"};

		/// <summary>
		/// Short FTP server list of one name, ServerComment.
		/// </summary>
		private static string[] kFtpServerDebug = new string[]{"ServerComment"};
		/// <summary>
		/// Six FTP server names. They overlap the SMTP server list on ServerBindings, ServerState
		/// and Win32Error.
		/// </summary>
		private static string[] kFtpServer = new string[]{"NotDeletable", "ServerBindings", "ServerComment", "ServerSize", "ServerState", "Win32Error"};

		/// <summary>
		/// One-element list behind FtpInfo.
		/// </summary>
		private static string[] kFtpInfo = new string[]{"LogModuleList"};

		/// <summary>
		/// Short SMTP service list; both names are also in the full list below, one of them as its
		/// last entry.
		/// </summary>
		private static string[] kSmtpServiceDebug = new string[]{"FullyQualifiedDomainName", "SmtpServiceVersion"};
		/// <summary>
		/// Full SMTP service list. ConnectionTimeout, MaxConnections and RoutingDll also appear in
		/// the SMTP server list.
		/// </summary>
		private static string[] kSmtpService = new string[]{"ConnectionTimeout", "DefaultDomain", "DomainRouting", "EnableReverseDnsLookup", "FullyQualifiedDomainName", "HopCount", "LocalRetryAttempts", "LocalRetryInterval", "MaxBandWidth", "MaxBatchedMessages", "MaxConnections", "MaxMessageSize", "MaxOutConnections", "MaxOutConnectionsPerDomain", "MaxRecipients", "MaxSessionSize", "NTAuthenticationProviders", "RemoteRetryAttempts", "RemoteRetryInterval", "RemoteTimeout", "RoutingDll", "SmtpAdvQueueDll", "SmtpLocalDelayExpireMinutes", "SmtpLocalNDRExpireMinutes", "SmtpRemoteDelayExpireMinutes", "SmtpRemoteNDRExpireMinutes", "SmtpRemoteProgressiveRetry", "SmtpRemoteRetryThreshold", "SmtpServiceVersion"};

		/// <summary>
		/// Short SMTP server list of one name, ServerState.
		/// </summary>
		private static string[] kSmtpServerDebug = new string[]{"ServerState"};
		/// <summary>
		/// Eighteen SMTP server names, returned in full while the flag is false.
		/// </summary>
		private static string[] kSmtpServer = new string[]{"BadMailDirectory", "ConnectionTimeout", "DropDirectory", "EtrnDays", "MasqueradeDomain", "MaxBatchedMessages", "MaxConnections", "MaxOutConnectionsPerDomain", "PickupDirectory", "QueueDirectory", "RemoteSmtpPort", "RemoteSmtpSecurePort", "RoutingDll", "SendBadTo", "SendNdrTo", "ServerBindings", "ServerState", "Win32Error"};

		/// <summary>
		/// Zero-length list behind SmtpInfo; it has no short variant.
		/// </summary>
		private static string[] kSmtpInfo = new string[]{};


	}
}
