using System;
using System.IO;

namespace Pelvevel.Diff.Util
{
	public sealed class FileUtil
	{
		private FileUtil() {}

		/// <summary>
		/// The folder of the collector's assembly, which the program ships beside its own exe. It
		/// has no trailing separator.
		/// </summary>
		public static string GetExeDirectory()
		{
			return Path.GetDirectoryName(typeof(FileUtil).Assembly.Location);
		}

		/// <summary>
		/// Expands environment variables and makes the path full, without a trailing separator
		/// unless it is a root.
		/// </summary>
		public static string GetDirectoryCanonicalName(string path)
		{
			string fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
			string trimmed = fullPath.TrimEnd('\\', '/');
			return (trimmed.Length == 0 || trimmed.EndsWith(":")) ? fullPath : trimmed;
		}

		/// <summary>
		/// The program from a command line such as "C:\Program Files\A\a.exe" /x or
		/// C:\Program Files\A\a.exe /x: the quoted part, else the text up to the first ".exe"
		/// that ends a word, else up to the first space. Null when nothing is left, or when
		/// fileMustExist is set and there is no such file.
		/// </summary>
		public static string ExtractFullExePathFromPathAndParams(string pathAndParams, bool fileMustExist)
		{
			string path = pathAndParams.Trim();
			if (path.StartsWith("\""))
			{
				int closingQuote = path.IndexOf('"', 1);
				path = (closingQuote > 0) ? path.Substring(1, closingQuote - 1) : path.Substring(1);
			}
			else
			{
				int exeEnd = path.ToLower().IndexOf(".exe ");
				int space = path.IndexOf(' ');
				if (exeEnd >= 0)
				{
					path = path.Substring(0, exeEnd + 4);
				}
				else if (space >= 0)
				{
					path = path.Substring(0, space);
				}
			}

			if (path.Length == 0 || (fileMustExist && !File.Exists(path)))
			{
				return null;
			}
			return path;
		}
	}
}
