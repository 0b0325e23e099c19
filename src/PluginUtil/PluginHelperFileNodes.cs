using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.Util;

namespace Pelvevel.Diff.PluginUtil
{
	/// <summary>
	/// Writes a file element "f": its name "n", and as asked its facts (size, date, attr) and
	/// its program attributes from the version resource (ver, prodver, company, product). A
	/// missing file gets an "error" attribute instead.
	/// </summary>
	public sealed class PluginHelperFileNodes
	{
		private PluginHelperFileNodes() {}

		/// <summary>
		/// Named by the file's name alone, as in a folder listing.
		/// </summary>
		public static void AppendFileNode(string filePath, XmlElement parent, bool programAttributes, bool attributes, ILoggable traceLogger)
		{
			AppendFileElement(GetFileAttributes(Path.GetFileName(filePath), filePath, programAttributes, attributes, traceLogger), parent);
		}

		public static void AppendFileNode(string filePath, XmlTextWriter writer, bool programAttributes, bool attributes, ILoggable traceLogger)
		{
			writer.WriteStartElement("f");
			StringDictionary fileAttributes = GetFileAttributes(Path.GetFileName(filePath), filePath, programAttributes, attributes, traceLogger);
			foreach (string name in kAttributeOrder)
			{
				if (fileAttributes[name] != null)
				{
					writer.WriteAttributeString(name, fileAttributes[name]);
				}
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// A program named by its whole path, standard folders as variables, with its versions.
		/// Nothing is written for a null path.
		/// </summary>
		public static void AppendProgramFileNodeMinData(string exePath, XmlElement parent, ILoggable traceLogger)
		{
			if (exePath != null)
			{
				AppendEnvVarProgramFileNodeWithVersion(exePath, parent, traceLogger);
			}
		}

		public static void AppendEnvVarProgramFileNodeWithVersion(string exePath, XmlElement parent, ILoggable traceLogger)
		{
			string name = FilePathInfo.ReplaceStandardPathsWithEnvVars(exePath);
			AppendFileElement(GetFileAttributes(name, Environment.ExpandEnvironmentVariables(exePath), true, false, traceLogger), parent);
		}

		private static readonly string[] kAttributeOrder = { "n", "error", "size", "date", "attr", "ver", "prodver", "company", "product" };

		private static void AppendFileElement(StringDictionary fileAttributes, XmlElement parent)
		{
			XmlElement node = parent.OwnerDocument.CreateElement("f");
			foreach (string name in kAttributeOrder)
			{
				if (fileAttributes[name] != null)
				{
					node.SetAttribute(name, fileAttributes[name]);
				}
			}
			parent.AppendChild(node);
		}

		private static StringDictionary GetFileAttributes(string name, string filePath, bool programAttributes, bool attributes, ILoggable traceLogger)
		{
			StringDictionary fileAttributes = new StringDictionary();
			fileAttributes["n"] = name;
			try
			{
				FileInfo file = new FileInfo(filePath);
				if (!file.Exists)
				{
					fileAttributes["error"] = "File does not exist: " + filePath;
					return fileAttributes;
				}
				if (attributes)
				{
					fileAttributes["size"] = file.Length.ToString();
					fileAttributes["date"] = file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
					fileAttributes["attr"] = file.Attributes.ToString();
				}
				if (programAttributes)
				{
					FileVersionInfo version = FileVersionInfo.GetVersionInfo(filePath);
					fileAttributes["ver"] = EmptyAsNull(version.FileVersion);
					fileAttributes["prodver"] = EmptyAsNull(version.ProductVersion);
					fileAttributes["company"] = EmptyAsNull(version.CompanyName);
					fileAttributes["product"] = EmptyAsNull(version.ProductName);
				}
			}
			catch (Exception e)
			{
				traceLogger.LogError("Error: can't read file information of " + filePath + "\n" + e.ToString());
				fileAttributes["error"] = e.Message;
			}
			return fileAttributes;
		}

		private static string EmptyAsNull(string text)
		{
			return (text == null || text.Length == 0) ? null : text;
		}
	}
}
