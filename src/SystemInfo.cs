/*
 * Collects machine-wide facts into the plugin's XML: OS version and setup values from HKLM, the
 * file system case-sensitivity flag, the .NET install root and its version folders, GAC
 * assemblies, registered Java runtimes and system environment variables. AddAllData creates one
 * category per area and fills it either from a RegistryAccess fragment or through a private
 * helper. Each helper catches its own failures and records them as error attributes or error
 * elements, so one unreadable area does not stop the others. RegistryAccess renders chosen values
 * of a key as named elements and gives each missing or unreadable value an error element.
 */
using System;
using System.Collections;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Xml;
using System.Text;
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
    public class SystemInfo : PluginWithSharedResource
    {
        private const   string kPluginCategoryName     = "System Info";
		private const   string kPluginDescrip = "res://Pelvevel.Diff.SharedResources.dll/Pelvevel.Diff.SharedResources.internalPluginDescriptions.SystemInfo.htm";
        private const   string kCatOsVersion           = "OS Version";
        private const   string kCatOsSetup             = "OS Setup";
        private const   string kCatDotNetFramework     = ".NET Framework";
        private const   string kCatGac                 = "Global Assembly Cache";
        private const   string kCatJavaRuntime         = "Java Runtime";
        private const	string kCatSystemEnv		   = "System Environment Variables";
        private const   string kFileSystemCaseSensitivity = "File System Case Sensitivity";
        private const	string kKeyNtCurVer = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const   string kKeyWinCurVer = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
		private const	string kKeyDotNetFramework = @"SOFTWARE\Microsoft\.NETFramework";
		private const   string kKeyJavaRuntime = @"SOFTWARE\JavaSoft\Java Runtime Environment";
		private const   string kKeySystemEnv = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion(4,1);

        public SystemInfo( SharedResAccessor rm, PluginAddInfoAccessor addInfoResource ) : base(rm, addInfoResource) { }
        public override string      CategoryName     { get { return kPluginCategoryName; } }
        public override PluginSchemaVersion PluginVersion    { get { return kPluginVersion; } }
        public override string      CategoryDescription { get { return itsAddInfoResource.GetHtml("SystemInfo"); } }

		/// <summary>
		/// Sections are appended under _nodeSysInfo in a fixed order. OS Version and OS Setup take
		/// RegistryAccess fragments, and the remaining sections come from helpers that create their
		/// own category nodes.
		/// </summary>
		protected override void  AddAllData( XmlElement _nodeSysInfo, IPluginProgressStatus interestedParty,
										ILoggable traceLogger)
		{
			// ----------------------- OS Version -------------------------
			XmlElement categoryNode = PluginHelper.AppendSubCategoryNode( kCatOsVersion,
																itsAddInfoResource.GetString("PL:OsVersionSearch"),
																null, _nodeSysInfo );

			string xmlText = null;
			string key;
			string[] values;
	
			// NTv4.0 values
			key = kKeyNtCurVer;
			// Each name becomes one named element in the fragment, in this order; a missing name
			// yields an error element in its place.
			values = new string[] {"SystemRoot", "ProductName", "CSDVersion", "CurrentVersion", "CurrentBuildNumber"};

			xmlText = RegistryAccess.GetHKLMRegEntryInXml(key, values);
	
			// Assigning InnerXml replaces any children of the new category with the parsed
			// fragment.
			categoryNode.InnerXml = xmlText;

			// ----------------------- OS Settings -------------------------
			categoryNode = PluginHelper.AppendSubCategoryNode( kCatOsSetup,
									itsAddInfoResource.GetString("PL:OsSetupSearch"),
									null, _nodeSysInfo );

			key    = kKeyWinCurVer;
			values = new string[] {"ProgramFilesDir"};

			xmlText = RegistryAccess.GetHKLMRegEntryInXml(key, values);
	
			// The case-sensitivity entry is appended to this same OS Setup node next; if that call
			// came before this assignment, InnerXml would wipe the entry out.
			categoryNode.InnerXml = xmlText;

			// ----------------------- c:\ Setup -------------------------
			// NTFS case sensitive setting
			AppendFileSystemCaseSensitivity(categoryNode, traceLogger);

			// ----------------------- *.NET section -------------------------
			// .NET Framework directory
			AppendDotNetInfo(_nodeSysInfo);
		
			// GAC info
			AppendGacInfo(_nodeSysInfo, traceLogger);

			// ----------------------- Java Runtime: registry -------------------
			AppendJavaInfo(_nodeSysInfo);

			// ----------------------- System Variables section -------------------
			AppendSystemEnvInfo(_nodeSysInfo);
		}

		/// <summary>
		/// Records the kernel ObCaseInsensitive value under OS Setup only when the key and value
		/// exist and the value is boxed as int (a DWORD); any other case adds nothing. Only
		/// SecurityException is caught here, so other registry errors reach the caller.
		/// </summary>
		private static void AppendFileSystemCaseSensitivity(XmlElement catElement, ILoggable traceLogger)
		{
			try 
			{
				using ( RegistryKey hklmPath = Registry.LocalMachine.OpenSubKey( @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel" ))
				{
					if ( hklmPath != null )
					{
						object  caseInsensitive = hklmPath.GetValue( "ObCaseInsensitive" );
						if ( caseInsensitive != null )
						{
							if (caseInsensitive is int)
							{
								PluginHelper.AppendStringData(kFileSystemCaseSensitivity, caseInsensitive.ToString(), 
									"ObCaseInsensitive", catElement);
							}
						}
					}
				}
			}
			catch ( System.Security.SecurityException se )
			{
				// cannot access Registry, catch error and print to log
				PluginHelper.AppendCategoryNodeWithError( kFileSystemCaseSensitivity, se.Message, catElement );
				traceLogger.LogError("Error: SystemInfo: can't access one registry key.\n" + se.ToString());
			}
		}

		private void AppendGacInfo( XmlElement pNodeSysInfo, ILoggable traceLogger )
		{
			XmlElement categoryNode = PluginHelper.AppendSubCategoryNode( kCatGac, itsAddInfoResource.GetString("PL:GacSearch"),
																 null, pNodeSysInfo );
			ArrayList arrFusionAssemblies = new ArrayList();
			// If the cache cannot be read, the category keeps just an error attribute and the
			// method returns before listing anything.
			try	// operates on third-party fusion file that may not exist
			{
				FusionWrapper.ReadCache(arrFusionAssemblies, 2);	// GAC cache
			}
			catch (Exception e)
			{
				traceLogger.LogError("Unable to load Fusion dll: " + e.ToString());
				PluginHelper.AppendErrorAttribute("Unable to load Fusion dll: " + e.Message, categoryNode);
				return;
			}

			// Each entry is wrapped by AssemInfo and written as an element named by its fusion
			// name with an empty value; an entry that fails is only logged, and the loop moves on.
			foreach ( Object obj in arrFusionAssemblies ) 
			{
				try
				{
					AssemInfo aInfo = new AssemInfo(obj);
					string     fusionName = aInfo.sFusionName;
			
					PluginHelper.AppendStringData( fusionName, String.Empty, categoryNode );
				}
				catch (Exception e)  
				{
					traceLogger.LogError("Unable to get information on GAC assembly: " + e.ToString());
				}
			}
		}

		private void AppendSystemEnvInfo(XmlElement pNodeSysInfo)
		{
			XmlElement categoryNode = PluginHelper.AppendSubCategoryNode( kCatSystemEnv, 
							itsAddInfoResource.GetString("PL:EnvSearch"), null, pNodeSysInfo );
			StringBuilder result = new StringBuilder();

			try
			{
				RegistryKey hklmSysEnv = Registry.LocalMachine.OpenSubKey(kKeySystemEnv);
				// A missing Environment key leaves the category with only an error attribute built
				// from the shared keyDoesNotExist format.
				if (hklmSysEnv == null)
				{
					string format = itsSharedResource.GetString("SH:keyDoesNotExist");
					string errorMessage = string.Format(format, kKeySystemEnv);

					categoryNode.SetAttribute("error", errorMessage);
					return;
				}

				string[] values = hklmSysEnv.GetValueNames();

				// valueName tracks the name currently being read so the catch below can label its
				// error element; it stays "?" if the failure comes before any name is taken.
				string valueName = "?";
				string nameData, valueData;
				// This try wraps the whole loop rather than each value, so the first failing value
				// ends the loop; the elements built so far are kept, followed by one error element
				// for that value.
				try
				{
					foreach ( string name in values ) 
					{
						valueName = name;
						// The as cast gives null for values that are not strings, such as DWORDs.
						string value = hklmSysEnv.GetValue(name) as string;
						value = FilePathInfo.ReplaceStandardPathsWithEnvVars(value);

						nameData = XmlUtil.MakeNamedStringElement(name, value);
						result.Append(nameData);
					}
				}
				catch (Exception e)		// catch exceptions for this section but not for entire section
				{
					valueData = XmlUtil.MakeNamedStringErrorElement(valueName, e.Message);
					result.Append(valueData);
				}
				hklmSysEnv.Close();

				// The fragment is written only after the loop, so the category stays empty if
				// anything throws into the outer catch.
				categoryNode.InnerXml = result.ToString();
			}
			catch ( Exception e)		// catch exceptions not handled above
			{
				categoryNode.SetAttribute("error", e.Message);
			}
		}

		private void AppendJavaInfo(XmlElement pNodeSysInfo)
		{
			RegistryKey hklmJavaSysRegKey = null;
			StringBuilder result = new StringBuilder();
			string defaultVer;		// "CurrentVersion"
			try 
			{
				hklmJavaSysRegKey = Registry.LocalMachine.OpenSubKey(kKeyJavaRuntime);
				// With no Java key there is no Java section at all and no error is recorded.
				if (hklmJavaSysRegKey == null)
					return;

				defaultVer = hklmJavaSysRegKey.GetValue("CurrentVersion") as string;
				if (defaultVer == null)
				{
					// A key without a string CurrentVersion counts as a failure: the catch closes
					// the key and emits a Java category that carries only an error attribute.
					throw new Exception("Java Default Version key missing");
				}
				
				result.Append(XmlUtil.MakeNamedStringElement("CurrentVersion", defaultVer));
			}
			catch (Exception e)
			{
				if (hklmJavaSysRegKey != null)
					hklmJavaSysRegKey.Close();
				XmlElement errorNode = PluginHelper.AppendSubCategoryNode(kCatJavaRuntime, 
					itsAddInfoResource.GetString("PL:JreSearch"), null, pNodeSysInfo);
				errorNode.SetAttribute("error", e.Message);
				return;
			}
			
			// defaultVer becomes the category's value, so the current version shows on the
			// category as well as in the CurrentVersion element already in result.
			XmlElement subCategoryNode = PluginHelper.AppendSubCategoryNode(kCatJavaRuntime, 
							itsAddInfoResource.GetString("PL:JreSearch"), defaultVer, pNodeSysInfo);

			try 
			{
				string[] values;
				// collect the JREs registered on the system
				values = hklmJavaSysRegKey.GetSubKeyNames();
				string javaHome;
				foreach (string value in values)
				{
					try 
					{	// found different Java, print result.  Add independent error handling here
						using (RegistryKey jreKey = hklmJavaSysRegKey.OpenSubKey(value))
						{
							// A missing or non-string JavaHome yields the placeholder message
							// instead of null, so the element is still written.
							javaHome = GetStringOrNullMsgFromRegistryObject(jreKey, "JavaHome");
						}
						result.Append( XmlUtil.MakeNamedStringElement(value,
							FilePathInfo.ReplaceStandardPathsWithEnvVars(javaHome) ) );
					}
					catch(Exception e)
					{
						// A failure for one JRE gives only that JRE an error element, and the
						// others are still listed.
						result.Append(XmlUtil.MakeNamedStringErrorElement(value, e.Message));
					}
				}
			}
			catch (Exception e)		// catch exceptions not handled above
			{
				result.Append(XmlUtil.MakeNamedStringErrorElement("JavaHome", e.Message));
			}
			// On the success path the key is closed here; the early-failure path already closed it
			// in the catch above.
			hklmJavaSysRegKey.Close();

			subCategoryNode.InnerXml = result.ToString();
		}

		private void AppendDotNetInfo(XmlElement pNodeSysInfo)
		{
			string version;

			// The category is created with the shared "installed" text as its value before the
			// registry is checked, which is why it has to be removed again when the framework key
			// is absent.
			string installed = itsSharedResource.GetString("SH:installed");
			XmlElement subCategoryNode = PluginHelper.AppendSubCategoryNode(kCatDotNetFramework, 
							itsAddInfoResource.GetString("PL:DotNetSearch"), installed, pNodeSysInfo);

			RegistryKey dotNetFramework = null;
			string errorMsg;
			try 
			{
				dotNetFramework = Registry.LocalMachine.OpenSubKey(kKeyDotNetFramework);
				if (dotNetFramework == null)
				{	// no longer fail as a key error;
					// remove the section so .NET framework isn't reported
					pNodeSysInfo.RemoveChild(subCategoryNode);
					return;
				}

				// find root install path, error if not found
				version = dotNetFramework.GetValue("InstallRoot") as string;
				// A missing or non-string InstallRoot leaves the category with a single
				// InstallRoot error element holding the missing-value message.
				if (version == null)
				{
					errorMsg = GetStringOrNullMsgFromRegistryObject(
						dotNetFramework, "InstallRoot");
					subCategoryNode.InnerXml = XmlUtil.MakeNamedStringErrorElement("InstallRoot", errorMsg);
					return;
				}
			}
			catch (Exception e)		// print out exception message and skip this section
			{
				subCategoryNode.SetAttribute("error", e.Message);
				return;
			}
			finally
			{
				// The finally closes the key on every exit, including the early returns above, so
				// it needs no close after this block.
				if (dotNetFramework != null)
					dotNetFramework.Close();
			}

			StringBuilder result = new StringBuilder();	
			// access file system to find installed versions
			result.Append( XmlUtil.MakeNamedStringElement("InstallRoot",
				FilePathInfo.ReplaceStandardPathsWithEnvVars(version)) );
			
			try
			{
				// Subfolders of the install root are scanned, and only names starting with "v"
				// count as framework versions.
				string[] directories = Directory.GetDirectories(version);
				
				DirectoryInfo dInfo;
				string directoryName, directoryVersion;
				foreach ( string dir in directories ) 
				{
					dInfo = new DirectoryInfo(dir);
					if (dInfo.Name.StartsWith("v"))
					{
						directoryName = dInfo.Name;
						// The element name drops the last dotted part: for "v2.0.50727",
						// LastIndexOf(".") is 4, which gives "v2.0", and the full folder name
						// becomes the value. A name without a dot makes Substring throw, and the
						// catch below then ends the scan with a VersionInfo error element.
						directoryVersion = directoryName.Substring( 0, directoryName.LastIndexOf(".") );
						result.Append(XmlUtil.MakeNamedStringElement( directoryVersion, directoryName ));
					}
				}
			}
			catch (Exception e)		// catch exceptions not handled above
			{
				result.Append(XmlUtil.MakeNamedStringErrorElement("VersionInfo", e.Message));
			}

			subCategoryNode.InnerXml = result.ToString();
		}

		/// <summary>
		/// Wraps the null-returning lookup so callers always get text to write: a missing or
		/// non-string value becomes a fixed bracketed message.
		/// </summary>
		private static string GetStringOrNullMsgFromRegistryObject(RegistryKey key, string name)
		{
			string value;
			value = GetStringOrNullFromRegistryObject(key, name);
			if (value != null)
				return value;
			else
				return "[value is missing in registry]";
		}

		/// <summary>
		/// Returns the value only when it is stored as a string; DWORD, binary or absent values
		/// give null. A null key or name throws ArgumentNullException.
		/// </summary>
		private static string GetStringOrNullFromRegistryObject(RegistryKey key, string name)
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
			if (o is string) 
			{
				return o.ToString();
			}
			else
			{
				return null;
			}
		}
	}

	/// <summary>
	/// Static helpers that render selected values of a key in HKLM, HKCC or HKCU as a string of
	/// named XML elements, one for each requested value name.
	/// </summary>
	public sealed class RegistryAccess
	{
		/// <summary>
		/// A single accessor shared by all calls, used only to read the keyDoesNotExist format.
		/// </summary>
		static SharedResAccessor itsResourceManager = new SharedResAccessor();
		private RegistryAccess() {}
	
		// _values is collection of registry names, e.g. values are {classid, name}
		public static string GetHKLMRegEntryInXml(string _subkey, string[] _values)
		{
			// An empty display name means the element names are the bare value names.
			return GetRegEntryInXml(Registry.LocalMachine, "", _subkey, _values);
		}

		/// <summary>
		/// A non-empty display name is prefixed to each element name: "HKLM\X" with value "Y" gives
		/// "HKLM\X\Y".
		/// </summary>
		public static string GetHKLMRegEntryInXml(string _subkey, string _keyDisplayName, string[] _values)
		{
			return GetRegEntryInXml(Registry.LocalMachine, _keyDisplayName, _subkey, _values);
		}

		public static string GetHKCCRegEntryInXml(string _subkey, string[] _values)
		{
			return GetRegEntryInXml(Registry.CurrentConfig, "", _subkey, _values);
		}

		public static string GetHKCCRegEntryInXml(string _subkey, string _keyDisplayName, string[] _values)
		{
			return GetRegEntryInXml(Registry.CurrentConfig, _keyDisplayName, _subkey, _values);
		}

		public static string GetHKCURegEntryInXml(string _subkey, string[] _values)
		{	// looks for user key
			return GetRegEntryInXml(Registry.CurrentUser, "", _subkey, _values);
		}

		public static string GetHKCURegEntryInXml(string _subkey, string _keyDisplayName, string[] _values)
		{	// looks for user key
			return GetRegEntryInXml(Registry.CurrentUser, _keyDisplayName, _subkey, _values);
		}

		private static string GetRegEntryInXml(Microsoft.Win32.RegistryKey _hkey, string _keyDisplayName, string _subkey, string[] _values)
		{
			string error = null;
			RegistryKey key = null;
			try 
			{
				key = _hkey.OpenSubKey(_subkey);
				if ( key == null )
				{
					string keyDoesNotExistResourceText = itsResourceManager.GetString("SH:keyDoesNotExist");  
					error = string.Format(keyDoesNotExistResourceText, _subkey);
				}
			}
			catch (Exception e)		// catch exceptions not handled above
			{
				error = e.ToString();
			}
			
			// if parent key missing, return error
			if ( error != null )
			{
				// When the key cannot be opened, the whole result is one error element named after
				// the last path segment. For "SOFTWARE\Microsoft\Windows NT\CurrentVersion" that
				// segment is "CurrentVersion"; with no backslash, LastIndexOf returns -1 and the
				// whole string is used.
				string lastKeyName = _subkey.Substring( _subkey.LastIndexOf( @"\" ) + 1 );
				string finalKeyWithTrailPath;
				if (_keyDisplayName.Length > 0)
					finalKeyWithTrailPath = _keyDisplayName + @"\" + lastKeyName;
				else 
					finalKeyWithTrailPath = lastKeyName;
				return XmlUtil.MakeNamedStringErrorElement(finalKeyWithTrailPath, error);
			}

			StringBuilder result = new StringBuilder(1024);
			string tempName;
			foreach ( string v in _values )
			{
				if (_keyDisplayName.Length > 0)
					tempName = _keyDisplayName + @"\" + v;
				else 
					tempName = v;

				// catch error here on a per field basis
				string tempVal = null;
				try 
				{
					// The cast throws InvalidCastException for a non-string value, and the catch
					// records that as the field's error. A missing value returns null and is
					// reported with the keyDoesNotExist text.
					tempVal = (string)key.GetValue(v);
					if ( tempVal == null )
					{
						string fieldNotFoundResourceText = itsResourceManager.GetString("SH:keyDoesNotExist");
						error = string.Format(fieldNotFoundResourceText, tempName);
					}
				}
				catch (Exception e)
				{
					error = e.Message;
				}

				if ( error == null ) 
				{
					result.Append(XmlUtil.MakeNamedStringElement( tempName, tempVal ));
				}
				else
				{	// record field key error but keep going
					result.Append(XmlUtil.MakeNamedStringErrorElement( tempName, error ));

					// error is shared with the key-open step and reused for each field, so it must
					// be cleared here or every later field would also be marked as an error.
					error = null;	// reset error value per error field
				}
			}
			// The key is closed only on this path; the early return above happens when the key is
			// null or could not be opened.
			key.Close();
			// the sub key will have the display name, so don't add it here manually
			return result.ToString();
		}
	}
}
