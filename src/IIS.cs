using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Xml;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;

using Pelvevel.Diff.SharedResources;
using Pelvevel.Diff.Util;

namespace Pelvevel.Diff.Collector
	{
	/// <summary>
	/// Plugin whose category is named "IIS"; the base class receives the shared-resource and
	/// add-info accessors, and the latter supplies the description HTML and localized error
	/// strings.
	/// </summary>
	public class IIS: PluginWithSharedResource
		{
		#region Public Methods
		public IIS(SharedResAccessor rm, PluginAddInfoAccessor addInfoResource)
			: base(rm, addInfoResource)
			{
			}
		#endregion
		#region Public Properties
		public override string CategoryName
			{
			get { return kPluginName; }
			}
		/// <summary>
		/// Description HTML is looked up in the add-info resource under the plugin name, so it
		/// changes only with that resource.
		/// </summary>
		public override string CategoryDescription
			{
			get { return itsAddInfoResource.GetHtml(kPluginName); }
			}
		public override PluginSchemaVersion PluginVersion
			{
			get { return kPluginVersion; }
			}
		#endregion
		#region Protected Methods

		/// <summary>
		/// Builds the whole category in a fixed order: service nodes first, then the W3SVC,
		/// MSFTPSVC and SMTPSVC metabase categories, each appended directly under iisDataNode. A
		/// metabase section is written only when its service exists on the machine, and every
		/// section reports failure as an error node rather than throwing.
		/// </summary>
		protected override void AddAllData(
			XmlElement iisDataNode,
			IPluginProgressStatus interestedParty,
			ILoggable traceLogger)
			{
			// Each variable stays null when the matching service is not installed, and the checks
			// below rely on that.
			ServicesUtil.ServiceInfo www, ftp, smtp, dtc, comPlus, wwwAdmin;

			Get_IIS_ServicesInformation(
				out www,
				out ftp,
				out smtp,
				out comPlus,
				out dtc,
				out wwwAdmin,
				traceLogger);

			// Presence, not running state, decides the sections: a stopped W3SVC still gets its
			// service node and its metabase walk.
			bool useIISAdminService = www != null;
			bool useMSFTP = ftp != null;
			bool useSMTP = smtp != null;

			XmlElement servicesData = PluginHelper.AppendSubCategoryNode(kSubCatServices, iisDataNode);

			// The COM+ and DTC service nodes are written only inside this branch, so on a machine
			// without W3SVC they never appear even when installed.
			if (useIISAdminService)
				{
				AppendServiceInfo(www, servicesData, traceLogger);

				if (wwwAdmin != null)
					AppendServiceInfo(wwwAdmin, servicesData, traceLogger);

				//I don't know why, but MSDTC and COMSysApp are consistently missing from these nets,
				//so I'm not logging an error for it, as it would cause false positives.
				if (comPlus != null)
					AppendServiceInfo(comPlus, servicesData, traceLogger);
				if (dtc != null)
					AppendServiceInfo(dtc, servicesData, traceLogger);

				}
			if (useMSFTP)
				AppendServiceInfo(ftp, servicesData, traceLogger);
			if (useSMTP)
				AppendServiceInfo(smtp, servicesData, traceLogger);

			//If IISAdmin not running, try using metabase anyway - might still work
			bool iisAdminDisable = true;
			// With no IISADMIN service found the flag stays true, so all three metabase sections
			// report the admin-disabled error. Only a found IISADMIN whose startup type is
			// Disabled gives the same result; a stopped but not disabled service still lets the
			// metabase be tried.
			if (wwwAdmin != null)
				{
				iisAdminDisable = wwwAdmin.StartupType == ServicesUtil.StartType.Disabled;
				}

			// The web walk must run before FTP and SMTP: it resets and sets
			// itsLocationOfAspnet_isapi, and the later walks reuse whatever location it left.
			if (useIISAdminService)
				ProcessWebServerMetabaseInfo(iisDataNode, traceLogger, iisAdminDisable);
			if (useMSFTP)
				ProcessAllFTPMetabaseInfo(iisDataNode, traceLogger, iisAdminDisable);
			if (useSMTP)
				ProcessAllSMTPMetabaseInfo(iisDataNode, traceLogger, iisAdminDisable);

			}

		/// <summary>
		/// Writes the SMTPSVC metabase branch as iisDataNode &gt; entry name &gt; "SMTP Service".
		/// The service-level properties go first, then every child entry recursively.
		/// </summary>
		private void ProcessAllSMTPMetabaseInfo(
			XmlElement iisDataNode,
			ILoggable traceLogger,
			bool iisAdminDisabled)
			{
			// The metabase is not read at all here; a category node carrying the localized error
			// stands in for the service.
			if(iisAdminDisabled)
				{
				ProcessIISAdminSrvDisabled("SMTPSVC", iisDataNode);
				return;
				}
			try
				{
				// The path names the local machine, so only this computer's metabase is read.
				string path = String.Format("IIS://{0}/SMTPSVC", System.Environment.MachineName);
				// DirectoryEntry binds lazily, so a missing path or a refused connection surfaces
				// as a COMException at the first member access, here Name. The catch below turns
				// it into an error node.
				DirectoryEntry smtpEntry = new DirectoryEntry(path);
				if (smtpEntry != null)
					{
					XmlElement categoriesParent = PluginHelper.AppendSubCategoryNode(smtpEntry.Name, iisDataNode);
					WriteSMTPEntry(smtpEntry, categoriesParent, traceLogger);
					smtpEntry.Dispose();
					}
				}
			catch (COMException exception)
				{
				ProcessCOMException(exception, "SMTPSVC", iisDataNode, traceLogger);
				}
			}

		/// <summary>
		/// Same shape as the SMTP method, for MSFTPSVC with the "FTP Service" subcategory and the
		/// FTP service property list.
		/// </summary>
		private void ProcessAllFTPMetabaseInfo(
			XmlElement iisDataNode,
			ILoggable traceLogger,
			bool iisAdminDisabled)
			{
			if(iisAdminDisabled)
				{
				ProcessIISAdminSrvDisabled("MSFTPSVC", iisDataNode);
				return;
				}
			try
				{
				string path = String.Format("IIS://{0}/MSFTPSVC", System.Environment.MachineName);
				DirectoryEntry ftpEntry = new DirectoryEntry(path);
				if (ftpEntry != null)
					{
					XmlElement categoriesParent = PluginHelper.AppendSubCategoryNode(ftpEntry.Name, iisDataNode);
					WriteFTPEntry(ftpEntry, categoriesParent, traceLogger);
					ftpEntry.Dispose();
					}
				}
			catch (COMException exception)
				{
				ProcessCOMException(exception, "MSFTPSVC", iisDataNode, traceLogger);
				}
			}

		/// <summary>
		/// Walks the W3SVC branch. Unlike FTP and SMTP, the root entry's own properties are not
		/// written; only its children are walked, starting under a node named after the entry.
		/// </summary>
		private void ProcessWebServerMetabaseInfo(
			XmlElement iisDataNode,
			ILoggable traceLogger,
			bool iisAdminDisabled)
			{
			if(iisAdminDisabled)
				{
				ProcessIISAdminSrvDisabled("W3SVC", iisDataNode);
				return;
				}

			try
				{
				string path = String.Format("IIS://{0}/W3SVC", System.Environment.MachineName);
				DirectoryEntry w3SvcEntries = new DirectoryEntry(path);

				if (w3SvcEntries != null)
					{
					// Cleared before the walk so that a location found during a previous run is
					// not reused. GetPathWithoutCommonIisDllsAndCommonSystemPath fills it when it
					// first meets an aspnet_isapi.dll path.
					itsLocationOfAspnet_isapi = string.Empty;
					XmlElement categoriesParent = PluginHelper.AppendSubCategoryNode(w3SvcEntries.Name, iisDataNode);
					WriteIISInfoEntryRecursive(w3SvcEntries, categoriesParent, traceLogger);
					// The full path found during the walk is written once under the W3SVC node.
					// Script maps and HTTP errors show only the placeholder, so this entry is
					// where a differing path still shows up.
					if (itsLocationOfAspnet_isapi.Length > 0)
						{
						PluginHelper.AppendStringData(
							kNameForAspnet_isapi,
							itsLocationOfAspnet_isapi,
							categoriesParent);
						}
					w3SvcEntries.Dispose();
					}

				}
			catch (COMException exception)
				{
				ProcessCOMException(exception, "W3SVC", iisDataNode, traceLogger);
				}
			}

		/// <summary>
		/// Used in place of a metabase read; the service name becomes a category node that holds
		/// only the localized "IIS admin disabled" text.
		/// </summary>
		private void ProcessIISAdminSrvDisabled(string serviceName, XmlElement nodeToAppendTo)
			{
			string error = itsAddInfoResource.GetString("PL:IISAdminDisabled");
			PluginHelper.AppendCategoryNodeWithError(serviceName, error, nodeToAppendTo);
			}

		/// <summary>
		/// Turns a metabase bind failure into an error category node. The one error code tested
		/// here, on Vista, gets a localized message about admin privileges instead of the COM text.
		/// Any other code is also written to the trace log. The same code on another OS is shown
		/// with its COM message but not logged.
		/// </summary>
		void ProcessCOMException(
			COMException e,
			string serviceName,
			XmlElement nodeToAppendTo,
			ILoggable traceLogger)
			{
			int errCode = e.ErrorCode;
			string msg = e.Message;
			// Both parts must hold for the privilege message; the else branch below therefore also
			// catches the tested code on a non-Vista OS.
			if (errCode == -2147024891 && VistaSecurityManager.OperatingSystemIsVista())
				{
				string error = itsAddInfoResource.GetString("PL:VistaAdminPrivRequired");
				PluginHelper.AppendCategoryNodeWithError(serviceName, error, nodeToAppendTo);
				}
			else
				{
				if (errCode != -2147024891)
					{
					string details = "Error: COMException code: " + errCode + " msg: " + e.Message;
					traceLogger.LogError(details);
					}

				PluginHelper.AppendCategoryNodeWithError(serviceName, msg, nodeToAppendTo);
				}
			}

		#endregion
		#region Private Methods
		/// <summary>
		/// Writes one service as a subcategory named after it, holding State and Account strings. A
		/// program-file node is added when the service reports an executable path; with a null path
		/// that node is skipped and no error is logged.
		/// </summary>
		private static void AppendServiceInfo(ServicesUtil.ServiceInfo service, XmlElement nodeToAppendTo,
			ILoggable traceLogger)
			{
			XmlElement serviceNode = PluginHelper.AppendSubCategoryNode(service.Name, nodeToAppendTo);

			PluginHelper.AppendStringData(kAttributeState, service.Status, serviceNode);
			PluginHelper.AppendStringData(kAttributeAccount, service.Account, serviceNode);

			string execNameWithPath = service.ExecutableNameWithPath;
			if (execNameWithPath != null)
				{
				PluginHelperFileNodes.AppendProgramFileNodeMinData(execNameWithPath, serviceNode,traceLogger);
				}
			}

		/// <summary>
		/// Scans every installed service once and fills the out parameters by exact service-name
		/// match. Services that are absent stay null, which AddAllData reads as "not installed".
		/// </summary>
		private void Get_IIS_ServicesInformation(
			out ServicesUtil.ServiceInfo www,
			out ServicesUtil.ServiceInfo ftp,
			out ServicesUtil.ServiceInfo smtp,
			out ServicesUtil.ServiceInfo comPlus,
			out ServicesUtil.ServiceInfo dtc,
			out ServicesUtil.ServiceInfo wwwAdmin,
			ILoggable traceLogger)
			{
			// All outputs are set first so every out parameter has a value even when no service
			// matches.
			www = ftp = smtp = comPlus = dtc = wwwAdmin = null;
			ServiceController[] services;
			
			// Get all the custom services we know about 
			services = ServiceController.GetServices();

			//go thru our list of services and get status info on each 
			foreach(ServiceController service in services)
				{
				if(service.ServiceName.Equals("W3SVC"))
					{
					// Arguments are passed as status text, display name, service name and logger,
					// in that order.
					www = new ServicesUtil.ServiceInfo(service.Status.ToString(), service.DisplayName,  "W3SVC", traceLogger);
					}
				else if(service.ServiceName.Equals("SMTPSVC"))
					{
					smtp = new ServicesUtil.ServiceInfo(service.Status.ToString(), service.DisplayName,  "SMTPSVC", traceLogger);
					}
				else if(service.ServiceName.Equals("MSFtpsvc"))
					{
					ftp = new ServicesUtil.ServiceInfo(service.Status.ToString(), service.DisplayName,  "MSFtpsvc", traceLogger);
					}
				else if(service.ServiceName.Equals("IISADMIN"))
					{
					wwwAdmin = new ServicesUtil.ServiceInfo(service.Status.ToString(), service.DisplayName,"IISADMIN", traceLogger); 
					}
				else if(service.ServiceName.Equals("COMSysApp"))
					{
					comPlus = new ServicesUtil.ServiceInfo(service.Status.ToString(), service.DisplayName,  "COMSysApp", traceLogger);
					}
				else if(service.ServiceName.Equals("MSDTC"))
					{
					dtc = new ServicesUtil.ServiceInfo(service.Status.ToString(), service.DisplayName,  "MSDTC", traceLogger);
					}
				}
			}

		/// <summary> This method writes all the entries for FTP to the data node </summary>
		void WriteFTPEntry(DirectoryEntry entries, XmlElement _parentCategoryDataNode, ILoggable traceLogger)
			{
			// The extra "FTP Service" level keeps the root's service-wide properties apart from
			// the server and virtual-directory nodes that the recursive walk adds next to them.
			XmlElement newParentCategoryDataNode = PluginHelper.AppendSubCategoryNode(kSubCatFtpService, _parentCategoryDataNode);
			WriteIISEntryProperties(entries, IISProperties.FtpService, newParentCategoryDataNode, traceLogger);
			WriteIISInfoEntryRecursive(entries, newParentCategoryDataNode, traceLogger);
			}

		/// <summary> This method writes all the entries for SMTP to the data node </summary>
		void WriteSMTPEntry(DirectoryEntry smtpEntries, XmlElement _parentCategoryDataNode, ILoggable traceLogger)
			{
			// Same layering as WriteFTPEntry, using the SMTP service property list.
			XmlElement newParentCategoryDataNode = PluginHelper.AppendSubCategoryNode(kSubCatSmtpService, _parentCategoryDataNode);
			WriteIISEntryProperties(smtpEntries, IISProperties.SmtpService, newParentCategoryDataNode, traceLogger);
			WriteIISInfoEntryRecursive(smtpEntries, newParentCategoryDataNode, traceLogger);
			}

		/// <summary> This method writes IIS information recursively to the data node </summary>
		void WriteIISInfoEntryRecursive(
			DirectoryEntry _parentEntry,
			XmlElement _parentCategoryDataNode,
			ILoggable traceLogger)
			{
			// Depth-first walk. Each child whose schema class maps to a label becomes a "Label:
			// name" node holding its mapped properties, and its own children nest inside it. A
			// child with no label writes no node, but its children are still walked and attach to
			// the current parent, so those levels are flattened away.
			foreach(DirectoryEntry childEntry in _parentEntry.Children)
				{
				string[] propertyList;
				string subCategoryName;
				
				MapPropertyListAndSubCategoryFromSchemaName(childEntry, out propertyList, out subCategoryName, traceLogger);

				// A null label comes both from classes deliberately skipped and from unknown
				// classes; the mapper has already logged the unknown ones.
				if (subCategoryName != null) //If null, IIS type not meant to be output.
					{
					// Example: an IIsWebServer child named "1" gives the node "Web Server: 1".
					string pathToEntry = childEntry.Name;
					if (pathToEntry == null)
						{
						pathToEntry = string.Empty;
						}

					XmlElement parentCategoryDataNode =
						PluginHelper.AppendSubCategoryNode(
							subCategoryName + ": " + pathToEntry,
							_parentCategoryDataNode);

					WriteIISEntryProperties(childEntry, propertyList, parentCategoryDataNode, traceLogger);
					WriteIISInfoEntryRecursive(childEntry, parentCategoryDataNode, traceLogger);
					}
				else
					{
					WriteIISInfoEntryRecursive(childEntry, _parentCategoryDataNode, traceLogger);
					}
				// Each child is disposed only after its whole subtree is written, because the
				// recursion still enumerates that child's Children.
				childEntry.Dispose();
				}
			}

		/// <summary> This method writes the all available properties for a given IIS directory entries  </summary>
		void WriteIISEntryProperties(DirectoryEntry _entry,
			string[] _properties, XmlElement _parentCategoryDataNode, ILoggable traceLogger)
			{
			// A null list, as the mapper returns for skipped classes, writes no properties.
			if(_properties != null)
				{
				foreach(string property in _properties)
					{
					PropertyCollection props = _entry.Properties;
					if(props != null)
						WriteIISPropertyValues(property, props, _parentCategoryDataNode, traceLogger);
					}
				}
			}

		/// <summary> This method writes the properties of each entry such as name, value </summary>
		void WriteIISPropertyValues(string propertyName, PropertyCollection _collection,
			XmlElement _parentCategoryDataNode, ILoggable traceLogger)
			{
			// Reads one property and sends it to the single-value or multi-value writer. A COM
			// failure never stops the walk: one expected error code is skipped silently, and any
			// other is logged and its exception text stored as the property's value.
			PropertyValueCollection propVal;
			try
				{
				//FYI. each property may contain more than 1 value - so each of prop value needs
				//to be written one after one
				propVal = _collection[propertyName];
				}
			catch(System.Runtime.InteropServices.COMException exception)
				{
				// This code is skipped without a log entry or node; the property is simply left
				// out.
				if (exception.ErrorCode != -2147463162)
					{
					// Unknown COM error
					string details = string.Format(
						"Error {2:x} accessing IIS property: {0}/{1}",
						XmlUtil.GetNameAttr(_parentCategoryDataNode), propertyName, (uint)exception.ErrorCode);
					traceLogger.LogError(details);
					// The exception text becomes the value, so the failure is visible in the
					// output next to the other properties.
					PluginHelper.AppendStringData(propertyName, exception.ToString(), _parentCategoryDataNode);
					}

				return;
				}
			if (propVal != null)
				{
				// Exactly one value is written as a plain string. Zero values and several values
				// both go to the multi-value writer, where an empty collection writes nothing for
				// unlisted names.
				if (propVal.Count == 1)
					WriteIISPropertySingleValue(propVal[0].ToString(), propertyName, _parentCategoryDataNode);
				else
					WriteIISPropertyMultiValue(propVal, propertyName, _parentCategoryDataNode, traceLogger);
				}
			}

		/// <summary>
		/// Chooses a layout by property name. Five names have their own writers; for any other name
		/// with values, nothing is written and an error naming the parent node and property is
		/// logged. A named property with zero values still gets its writer's node, which stays
		/// empty or holds an empty string.
		/// </summary>
		void WriteIISPropertyMultiValue(
			PropertyValueCollection allValues,
			string propertyName,
			XmlElement _parentCategoryDataNode,
			ILoggable traceLogger)
			{
			//				propert names to refer:
			//				HcFileExtensions
			//				HcScriptFileExtensions
			//				ScriptMaps
			//				HttpCustomHeaders
			//				HttpErrors
			//				CustomErrorDescriptions
			//				ASPPersistPropertyCacheKeys
			//				ASPServiceParameters
			//				ASPSimpleSearchFields
			//				CreateProcessAsUserSystems
			//				DisableVSEFeatures
			//				DotNetSecurityPromptForFileExtensions
			//				ExceptionManagementMappings
			//				ExecAsNT4UserNames
			//				ExportAddresses
			//				ExportLanguages
			//				HcGroupInformation
			//				HcIPSecSpec
			//				HcSSLSiteCert
			//				IndexFileExtensions
			//				IPSecurity
			//				IsapiRestrictions
			//				MimeMap
			//				MimeMapFileExtensions
			//				ServerBindings
			//				ServerComment
			//				ServerRoles
			//				ServerSize
			//				StopOnFilterError
			//				VrBuffers

			if (propertyName == "HcFileExtensions" || propertyName == "HcScriptFileExtensions")
				WriteFileExtensions(propertyName, allValues, _parentCategoryDataNode);
			else if (propertyName == "ScriptMaps")
				{
				WriteScriptMaps(propertyName, allValues, _parentCategoryDataNode);
				}
			else if (propertyName == "HttpCustomHeaders")
				{
				WriteHttpCustomHeaders(propertyName, allValues, _parentCategoryDataNode);
				}
			else if (propertyName == "HttpErrors")
				{
				WriteHttpErrors(propertyName, allValues, _parentCategoryDataNode);
				}
			else if (propertyName == "CustomErrorDescriptions")
				{
				WriteCustomErrorDescriptions(propertyName, allValues, _parentCategoryDataNode);
				}
			else if (allValues.Count != 0)
				{
				//other multi string properties not handled are:
				//ASPPersistPropertyCacheKeys,ASPServiceParameters,ASPSimpleSearchFields,
				//CreateProcessAsUserSystems,ExecAsNT4UserNames,IndexFileExtensions,IPSecurity,
				//IsapiRestrictions,ServerBindings,ServerComment,ServerRoles,"ServerSize","VrBuffers,"		
				string details = string.Format(
					"Error accessing IIS property - Multivalue not processed: {0}/{1}",
					XmlUtil.GetNameAttr(_parentCategoryDataNode), propertyName);

				traceLogger.LogError(details);
				}
			}


		/// <summary>
		/// Writes each description under a child node named after its leading "code,subcode" text.
		/// Values with no comma at or after index 4 are dropped.
		/// </summary>
		void WriteCustomErrorDescriptions(string propertyName, PropertyValueCollection allValues,
			XmlElement _parentCategoryDataNode)
			{
			XmlElement nodeParent =
				PluginHelper.AppendSubCategoryNode(
					propertyName,
					propertyName,
					string.Empty,
					_parentCategoryDataNode);

			for (int i = 0; i < allValues.Count; i++)
				{
				string propVal = allValues[i].ToString();

				if (propVal != null)
					{
					//format:
					//"400,*,100;FILE,c:\\winnt\\system32\\inetsrv\\iisadmin\\common\\400bad.htm";
					//					400,c:\winnt\help\iisHelp\common\400.htm
					//where first space is fifth character position.
					int pos = propVal.IndexOf(",", 4);
					if (pos > 0)
						{
						string errCategory = propVal.Substring(0, pos);
						PluginHelper.AppendStringData(errCategory, propVal, nodeParent);
						}
					}
				}
			}

		/// <summary>
		/// Same key rule as custom error descriptions. The stored value also has standard paths and
		/// the aspnet_isapi.dll location replaced, so machines that differ only in install paths
		/// compare equal.
		/// </summary>
		void WriteHttpErrors(string propertyName, PropertyValueCollection allValues,
			XmlElement _parentCategoryDataNode)
			{
			XmlElement nodeParent =
				PluginHelper.AppendSubCategoryNode(
					propertyName,
					propertyName,
					string.Empty,
					_parentCategoryDataNode);

			for (int i = 0; i < allValues.Count; i++)
				{
				string propVal = allValues[i].ToString();

				if (propVal != null)
					{
					//format:
					//"400,*,100;FILE,c:\\winnt\\system32\\inetsrv\\iisadmin\\common\\400bad.htm";
					//					400,c:\winnt\help\iisHelp\common\400.htm
					//where first space is fifth character position.
					int pos = propVal.IndexOf(",", 4);
					if (pos > 0)
						{
						string errCategory = propVal.Substring(0, pos);
						propVal = GetPathWithoutCommonIisDllsAndCommonSystemPath(propVal);
						PluginHelper.AppendStringData(errCategory, propVal, nodeParent);
						}
					}
				}
			}

		/// <summary>
		/// Writes each header keyed by the text before its first colon, storing the whole line as
		/// the value. Example: "X-Powered-By: ASP.NET" is stored under "X-Powered-By". A value with
		/// no colon, or one that starts with a colon, is dropped.
		/// </summary>
		void WriteHttpCustomHeaders(string propertyName, PropertyValueCollection allValues,
			XmlElement _parentCategoryDataNode)
			{
			XmlElement nodeParent =
				PluginHelper.AppendSubCategoryNode(
					propertyName,
					propertyName,
					string.Empty,
					_parentCategoryDataNode);

			for (int i = 0; i < allValues.Count; i++)
				{
				string propVal = allValues[i].ToString();

				if (propVal != null)
					{
					int pos = propVal.IndexOf(":");
					if (pos > 0)
						{
						string propValSubCat = propVal.Substring(0, pos);
						PluginHelper.AppendStringData(propValSubCat, propVal, nodeParent);
						}
					}
				}
			}

		/// <summary>
		/// Writes each script map as a child node named after its extension, holding the executable
		/// and flags as one string plus the verb list. A map with fewer than three comma-separated
		/// fields gets its node but no data.
		/// </summary>
		void WriteScriptMaps(string propertyName, PropertyValueCollection allValues,
			XmlElement _parentCategoryDataNode)
			{
			XmlElement nodeParent =
				PluginHelper.AppendSubCategoryNode(
					propertyName,
					propertyName,
					string.Empty,
					_parentCategoryDataNode);

			for (int i = 0; i < allValues.Count; i++)
				{
				string propVal = allValues[i].ToString();

				if (propVal != null)
					{
					// pos is measured before the path replacement below; the extension field ahead
					// of it is used unchanged as the node name.
					int pos = propVal.IndexOf(",");
					if (pos > 0)
						{
						// Replacement happens before splitting, so an aspnet_isapi.dll path
						// already recorded becomes the placeholder inside the Executable field.
						propVal = GetPathWithoutCommonIisDllsAndCommonSystemPath(propVal);

						string propValSubCat = propVal.Substring(0, pos);
						XmlElement nodeChild = PluginHelper.AppendSubCategoryNode(propValSubCat, nodeParent);

						// Example: ".aspx,%aspnet_isapi.dll%,1,GET,HEAD,POST" splits into six
						// fields. Executable becomes "%aspnet_isapi.dll%,1" and Verbs holds GET,
						// HEAD and POST.
						string[] data = propVal.Split(',');
						if (data.Length >= 3)
							{
							PluginHelper.AppendStringData("Executable", data[1] + ',' + data[2], nodeChild);

							int numVerbs = data.Length - 3;
							if (numVerbs > 0)
								{
								string[] verbs = new string[numVerbs];
								for (int j = 0; j < numVerbs; j++)
									verbs[j] = data[j + 3];

								PluginHelper.AppendListData("Verbs", verbs, nodeChild);

								}
							else
								{
								// Exactly three fields means no verb list was given, which is
								// recorded as "All" rather than as an empty list.
								PluginHelper.AppendStringData("Verbs", "All", nodeChild);
								}
							}
						}
					}
				}
			}

		/// <summary>
		/// Joins every value into one space-separated string, with a trailing space: "asp" and
		/// "asa" give "asp asa ". The property name is also passed as the search keyword. An empty
		/// collection still writes the property, with an empty string.
		/// </summary>
		void WriteFileExtensions(
			string propertyName,
			PropertyValueCollection allValues,
			XmlElement _parentCategoryDataNode)
			{
			String propVal = string.Empty;

			for (int i = 0; i < allValues.Count; i++)
				{
				string tmp = allValues[i].ToString();
				if (tmp != null)
					{
					propVal += tmp + " ";
					}
				}
			PluginHelper.AppendStringData(propertyName, propVal, propertyName, _parentCategoryDataNode);
			}

		/// <summary>
		/// Converts a single value to readable text with search keywords and appends it. When the
		/// conversion yields no keywords, as it does for every property without a special case, the
		/// property name itself becomes the keyword.
		/// </summary>
		void WriteIISPropertySingleValue(
			string propValue,
			string propertyName,
			XmlElement _parentCategoryDataNode)
			{
			if (propValue != null)
				{
				string searchkeyWords;
				propValue = ConvertIISPropertyValueAndComputeSearchKeyword(propertyName, propValue, out searchkeyWords);
				if (searchkeyWords.Equals(string.Empty))
					searchkeyWords = propertyName;

				PluginHelper.AppendStringData(propertyName, propValue, searchkeyWords, _parentCategoryDataNode);
				}
			}

		/// <summary>
		/// Maps known numeric properties to readable text and builds space-separated search
		/// keywords. Bit-flag properties list each set flag followed by ", "; state properties map
		/// one code to a word and fall back to the raw text for unknown codes. Any other property
		/// is returned unchanged with empty keywords.
		/// </summary>
		string ConvertIISPropertyValueAndComputeSearchKeyword(
			string _propertyName,
			string _propertyValue,
			out string searchKeywords)
			{
			string result = string.Empty;
			searchKeywords = string.Empty;
			try
				{
				if (_propertyName.Equals("AuthFlags"))
					{
					//This returns something like "Authentication: 0x5" as the property value - with 0, 1, 2, 11 or a combination of them
					//the value represents combination of the anonymous, basic, NT and passport authentication - we need to use bitmask to read them
					searchKeywords = searchKeywords + "AuthFlags ";

					// A value that does not parse jumps to the FormatException handler. The
					// keyword set just before it survives, while the result becomes the exception
					// text.
					int val = int.Parse(_propertyValue);
					// Flags are tested independently, so a value with the anonymous and NT bits
					// set gives "Anonymous Authentication, NT Authentication, " with its trailing
					// separator kept.
					if ((val & IISConstants.MD_AUTH_ANONYMOUS) == IISConstants.MD_AUTH_ANONYMOUS)
						{
						result += "Anonymous Authentication, ";
						searchKeywords = searchKeywords + "Anonymous_Authentication ";
						}
					if ((val & IISConstants.MD_AUTH_BASIC) == IISConstants.MD_AUTH_BASIC)
						{
						result += "Basic Authentication, ";
						searchKeywords = searchKeywords + "Basic_Authentication ";
						}
					if ((val & IISConstants.MD_AUTH_NT) == IISConstants.MD_AUTH_NT)
						{
						result += "NT Authentication, ";
						searchKeywords = searchKeywords + "NT_Authentication ";
						}
					if ((val & IISConstants.MD_AUTH_MD5) == IISConstants.MD_AUTH_MD5)
						{
						result += "MD5 Authentication, ";
						searchKeywords = searchKeywords + "MD5_Authentication ";
						}
					if ((val & IISConstants.MD_AUTH_PASSPORT) == IISConstants.MD_AUTH_PASSPORT)
						{
						result += "Passport Authentication, ";
						searchKeywords = searchKeywords + "Passport_Authentication ";
						}
					}
				else if (_propertyName.Equals("DirBrowseFlags"))
					{
					// Gives information as to what kind of info can be listed
					//	 0x00000002 Display Date (DIROBR_FLAG_DATE)
					//	 0x00000004 Display Time (DIROBR_FLAG_TIME)
					//	 0x00000008 Display Size (DIROBR_FLAG_SIZE)
					//	 0x00000010 Display Extension (DIROBR_FLAG_EXTENSION)
					//	 0x00000020 Long Date (DIROBR_FLAG_LONGDATE)
					//	 0x40000000 Always display 12 hour time format (DIROBR_FLAG_12HOUR)
					//	 0x80000000 This must be set for these flags to be valid (DIROBR_FLAG_ENABLED)
					//	 0x00000001 Not Used (DIROBR_FLAG_TEXTBOX)
					//	 0x00000200 Fill in the blank (DIROBR_FLAG_FILLINBLANK)
					//	 0x00000400 Allow user to change sort (DIROBR_FLAG_COLUMNFLAG)
					//	 0x40000000 Not Used (DIROBR_FLAG_LOGO)
					//	 0x40000000 Display the logo (DIROBR_FLAG_LOADDEFAULT)
					searchKeywords = searchKeywords + "DirBrowseFlags ";

					int val = int.Parse(_propertyValue);
					// Without the enabled bit, every other browse flag is ignored and only
					// "Directory browsing disabled" is written.
					if ((val & IISConstants.MD_DIRBROW_ENABLED) == IISConstants.MD_DIRBROW_ENABLED)
						{
						result += "Show: ";
						if ((val & IISConstants.MD_DIRBROW_DATE) == IISConstants.MD_DIRBROW_DATE)
							{
							result += "date, ";
							}
						if ((val & IISConstants.MD_DIRBROW_TIME) == IISConstants.MD_DIRBROW_TIME)
							{
							result += "time, ";
							}
						if ((val & IISConstants.MD_DIRBROW_SIZE) == IISConstants.MD_DIRBROW_SIZE)
							{
							result += "size, ";
							}
						if ((val & IISConstants.MD_DIRBROW_EXTENSION) == IISConstants.MD_DIRBROW_EXTENSION)
							{
							result += "filename extension, ";
							}
						if ((val & IISConstants.MD_DIRBROW_LONGDATE) == IISConstants.MD_DIRBROW_LONGDATE)
							{
							result += "full date, ";
							// Long date is the only browse flag that adds a search keyword; the
							// other browse flags change only the text.
							searchKeywords = searchKeywords + "MD_DIRBROW_LONGDATE ";
							}
						if ((val & IISConstants.MD_DIRBROW_LOADDEFAULT) == IISConstants.MD_DIRBROW_LOADDEFAULT)
							{
							result += "load default page.";
							}
						}
					else
						{
						result += "Directory browsing disabled";
						}
					}
				else if (_propertyName.Equals("AccessFlags"))
					{
					//If the value is "RWE" this returns something like "Access Permissions: 5"
					// 1, 2, 4 or a combination of them. bitmask this to see if it is R or R+W or R+E  or etc
					searchKeywords = searchKeywords + "AccessFlags ";

					// Each set access bit adds both a label and an MD_ACCESS_* keyword, so
					// searches can find any single permission.
					int val = int.Parse(_propertyValue);
					if ((val & IISConstants.MD_ACCESS_READ) == IISConstants.MD_ACCESS_READ)
						{
						result += "Read, ";
						searchKeywords = searchKeywords + "MD_ACCESS_READ ";
						}
					if ((val & IISConstants.MD_ACCESS_WRITE) == IISConstants.MD_ACCESS_WRITE)
						{
						result += "Write, ";
						searchKeywords = searchKeywords + "MD_ACCESS_WRITE ";
						}
					if ((val & IISConstants.MD_ACCESS_EXECUTE) == IISConstants.MD_ACCESS_EXECUTE)
						{
						result += "Execute, ";
						searchKeywords = searchKeywords + "MD_ACCESS_EXECUTE ";
						}
					if ((val & IISConstants.MD_ACCESS_SOURCE) == IISConstants.MD_ACCESS_SOURCE)
						{
						result += "Source access, ";
						searchKeywords = searchKeywords + "MD_ACCESS_SOURCE ";
						}
					if ((val & IISConstants.MD_ACCESS_SCRIPT) == IISConstants.MD_ACCESS_SCRIPT)
						{
						result += "Script execution, ";
						searchKeywords = searchKeywords + "MD_ACCESS_SCRIPT ";
						}
					if ((val & IISConstants.MD_ACCESS_NO_REMOTE_WRITE) == IISConstants.MD_ACCESS_NO_REMOTE_WRITE)
						{
						result += "NO remote write, ";
						searchKeywords = searchKeywords + "MD_ACCESS_NO_REMOTE_WRITE ";
						}
					if ((val & IISConstants.MD_ACCESS_NO_REMOTE_READ) == IISConstants.MD_ACCESS_NO_REMOTE_READ)
						{
						result += "NO remote read, ";
						searchKeywords = searchKeywords + "MD_ACCESS_NO_REMOTE_READ ";
						}
					if ((val & IISConstants.MD_ACCESS_NO_REMOTE_EXECUTE) == IISConstants.MD_ACCESS_NO_REMOTE_EXECUTE)
						{
						result += "NO Remote execution, ";
						searchKeywords = searchKeywords + "MD_ACCESS_NO_REMOTE_EXECUTE ";
						}
					if ((val & IISConstants.MD_ACCESS_NO_REMOTE_SCRIPT) == IISConstants.MD_ACCESS_NO_REMOTE_SCRIPT)
						{
						result += "NO Remote script, ";
						searchKeywords = searchKeywords + "MD_ACCESS_NO_REMOTE_SCRIPT ";
						}
					}
				else if (_propertyName.Equals("ServerConfigFlags"))
					{
					// http://admin.ask.com/docs/mspress/WebHost/56086-4.asp
					// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/iissdk/html/1ca5fe98-7605-4226-b740-04b31add3819.asp
					// http://msdn.microsoft.com/library/en-us/iissdk/html/f9a59949-f713-4dcb-8d59-6f2f36c91d81.asp
					//MD_SERVER_CONFIG_SSL_40               // ack 40-bit encryption is OK
					//MD_SERVER_CONFIG_SSL_128              // ack server-gated cryptogrphy (SGC) is OK
					//MD_SERVER_CONFIG_SSL_ALLOW_ENCRYPT	// TRUE means server does bulk encryption						
					//MD_SERVER_CONFIG_AUTH_CHANGE_DISABLE	// Disable Wobbly password
					searchKeywords = searchKeywords + "ServerConfigFlags ";

					int val = int.Parse(_propertyValue);
					if ((val & IISConstants.MD_SERVER_CONFIG_SSL_40) == IISConstants.MD_SERVER_CONFIG_SSL_40)
						{
						result += "ServerConfigSSL40, ";
						searchKeywords = searchKeywords + "ServerConfigSSL40 ";
						}
					if ((val & IISConstants.MD_SERVER_CONFIG_SSL_128) == IISConstants.MD_SERVER_CONFIG_SSL_128)
						{
						result += "ServerConfigSSL128, ";
						searchKeywords = searchKeywords + "ServerConfigSSL128 ";
						}
					if ((val & IISConstants.MD_SERVER_CONFIG_SSL_ALLOW_ENCRYPT) == IISConstants.MD_SERVER_CONFIG_SSL_ALLOW_ENCRYPT)
						{
						result += "ServerConfigSSLAllowEncrypt, ";
						searchKeywords = searchKeywords + "ServerConfigSSLAllowEncrypt ";
						}

					// Undocumented
					if ((val & 8) == 8)
						{
						result += "ServerConfigAutoPWSync, ";
						searchKeywords = searchKeywords + "ServerConfigAutoPWSync ";
						}

					}
				else if (_propertyName.Equals("AppIsolated"))
					{
					searchKeywords = searchKeywords + "AppIsolated ";
					int val = int.Parse(_propertyValue);
					// Codes with no matching case fall through to the unparsed text, so a value
					// outside the known modes is still recorded.
					switch (val)
						{
						case IISConstants.MD_APP_ISOLATED_INPROC:
							result = "in-process";
							break;
						case IISConstants.MD_APP_ISOLATED_OOP:
							result = "out-of-process";
							break;
						case IISConstants.MD_APP_ISOLATED_POOLED:
							result = "pooled-process";
							break;
						default:
							result = _propertyValue;
							break;
						}
					}
				else if (_propertyName.Equals("ServerState"))
					{
					// This keyword has no trailing space, unlike the others, and "iis" is added as
					// a second search word.
					searchKeywords = searchKeywords + "ServerState iis";
					int val = int.Parse(_propertyValue);
					switch (val)
						{
						case IISConstants.MD_SERVER_STATE_STARTING:
							result = "Starting";
							break;
						case IISConstants.MD_SERVER_STATE_STARTED:
							result = "Started";
							break;
						case IISConstants.MD_SERVER_STATE_STOPPING:
							result = "Stopping";
							break;
						case IISConstants.MD_SERVER_STATE_STOPPED:
							result = "Stopped";
							break;
						case IISConstants.MD_SERVER_STATE_PAUSING:
							result = "Pausing";
							break;
						case IISConstants.MD_SERVER_STATE_PAUSED:
							result = "Paused";
							break;
						case IISConstants.MD_SERVER_STATE_CONTINUING:
							result = "Continuing";
							break;
						default:
							result = _propertyValue;
							break;
						}
					}
				else if (_propertyName.Equals("AppPoolState"))
					{
					searchKeywords = searchKeywords + "AppPoolState ";
					int val = int.Parse(_propertyValue);
					// Four pool states are mapped; any other code is kept as the raw number text.
					switch (val)
						{
						case IISConstants.MD_APPPOOL_STATE_STARTING:
							result = "Starting";
							break;
						case IISConstants.MD_APPPOOL_STATE_STARTED:
							result = "Started";
							break;
						case IISConstants.MD_APPPOOL_STATE_STOPPING:
							result = "Stopping";
							break;
						case IISConstants.MD_APPPOOL_STATE_STOPPED:
							result = "Stopped";
							break;
						default:
							result = _propertyValue;
							break;
						}
					}
				else
					{
					// Unrecognized properties pass through untouched; their empty keywords make
					// the caller fall back to the property name.
					result = _propertyValue;
					}
				}
			catch (FormatException e)
				{
				// The parse failure message is stored as the value in place of throwing, so a bad
				// flag value shows up in the output.
				result = e.ToString();
				}

			return result;
			}

		/// <summary>
		/// Normalizes a metabase value for comparison. Standard system paths are first swapped for
		/// environment-variable forms. The first aspnet_isapi.dll path found under %SystemRoot% is
		/// then remembered in itsLocationOfAspnet_isapi, and the first occurrence of that exact
		/// path in this and later values is replaced with kNameForAspnet_isapi.
		/// </summary>
		string GetPathWithoutCommonIisDllsAndCommonSystemPath(string result)
			{
			// I don't know why my file system replacer system doesn't handle these kind of paths
			result = FilePathInfo.ReplaceStandardPathsWithEnvVars(result);

			// The following deals with a very common occurrance of the use of two IIS applications which can differ
			// if they were setup to use the .Net IIS isapi (with a different path) and possibly a different Path
			// and little else IIS is very common and this one is based on a actual change from a deployed
			// application testimonial.
			if (itsLocationOfAspnet_isapi.Length <= 0)
				{
				int dllLocPos = result.IndexOf(@"\aspnet_isapi.dll");
				if (dllLocPos >= 0)
					{
					int isapiDir = result.IndexOf("%SystemRoot%");
					// %SystemRoot% must come before the DLL name, so the recorded text runs from
					// that variable to the end of the DLL file name.
					if (isapiDir >= 0 && isapiDir < dllLocPos)
						{
						// Example: in "x,%SystemRoot%\A\aspnet_isapi.dll,1" isapiDir is 2, and the
						// recorded location is "%SystemRoot%\A\aspnet_isapi.dll".
						itsLocationOfAspnet_isapi =
							result.Substring(isapiDir, dllLocPos + @"\aspnet_isapi.dll".Length - isapiDir);
						}
					}
				}
			if (itsLocationOfAspnet_isapi.Length > 0)
				{
				int dllLocPos = result.IndexOf(itsLocationOfAspnet_isapi);
				if (dllLocPos >= 0)
					{
					// Continuing the example, the value becomes "x,%aspnet_isapi.dll%,1". Only the
					// first occurrence in the string is replaced.
					result =
						result.Substring(0, dllLocPos)
						+ kNameForAspnet_isapi
						+ result.Substring(dllLocPos + itsLocationOfAspnet_isapi.Length,
						result.Length - (dllLocPos + itsLocationOfAspnet_isapi.Length));
					}
				}
			return result;
			}

		/// <summary>
		/// Maps an entry's schema class to the property list to write and the label for its node.
		/// Matching ignores case because both sides are lowercased. Classes listed in the skip
		/// group return two nulls silently. An unknown class returns two nulls after logging an
		/// error, so the walk still descends into its children either way.
		/// </summary>
		void MapPropertyListAndSubCategoryFromSchemaName(
			DirectoryEntry _entry,
			out string[] propertyList,
			out string subCategoryName,
			ILoggable traceLogger)
			{
			// Names follow:
			// IIsCertMapper, IIsCompressionScheme, IIsCompressionSchemes, IIsFilter, IIsFilters,
			// IIsFtpInfo, IIsFtpServer, IIsFtpVirtualDir, IIsSmtpDomain, IIsSmtpInfo,
			// IIsSmtpRoutingSource, IIsSmtpServer, IIsSmtpSessions, IIsWebDirectory,
			// IIsWebInfo, IIsWebServer, IIsWebVirtualDir

			string entrySchemaClassName = _entry.SchemaClassName.ToLower();

			if (entrySchemaClassName.Equals("IIsFilter".ToLower()))
				{
				propertyList = IISProperties.Filter;
				subCategoryName = "Filter";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsFilters".ToLower()))
				{
				propertyList = IISProperties.AllFilters;
				subCategoryName = "Filters";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsWebServer".ToLower()))
				{
				propertyList = IISProperties.WebServer;
				subCategoryName = "Web Server";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsWebVirtualDir".ToLower()))
				{
				propertyList = IISProperties.VirtualDir;
				subCategoryName = "Virtual Directory";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsWebDirectory".ToLower()))
				{
				propertyList = IISProperties.WebDirectory;
				subCategoryName = "Web Directory";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsCompressionScheme".ToLower()))
				{
				propertyList = IISProperties.CompressionScheme;
				subCategoryName = "Compression Scheme";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsCompressionSchemes".ToLower()))
				{
				propertyList = IISProperties.AllCompressionSchemes;
				subCategoryName = "Compression Schemes";
				return;
				}
			// following is not a container but a collection of properties for the WebServer itself
			else if (entrySchemaClassName.Equals("IIsWebInfo".ToLower()))
				{
				propertyList = IISProperties.WebInfo;
				subCategoryName = "Web Information";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsApplicationPool".ToLower()))
				{
				propertyList = IISProperties.ApplicationPool;
				subCategoryName = "Application Pool";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsApplicationPools".ToLower()))
				{
				// The collection node reuses the single pool's property list; only its label
				// differs.
				propertyList = IISProperties.ApplicationPool;
				subCategoryName = "Application Pools";
				return;
				}
			// smtp
			else if (entrySchemaClassName.Equals("IIsSmtpServer".ToLower()))
				{
				propertyList = IISProperties.SmtpServer;
				subCategoryName = "SMTP Server";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsSmtpInfo".ToLower()))
				{
				propertyList = IISProperties.SmtpInfo;
				subCategoryName = "SMTP Information";
				return;
				}
			// ftp
			else if (entrySchemaClassName.Equals("IIsFtpServer".ToLower()))
				{
				propertyList = IISProperties.FtpServer;
				subCategoryName = "FTP Server";
				return;
				}
			else if (entrySchemaClassName.Equals("IIsFtpInfo".ToLower()))
				{
				propertyList = IISProperties.FtpInfo;
				subCategoryName = "FTP Information";
				return;
				}
			// This one has attributes like directory path name.
			else if (entrySchemaClassName.Equals("IIsFtpVirtualDir".ToLower()))
				{
				propertyList = IISProperties.FtpVirtualDir;
				// FTP virtual directories share the "Virtual Directory" label with web virtual
				// directories; their parent node tells them apart.
				subCategoryName = "Virtual Directory";
				return;
				}

			// These classes are known but not written: their nodes disappear and their children
			// attach to the enclosing node. No error is logged for them.
			if (
				entrySchemaClassName.Equals("IIsCertMapper".ToLower())
				|| entrySchemaClassName.Equals("IIsSmtpRoutingSource".ToLower())
				|| entrySchemaClassName.Equals("IIsSmtpSessions".ToLower())
				|| entrySchemaClassName.Equals("IIsSmtpDomain".ToLower())
				|| entrySchemaClassName.Equals("IIsObject".ToLower())
				)
				{
				propertyList = null;
				subCategoryName = null;
				return;
				}


			// Unknown classes are logged by their original-case name before being treated like the
			// skipped ones.
			string details = string.Format("Error: Don't understand schema class: {0}", _entry.SchemaClassName);
			traceLogger.LogError(details);

			propertyList = null;
			subCategoryName = null;
			}
		#endregion

		#region Private data
		// used by init, InitProperties as well as process
		const string kPluginName = "IIS";
		const string kPluginDescrip = "res://Pelvevel.Diff.SharedResources.dll/Pelvevel.Diff.SharedResources.internalPluginDescriptions.IIS.htm";

		const string kSubCatServices = "IIS Services";

		/// <summary>
		/// Shared between the recursive walk and GetPathWithoutCommonIisDllsAndCommonSystemPath.
		/// The web walk resets it to empty, the first matching path fills it, and it is written
		/// under W3SVC when the walk ends.
		/// </summary>
		private string itsLocationOfAspnet_isapi = "";

		const string kAttributeState = "State";
		const string kAttributeAccount = "Account";

		const string kSubCatFtpService = "FTP Service";

		const string kSubCatSmtpService = "SMTP Service";

		static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion(5, 0);
		/// <summary>
		/// Serves both as the placeholder written into values in place of the full DLL path and as
		/// the data name for the recorded location.
		/// </summary>
		const string kNameForAspnet_isapi = "%aspnet_isapi.dll%";
		#endregion
		}
	}
