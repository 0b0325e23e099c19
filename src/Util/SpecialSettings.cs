using Microsoft.Win32;

namespace Pelvevel.Diff.Util
{
	/// <summary>
	/// The collector's switches, read from HKLM\SOFTWARE\Pelvevel\Diff\Collector: a DWORD other
	/// than 0 turns one on. Both are off unless set.
	/// </summary>
	public sealed class SpecialSettings
	{
		public const string kSettingsKey = @"SOFTWARE\Pelvevel\Diff\Collector";

		private SpecialSettings() {}

		/// <summary>
		/// Validate the internal plugins' data against the data schema (add-ins' data always is).
		/// </summary>
		public static bool IsValidatePluginDataOn()
		{
			return IsOn("ValidatePluginData");
		}

		/// <summary>
		/// Let the writer plugins write to a temporary file first.
		/// </summary>
		public static bool IsUseTempWriterOn()
		{
			return IsOn("UseTempWriter");
		}

		private static bool IsOn(string settingName)
		{
			using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(kSettingsKey))
			{
				object value = (settings == null) ? null : settings.GetValue(settingName);
				return (value is int) && (int)value != 0;
			}
		}
	}
}
