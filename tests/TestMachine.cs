using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Pelvevel.Diff.Collector;
using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.ProgressStatus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelvevel.Diff.Collector.Tests
{
	/// <summary>
	/// A machine made for one test: a folder standing in for the Windows folder (%SystemRoot%,
	/// %windir%), a snapshot folder, and the registry under MONO_REGISTRY_PATH, emptied before
	/// and after. It is the caller's logger and progress display too.
	/// </summary>
	public sealed class TestMachine : ILoggable, IProgressStatus, IDisposable
	{
		public const string kKeyIESettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
		public readonly string Windows;
		public readonly string SnapshotFolder;
		public readonly List<string> Logs = new List<string>();
		public readonly List<string> Errors = new List<string>();
		public readonly List<string> Statuses = new List<string>();
		public int Steps;

		public TestMachine()
		{
			if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
			{
				throw new InvalidOperationException("Run the tests with MONO_REGISTRY_PATH set to a scratch folder");
			}
			string root = Path.Combine(Path.GetTempPath(), "collector-test-" + Guid.NewGuid().ToString("N"));
			Windows = Directory.CreateDirectory(Path.Combine(root, "Windows")).FullName;
			SnapshotFolder = Directory.CreateDirectory(Path.Combine(root, "snapshots")).FullName;
			Directory.CreateDirectory(Path.Combine(Windows, "System32"));
			Environment.SetEnvironmentVariable("SystemRoot", Windows);
			Environment.SetEnvironmentVariable("windir", Windows);
			ClearRegistry();
		}

		public RegistryKey Hklm(string path)
		{
			return Registry.LocalMachine.CreateSubKey(path);
		}

		/// <summary>
		/// Turns one of the collector's SpecialSettings on.
		/// </summary>
		public void TurnOn(string settingName)
		{
			Hklm(Pelvevel.Diff.Util.SpecialSettings.kSettingsKey).SetValue(settingName, 1);
		}

		public string WriteFile(string relativePath, string text)
		{
			string path = Path.Combine(Windows, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// Writes FileSections.xml or RegistrySections.xml into the ..\data folder beside the
		/// collector, which the File and Registry categories read before the shipped copy.
		/// </summary>
		public void WriteSections(string fileName, string xml)
		{
			Directory.CreateDirectory(DataFolder);
			File.WriteAllText(Path.Combine(DataFolder, fileName), xml);
		}

		private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(Pelvevel.Diff.Util.FileUtil.GetExeDirectory()), "data");

		/// <summary>
		/// Takes a snapshot through SnapshotAPI as a caller does and loads it.
		/// </summary>
		public XmlDocument TakeSnapshot(params string[] disabledPlugins)
		{
			using (SnapshotAPI api = new SnapshotAPI(this, this, null, disabledPlugins))
			{
				return Load(api.TakeSnapshot(SnapshotFolder));
			}
		}

		public static XmlDocument Load(string snapshotFile)
		{
			XmlDocument snapshot = new XmlDocument();
			snapshot.Load(snapshotFile);
			return snapshot;
		}

		/// <summary>
		/// The category element of that name; the test fails if there is none.
		/// </summary>
		public static XmlElement Category(XmlDocument snapshot, string name)
		{
			XmlElement category = (XmlElement)snapshot.SelectSingleNode("/cooldata/c[@n='" + name + "']");
			Assert.NotNull(category);
			return category;
		}

		/// <summary>
		/// The text of the node at xpath; the test fails, showing node, if there is none.
		/// </summary>
		public static string Text(XmlNode node, string xpath)
		{
			XmlNode found = node.SelectSingleNode(xpath);
			Assert.True(found != null, xpath + " in " + node.OuterXml);
			return found.InnerText;
		}

		public void Log(string message) { Logs.Add(message); }
		public void LogError(string message) { Errors.Add(message); }
		public void UpdateStatus(string newStatus) { lock (Statuses) Statuses.Add(newStatus); }
		public void OneStep() { Steps++; }

		public void Dispose()
		{
			ClearRegistry();
			Directory.Delete(Path.GetDirectoryName(Windows), true);
			if (Directory.Exists(DataFolder))
			{
				Directory.Delete(DataFolder, true);
			}
		}

		private static void ClearRegistry()
		{
			Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
			Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
			Registry.ClassesRoot.DeleteSubKeyTree("CLSID", false);
			Registry.ClassesRoot.DeleteSubKeyTree(".sample", false);
			Registry.CurrentUser.DeleteSubKeyTree(kKeyIESettings, false);
		}
	}
}
