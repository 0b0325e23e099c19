using System;
using System.Text.RegularExpressions;

namespace Pelvevel.Diff.Util
{
	/// <summary>
	/// Puts the machine's standard folders back as environment variables, so that the same
	/// setting reads alike on machines with other folders.
	/// </summary>
	public sealed class FilePathInfo
	{
		/// <summary>
		/// Longer folders come first, so that Program Files\Common Files is not taken as Program
		/// Files.
		/// </summary>
		private static readonly string[] kStandardPathVars = { "CommonProgramFiles", "ProgramFiles", "SystemRoot", "windir", "SystemDrive" };

		private FilePathInfo() {}

		/// <summary>
		/// For example "C:\WINDOWS\system32\a.exe -k" gives "%SystemRoot%\system32\a.exe -k". A
		/// folder matches whatever its case, only where a separator or the end follows it.
		/// </summary>
		public static string ReplaceStandardPathsWithEnvVars(string path)
		{
			if (path == null)
			{
				return null;
			}
			foreach (string variable in kStandardPathVars)
			{
				string folder = Environment.GetEnvironmentVariable(variable);
				if (folder != null && folder.TrimEnd('\\', '/').Length > 0)
				{
					string pattern = Regex.Escape(folder.TrimEnd('\\', '/')) + @"(?=[\\/;,""\s]|$)";
					path = Regex.Replace(path, pattern, "%" + variable + "%", RegexOptions.IgnoreCase);
				}
			}
			return path;
		}
	}
}
