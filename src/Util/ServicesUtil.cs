using System;
using Microsoft.Win32;
using Pelvevel.Diff.LoggableInterface;

namespace Pelvevel.Diff.Util
{
	/// <summary>
	/// Reads a service's settings from HKLM\SYSTEM\CurrentControlSet\Services\name.
	/// </summary>
	public sealed class ServicesUtil
	{
		private const string kKeyServices = @"SYSTEM\CurrentControlSet\Services\";

		/// <summary>
		/// The registry's Start value: 0 boot, 1 system, 2 automatic, 3 manual, 4 disabled.
		/// </summary>
		public enum StartType
		{
			Boot = 0,
			System = 1,
			Automatic = 2,
			Manual = 3,
			Disabled = 4,
			Unknown
		}

		private ServicesUtil() {}

		/// <summary>
		/// Unknown when the service's key or its Start value is missing, and when Start is not a
		/// DWORD from 0 to 4, which is logged.
		/// </summary>
		public static StartType GetStartupType(string serviceName, ILoggable traceLogger)
		{
			using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(kKeyServices + serviceName))
			{
				object start = (serviceKey == null) ? null : serviceKey.GetValue("Start");
				if (start is int && (int)start >= 0 && (int)start < (int)StartType.Unknown)
				{
					return (StartType)(int)start;
				}
				if (start != null)
				{
					traceLogger.LogError("ServicesUtil: service " + serviceName + " has a Start value that is no startup type: " + start);
				}
			}
			return StartType.Unknown;
		}

		/// <summary>
		/// The account (ObjectName) and the program (from ImagePath, variables expanded, a driver's
		/// \SystemRoot\ or relative path put under %SystemRoot%); null where the value is missing.
		/// </summary>
		public static void GetServiceAccount(string serviceName, out string userName, out string executable, ILoggable traceLogger)
		{
			userName = null;
			executable = null;
			using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(kKeyServices + serviceName))
			{
				if (serviceKey == null)
				{
					traceLogger.LogError("ServicesUtil: no registry key for service " + serviceName);
					return;
				}
				userName = serviceKey.GetValue("ObjectName") as string;
				string imagePath = serviceKey.GetValue("ImagePath") as string;
				if (imagePath != null)
				{
					if (imagePath.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
					{
						imagePath = @"%SystemRoot%" + imagePath.Substring(@"\SystemRoot".Length);
					}
					else if (imagePath.ToLower().StartsWith(@"system32\"))
					{
						imagePath = @"%SystemRoot%\" + imagePath;
					}
					executable = FileUtil.ExtractFullExePathFromPathAndParams(Environment.ExpandEnvironmentVariables(imagePath), false);
				}
			}
		}

		/// <summary>
		/// One service's status (as the Service Control Manager gives it), name, account, program
		/// and startup type.
		/// </summary>
		public class ServiceInfo
		{
			public readonly string Name;
			public readonly string DisplayName;
			public readonly string Status;
			public readonly string Account;
			public readonly string ExecutableNameWithPath;
			public readonly StartType StartupType;

			public ServiceInfo(string status, string displayName, string name, ILoggable traceLogger)
			{
				Status = status;
				DisplayName = displayName;
				Name = name;
				GetServiceAccount(name, out Account, out ExecutableNameWithPath, traceLogger);
				StartupType = GetStartupType(name, traceLogger);
			}
		}
	}
}
