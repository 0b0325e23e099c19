// Stand-in for the Service Control Manager's System.ServiceProcess.ServiceController, which
// Mono leaves unimplemented. It reads the services from the registry, as Windows keeps them under
// HKLM\SYSTEM\CurrentControlSet\Services\<name> (Type, DisplayName, Start, DependOnService); a
// service whose Start is 0, 1 or 2 (boot, system, automatic) counts as running, the others as
// stopped. Mono's registry keeps key names in lower case only, so a service's name as Windows
// spells it (W3SVC, MSFtpsvc) is taken from the key's string value ServiceName where there is one.
// The collector builds against it in place of the framework's System.ServiceProcess.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7
	}

	[Flags]
	public enum ServiceType
	{
		KernelDriver = 0x1,
		FileSystemDriver = 0x2,
		Adapter = 0x4,
		RecognizerDriver = 0x8,
		Win32OwnProcess = 0x10,
		Win32ShareProcess = 0x20,
		InteractiveProcess = 0x100
	}

	public class ServiceController
	{
		private const string kKeyServices = @"SYSTEM\CurrentControlSet\Services";
		private const int kDriverTypes = 0xF;
		private const int kWin32Types = 0x30;

		private readonly string itsName;

		private ServiceController(string name)
		{
			itsName = name;
		}

		/// <summary>
		/// The services whose Type is a Win32 process.
		/// </summary>
		public static ServiceController[] GetServices()
		{
			return GetOfType(kWin32Types);
		}

		/// <summary>
		/// The drivers: the services whose Type is a kernel, file system, adapter or recognizer
		/// driver.
		/// </summary>
		public static ServiceController[] GetDevices()
		{
			return GetOfType(kDriverTypes);
		}

		private static ServiceController[] GetOfType(int typeMask)
		{
			List<ServiceController> services = new List<ServiceController>();
			using (RegistryKey servicesKey = Registry.LocalMachine.OpenSubKey(kKeyServices))
			{
				foreach (string name in (servicesKey == null) ? new string[0] : servicesKey.GetSubKeyNames())
				{
					ServiceController service = new ServiceController(name);
					if (((int)service.ServiceType & typeMask) != 0)
					{
						services.Add(service);
					}
				}
			}
			return services.ToArray();
		}

		private object GetValue(string valueName)
		{
			using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(kKeyServices + @"\" + itsName))
			{
				if (serviceKey == null)
				{
					throw new InvalidOperationException("Service " + itsName + " was not found on this computer.");
				}
				return serviceKey.GetValue(valueName);
			}
		}

		/// <summary>
		/// Throws InvalidOperationException, as the Service Control Manager does, for a service
		/// that isn't there.
		/// </summary>
		public string ServiceName
		{
			get { return (GetValue("ServiceName") as string) ?? itsName; }
		}

		public string DisplayName
		{
			get { return (GetValue("DisplayName") as string) ?? ServiceName; }
		}

		public ServiceType ServiceType
		{
			get { return (ServiceType)((GetValue("Type") as int?) ?? 0); }
		}

		public ServiceControllerStatus Status
		{
			get
			{
				int start = (GetValue("Start") as int?) ?? 4;
				return (start <= 2) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
			}
		}

		public ServiceController[] ServicesDependedOn
		{
			get
			{
				string[] names = (GetValue("DependOnService") as string[]) ?? new string[0];
				return Array.ConvertAll(names, name => new ServiceController(name));
			}
		}

		public void Close()
		{
		}
	}
}
