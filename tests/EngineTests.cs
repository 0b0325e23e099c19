/*
 * Exercises the collector engine end to end on a TestMachine: full snapshots with some plugins
 * disabled, runs where every plugin is swapped for the test plugins, and SnapshotAPI with add-ins
 * compiled at run time. The RunTestPlugins helpers set ErrorPlugin's static TestMode, switch a
 * MachineExtractor into test-plugin mode, load it and write test.xml to the machine's snapshot
 * folder. The tests then read that file back as XML. Several tests run the helper twice on one
 * machine, turning on registry switches in between, so the second run sees the new settings.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.CSharp;
using Pelvevel.Diff.Collector.TestPlugin;
using Pelvevel.Diff.Util;
using Xunit;

namespace Pelvevel.Diff.Collector.Tests
{
	public class EngineTests
	{
		[Fact]
		public void DisabledPluginsAreLeftOutWhateverTheirCase()
		{
			using (TestMachine machine = new TestMachine())
			{
				// The disabled names are passed in a different case from the category names
				// ("iis", "SQL SERVER"), so leaving them out must not depend on case.
				XmlElement root = machine.TakeSnapshot("iis", "SQL SERVER", null).DocumentElement;

				// The plugins attribute lists the categories that ran, comma-separated and in run
				// order; the test expects exactly 9, matching the count of c elements below.
				Assert.Equal("System Info,System Files,Installed Products,Services,Startup Items,IE/Outlook Components,Drivers,Registry,File",
					root.GetAttribute("plugins"));
				Assert.Equal(9, root.SelectNodes("c").Count);
				Assert.Null(root.SelectSingleNode("c[@n='IIS' or @n='SQL Server']"));
			}
		}

		[Fact]
		public void ProgressTakesOneStepPerCategoryAndPrefixesThePluginsMessages()
		{
			using (TestMachine machine = new TestMachine())
			{
				MachineExtractor extractor = RunTestPlugins(machine, false, ErrorPlugin.TestModes.ReturnDataAndCallbackProgress);

				// 11 steps: one for ErrorPlugin and one for each of the ten NullPlugins that
				// test-plugin mode loads.
				Assert.Equal(11, extractor.GetNumberSteps());
				Assert.Equal(11, machine.Steps);
				// Each status is the category name prefixed with "Collecting X: ". The first
				// status is the bare prefix sent as the category starts; the next five carry the
				// plugin's own subCat messages.
				Assert.Equal("Collecting ErrorPlugin: ", machine.Statuses[0]);
				Assert.Equal(Enumerable.Range(0, 5).Select(i => "Collecting ErrorPlugin: processing: subCat" + i), machine.Statuses.Skip(1).Take(5));
				Assert.Equal("Collecting NullPlugin: ", machine.Statuses[6]);
				// 16 statuses: 11 category starts plus ErrorPlugin's 5 progress callbacks.
				Assert.Equal(16, machine.Statuses.Count);
			}
		}

		[Fact]
		public void AddInsComeAfterTheInternalPluginsByNameAndTheirDataIsValidated()
		{
			// A folder with a fresh GUID name keeps parallel or repeated runs apart. Only its name
			// is handed to SnapshotAPI, so the folder has to sit in the exe directory.
			string pluginsFolder = Path.Combine(FileUtil.GetExeDirectory(), "addins-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(pluginsFolder);
			try
			{
				CompileAddIns(Path.Combine(pluginsFolder, "SampleAddIns.dll"));
				// A .dll that is plain text must be skipped with a logged error and must not stop
				// the other add-ins from loading.
				File.WriteAllText(Path.Combine(pluginsFolder, "NotAnAssembly.dll"), "text");
				using (TestMachine machine = new TestMachine())
				using (SnapshotAPI api = new SnapshotAPI(machine, machine, Path.GetFileName(pluginsFolder), new[] { "System Files", "Drivers", "File" }))
				{
					XmlElement root = TestMachine.Load(api.TakeSnapshot(machine.SnapshotFolder)).DocumentElement;

					// Add-ins come after Registry, the last internal category. "alpha AddIn"
					// sorting ahead of "Zeta AddIn" shows the names are compared without case; an
					// ordinal order would put 'Z' before 'a'.
					Assert.EndsWith(",Registry,alpha AddIn,Zeta AddIn", root.GetAttribute("plugins"));
					XmlElement alpha = (XmlElement)root.SelectSingleNode("c[@n='alpha AddIn']");
					// Add-in data is checked against the schema even though ValidatePluginData is
					// never turned on here. The failing category keeps its c element with an error
					// and loses all its children.
					Assert.StartsWith("The category's data does not match the data schema: ", alpha.GetAttribute("error"));
					Assert.Equal(0, alpha.ChildNodes.Count);
					XmlElement zeta = (XmlElement)root.SelectSingleNode("c[@n='Zeta AddIn']");
					Assert.Equal("1.2", zeta.GetAttribute("schema"));
					Assert.Equal("42", zeta.SelectSingleNode("c[@n='Settings']/s[@n='Answer']").InnerText);
					Assert.Contains("Collecting Zeta AddIn: zeta", machine.Statuses);
					Assert.Contains(machine.Errors, e => e.Contains("NotAnAssembly.dll is not managed assembly"));
				}
			}
			finally
			{
				Directory.Delete(pluginsFolder, true);
			}
		}

		private static void CompileAddIns(string outputFile)
		{
			// The add-in source needs the plugin interface and helper types, so it references the
			// assembly that holds SnapshotAPI alongside System and System.Xml.
			CompilerParameters parameters = new CompilerParameters(new[] { "System.dll", "System.Xml.dll", typeof(SnapshotAPI).Assembly.Location }, outputFile);
			string source = Path.Combine(FileUtil.GetExeDirectory(), "AddIn", "SampleAddIns.cs");
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromFile(parameters, source);
			// On failure, the compiler's output becomes the assertion message, so a broken
			// SampleAddIns.cs shows its errors in the test result.
			Assert.False(results.Errors.HasErrors, string.Join("\n", results.Output.Cast<string>()));
		}

		/// <summary>
		/// Takes a snapshot with the test plugins: ErrorPlugin in the given mode, then NullPlugins.
		/// </summary>
		private static MachineExtractor RunTestPlugins(TestMachine machine, bool withXmlWriter, ErrorPlugin.TestModes mode)
		{
			// TestMode is static and is read when the plugins run, so it has to be set before
			// Load.
			ErrorPlugin.TestMode = mode;
			MachineExtractor extractor = new MachineExtractor(null, machine, machine);
			// Test-plugin mode has to be chosen before Load, since Load is where the plugins are
			// created.
			extractor.SetPluginModeForTestPlugins(withXmlWriter);
			extractor.Load(null);
			extractor.GetDataToFile(Path.Combine(machine.SnapshotFolder, "test.xml"));
			return extractor;
		}

		private static XmlElement RunTestPlugins(TestMachine machine, bool withXmlWriter, ErrorPlugin.TestModes mode, out XmlElement errorPlugin)
		{
			MachineExtractor extractor = RunTestPlugins(machine, withXmlWriter, mode);
			// Unload runs before the file is read, so ThrowExceptionAtUnload can affect what a
			// test sees.
			extractor.Unload();
			XmlElement root = TestMachine.Load(Path.Combine(machine.SnapshotFolder, "test.xml")).DocumentElement;
			// ErrorPlugin always runs first in test-plugin mode, so the first child of the root is
			// its category.
			errorPlugin = (XmlElement)root.FirstChild;
			return root;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void TestPluginModeReplacesEveryPlugin(bool withXmlWriter)
		{
			using (TestMachine machine = new TestMachine())
			{
				XmlElement errorPlugin;
				XmlElement root = RunTestPlugins(machine, withXmlWriter, ErrorPlugin.TestModes.ReturnDataThatNeedsToBeEncoded, out errorPlugin);

				string nullPlugin = withXmlWriter ? "NullPluginWithWriter" : "NullPlugin";
				// One ErrorPlugin plus ten copies of the chosen null plugin: the same 11
				// categories that the progress test counts.
				Assert.Equal("ErrorPlugin," + string.Join(",", Enumerable.Repeat(nullPlugin, 10)), root.GetAttribute("plugins"));
				Assert.Equal(ErrorPlugin.kTestTextToEscape, errorPlugin.SelectSingleNode("c[@n='subCat']/s[@n='EscapedData']").InnerText);
				// Each null plugin yields an element with only its name and schema version, and no
				// children.
				Assert.All(root.SelectNodes("c").Cast<XmlElement>().Skip(1), c => Assert.Equal("<c n=\"" + nullPlugin + "\" schema=\"1.0\" />", c.OuterXml));
			}
		}

		[Theory]
		[InlineData(false, ErrorPlugin.TestModes.ThrowExceptionAtGetCategoryName, "NoName", "The plugin could not be initialized: System.IndexOutOfRangeException: ErrorPlugin: fake out of range at CategoryName property")]
		[InlineData(false, ErrorPlugin.TestModes.ThrowExceptionAtLoad, "ErrorPlugin", "The plugin could not be initialized: System.IndexOutOfRangeException: ErrorPlugin: fake out of range at init")]
		[InlineData(false, ErrorPlugin.TestModes.ThrowExceptionAtUnload, "ErrorPlugin", "No data was collected for this category: ErrorPlugin: shouldn't come here")]
		[InlineData(false, ErrorPlugin.TestModes.ThrowExceptionWhenGettingData, "ErrorPlugin", "No data was collected for this category: ErrorPlugin: fake out of range when getting data")]
		public void AFailingTestPluginBecomesAnErrorElement(bool withXmlWriter, ErrorPlugin.TestModes mode, string name, string error)
		{
			using (TestMachine machine = new TestMachine())
			{
				XmlElement errorPlugin;
				RunTestPlugins(machine, withXmlWriter, mode, out errorPlugin);

				Assert.Equal(name, errorPlugin.GetAttribute("n"));
				Assert.StartsWith(error, errorPlugin.GetAttribute("error"));
				// The exception text has to be flattened into one line before it becomes the error
				// attribute.
				Assert.DoesNotContain("\n", errorPlugin.GetAttribute("error"));
				Assert.NotEmpty(machine.Errors);
			}
		}

		[Fact]
		public void ATestPluginWithNoDataGivesAnEmptyCategory()
		{
			using (TestMachine machine = new TestMachine())
			{
				XmlElement errorPlugin;
				RunTestPlugins(machine, true, ErrorPlugin.TestModes.ReturnNoDataAndNoError, out errorPlugin);

				Assert.Equal("<c n=\"ErrorPlugin\" schema=\"1.0\" />", errorPlugin.OuterXml);
			}
		}

		[Theory]
		[InlineData(false, ErrorPlugin.TestModes.ReturnDataFailsSchema_TopLevelTagNotCategory)]
		[InlineData(false, ErrorPlugin.TestModes.ReturnDataFailsSchema_StringElementWithNoName)]
		[InlineData(true, ErrorPlugin.TestModes.ReturnDataFailsSchema_TopLevelTagNotCategory)]
		public void DataThatFailsTheSchemaIsKeptUnlessValidationIsOn(bool withXmlWriter, ErrorPlugin.TestModes mode)
		{
			using (TestMachine machine = new TestMachine())
			{
				XmlElement errorPlugin;
				RunTestPlugins(machine, withXmlWriter, mode, out errorPlugin);
				// With validation off, data that breaks the schema is written as the plugin
				// produced it, with no error.
				Assert.Equal("", errorPlugin.GetAttribute("error"));
				Assert.Equal(1, errorPlugin.ChildNodes.Count);

				machine.TurnOn("ValidatePluginData");
				if (withXmlWriter)
				{
					// In writer mode, rejecting the data also needs UseTempWriter; the test turns
					// on both switches for that case.
					machine.TurnOn("UseTempWriter");
				}
				// Same machine, so this second run sees both registry switches the test just
				// turned on.
				RunTestPlugins(machine, withXmlWriter, mode, out errorPlugin);
				Assert.StartsWith("The category's data does not match the data schema: ", errorPlugin.GetAttribute("error"));
				Assert.Equal(0, errorPlugin.ChildNodes.Count);
			}
		}

		[Fact]
		public void ValidationKeepsTheStartupItemsIniSections()
		{
			using (TestMachine machine = new TestMachine())
			{
				// The windows section has two entries and Desktop has one. The test expects the
				// windows section to carry missing="2 items" while Wallpaper comes through as
				// text, all with validation on and no error.
				machine.WriteFile("Win.Ini", "[windows]\nload=app.exe\nrun=\n[Desktop]\nWallpaper=none\n");
				machine.TurnOn("ValidatePluginData");

				XmlElement startup = TestMachine.Category(machine.TakeSnapshot(), "Startup Items");
				Assert.Equal("", startup.GetAttribute("error"));
				XmlElement ini = (XmlElement)startup.SelectSingleNode("c[@n='Win.Ini']");
				Assert.Equal("2 items", ((XmlElement)ini.SelectSingleNode("c[@n='windows']")).GetAttribute("missing"));
				Assert.Equal("none", TestMachine.Text(ini, "c[@n='Desktop']/s[@n='Wallpaper']"));
			}
		}

		[Fact]
		public void TheTempWriterKeepsAFailingWriterPluginsPartOut()
		{
			using (TestMachine machine = new TestMachine())
			{
				XmlElement errorPlugin;
				XmlElement root = RunTestPlugins(machine, true, ErrorPlugin.TestModes.ThrowExceptionWhenGettingData, out errorPlugin);
				// Without the temp writer, an exception in a writer plugin ends the file after its
				// category: only 1 of the 11 categories is there, and it has no error attribute.
				Assert.Equal(1, root.SelectNodes("c").Count);
				Assert.Equal("", errorPlugin.GetAttribute("error"));

				machine.TurnOn("UseTempWriter");
				root = RunTestPlugins(machine, true, ErrorPlugin.TestModes.ThrowExceptionWhenGettingData, out errorPlugin);
				// With the temp writer, the failing plugin's partial output is dropped for an
				// error element and the other ten categories still follow.
				Assert.Equal(11, root.SelectNodes("c").Count);
				Assert.StartsWith("No data was collected for this category: ErrorPlugin: fake out of range when getting data", errorPlugin.GetAttribute("error"));
				Assert.Equal(0, errorPlugin.ChildNodes.Count);
			}
		}

		[Fact]
		public void SnapshotApiRejectsBadFoldersAndUseAfterDispose()
		{
			using (TestMachine machine = new TestMachine())
			{
				Assert.Throws<DirectoryNotFoundException>(() => new SnapshotAPI(machine, machine, "no-such-plugins-folder"));

				// Not in a using block, because the test disposes it itself to check that
				// TakeSnapshot afterwards throws InvalidOperationException.
				SnapshotAPI api = new SnapshotAPI(machine, machine, null);
				Assert.Throws<ArgumentNullException>(() => api.TakeSnapshot(null));
				Assert.Throws<DirectoryNotFoundException>(() => api.TakeSnapshot(Path.Combine(machine.SnapshotFolder, "missing")));
				api.Dispose();
				Assert.Throws<InvalidOperationException>(() => api.TakeSnapshot(machine.SnapshotFolder));
			}
		}
	}
}
