using System;

namespace Pelvevel.Diff.Util
{
	public sealed class VistaSecurityManager
	{
		private VistaSecurityManager() {}

		/// <summary>
		/// True on Windows Vista and later (NT 6 and up), where reading the metabase needs an
		/// elevated process.
		/// </summary>
		public static bool OperatingSystemIsVista()
		{
			OperatingSystem os = Environment.OSVersion;
			return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
		}
	}
}
