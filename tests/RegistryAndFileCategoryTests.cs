/*
 * These tests cover the snapshot categories that read the registry and files. Each test seeds a
 * fresh TestMachine with registry keys under Hklm, plus files under machine.Windows or section
 * XML. It then calls TakeSnapshot and picks one category element out with TestMachine.Category.
 * XPath queries on the child elements' n attributes, and the static Text helper, check the result.
 * Several tests take a second snapshot on the same machine after changing it. The using block
 * disposes the machine when each test ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using static Pelvevel.Diff.Collector.Tests.TestMachine;

namespace Pelvevel.Diff.Collector.Tests
{
	/// <summary>
	/// The categories that read the registry and files: each on a machine made for it.
	/// </summary>
	public class RegistryAndFileCategoryTests
	{
		/// <summary>
		/// The System Info category is checked on three points: seeded registry values come back as
		/// text, values that were never written carry an error attribute, and any path under
		/// machine.Windows is rewritten to start with %SystemRoot%.
		/// </summary>
		[Fact]
		public void SystemInfoListsOsDotNetGacJavaAndEnvironment()
		{
			using (TestMachine machine = new TestMachine())
			{
				RegistryKey nt = machine.Hklm(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
				nt.SetValue("ProductName", "Windows Server 2003");
				// The build number is written as an integer, not a string. The assertion below
				// expects a non-empty error attribute for it rather than the text "3790".
				nt.SetValue("CurrentBuildNumber", 3790);
				// The integer 1 written here is expected back as the text "1", under OS Setup as
				// File System Case Sensitivity.
				machine.Hklm(@"SYSTEM\CurrentControlSet\Control\Session Manager\kernel").SetValue("ObCaseInsensitive", 1);
				string framework = Path.Combine(machine.Windows, "Microsoft.NET", "Framework");
				// Only the v4.0.30319 directory exists under Framework. The category is expected
				// to report a setting named v4.0 whose text is that directory's name.
				Directory.CreateDirectory(Path.Combine(framework, "v4.0.30319"));
				machine.Hklm(@"SOFTWARE\Microsoft\.NETFramework").SetValue("InstallRoot", framework);
				RegistryKey java = machine.Hklm(@"SOFTWARE\JavaSoft\Java Runtime Environment");
				java.SetValue("CurrentVersion", "1.8");
				// JavaHome sits in a subkey named after CurrentVersion. The Java Runtime element
				// gets v="1.8" and a setting named 1.8 that holds the rewritten path.
				java.CreateSubKey("1.8").SetValue("JavaHome", Path.Combine(machine.Windows, "Java"));
				RegistryKey environment = machine.Hklm(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
				// The value mixes a path under machine.Windows with "/usr/bin". Only the
				// machine.Windows prefix is replaced, so the expected text is "%SystemRoot%" +
				// separator + "System32;/usr/bin".
				environment.SetValue("Path", Path.Combine(machine.Windows, "System32") + ";/usr/bin");
				// This integer value is expected to have empty text. In contrast, the integer
				// CurrentBuildNumber above carries an error.
				environment.SetValue("NUMBER_OF_PROCESSORS", 2);

				XmlElement info = TestMachine.Category(machine.TakeSnapshot(), "System Info");
				Assert.Equal("Windows Server 2003", Text(info, "c[@n='OS Version']/s[@n='ProductName']"));
				// CSDVersion is never written, so its error message begins with the missing
				// value's name.
				Assert.StartsWith("Registry key or value does not exist: CSDVersion", ((XmlElement)info.SelectSingleNode("c[@n='OS Version']/s[@n='CSDVersion']")).GetAttribute("error"));
				Assert.NotEqual("", ((XmlElement)info.SelectSingleNode("c[@n='OS Version']/s[@n='CurrentBuildNumber']")).GetAttribute("error"));
				Assert.Equal("1", Text(info, "c[@n='OS Setup']/s[@n='File System Case Sensitivity']"));
				Assert.Equal("%SystemRoot%" + Path.DirectorySeparatorChar + "Microsoft.NET" + Path.DirectorySeparatorChar + "Framework", Text(info, "c[@n='.NET Framework']/s[@n='InstallRoot']"));
				Assert.Equal("v4.0.30319", Text(info, "c[@n='.NET Framework']/s[@n='v4.0']"));
				// The test seeds nothing for the Global Assembly Cache, yet it expects an entry
				// for this System.Xml assembly name.
				Assert.NotNull(info.SelectSingleNode("c[@n='Global Assembly Cache']/s[@n='System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089']"));
				Assert.Equal("1.8", ((XmlElement)info.SelectSingleNode("c[@n='Java Runtime']")).GetAttribute("v"));
				Assert.Equal("%SystemRoot%" + Path.DirectorySeparatorChar + "Java", Text(info, "c[@n='Java Runtime']/s[@n='1.8']"));
				Assert.Equal("%SystemRoot%" + Path.DirectorySeparatorChar + "System32;/usr/bin", Text(info, "c[@n='System Environment Variables']/s[@n='Path']"));
				Assert.Equal("", Text(info, "c[@n='System Environment Variables']/s[@n='NUMBER_OF_PROCESSORS']"));
			}
		}

		/// <summary>
		/// Only the Java CurrentVersion value exists here, written as the integer 8. Every other
		/// System Info key is missing.
		/// </summary>
		[Fact]
		public void SystemInfoReportsMissingKeys()
		{
			using (TestMachine machine = new TestMachine())
			{
				machine.Hklm(@"SOFTWARE\JavaSoft\Java Runtime Environment").SetValue("CurrentVersion", 8);

				XmlElement info = TestMachine.Category(machine.TakeSnapshot(), "System Info");

				// Without the Windows NT key, the OS Version setting still appears, but with an
				// error attribute.
				Assert.NotEqual("", ((XmlElement)info.SelectSingleNode("c[@n='OS Version']/s[@n='CurrentVersion']")).GetAttribute("error"));
				// A missing .NETFramework key removes the whole .NET Framework element, rather
				// than leaving it in place with an error.
				Assert.Null(info.SelectSingleNode("c[@n='.NET Framework']"));
				// With CurrentVersion present but no matching subkey, the Java Runtime element
				// carries this fixed message.
				Assert.Equal("Java Default Version key missing", ((XmlElement)info.SelectSingleNode("c[@n='Java Runtime']")).GetAttribute("error"));
				Assert.StartsWith("Registry key or value does not exist: ", ((XmlElement)info.SelectSingleNode("c[@n='System Environment Variables']")).GetAttribute("error"));
			}
		}

		/// <summary>
		/// The System Files category is expected to list System32 with each file's size and version
		/// facts, and to mark the folder once it is gone.
		/// </summary>
		[Fact]
		public void SystemFilesListsSystem32WithFactsAndVersions()
		{
			using (TestMachine machine = new TestMachine())
			{
				// "hello" is 5 bytes, so size is "5". A plain text file has no version resource,
				// so ver is empty.
				machine.WriteFile(Path.Combine("System32", "hosts.txt"), "hello");
				File.Copy(typeof(SnapshotAPI).Assembly.Location, Path.Combine(machine.Windows, "System32", "collector.dll"));

				XmlElement files = TestMachine.Category(machine.TakeSnapshot(), "System Files");

				// The folder element is named with a literal backslash after %SystemRoot%,
				// whatever the platform separator is.
				XmlElement text = (XmlElement)files.SelectSingleNode(@"c[@n='%SystemRoot%\System32']/f[@n='hosts.txt']");
				Assert.Equal("5", text.GetAttribute("size"));
				Assert.Equal("", text.GetAttribute("ver"));
				XmlElement program = (XmlElement)files.SelectSingleNode(@"c[@n='%SystemRoot%\System32']/f[@n='collector.dll']");
				Assert.Equal("1.0.0.0", program.GetAttribute("ver"));
				Assert.Equal("Pelvevel.Diff.Collector", program.GetAttribute("product"));

				// After System32 is deleted, a second snapshot on the same machine still yields
				// the folder element, now with an error ending in "System32 does not exist".
				Directory.Delete(Path.Combine(machine.Windows, "System32"), true);
				files = TestMachine.Category(machine.TakeSnapshot(), "System Files");
				Assert.EndsWith(@"System32 does not exist", ((XmlElement)files.SelectSingleNode(@"c[@n='%SystemRoot%\System32']")).GetAttribute("error"));
			}
		}

		[Fact]
		public void InstalledProductsListsTheUninstallEntries()
		{
			using (TestMachine machine = new TestMachine())
			{
				// Before any Uninstall key exists, the category element itself carries the
				// missing-key error.
				XmlElement products = TestMachine.Category(machine.TakeSnapshot(), "Installed Products");
				Assert.StartsWith("Registry key or value does not exist: ", products.GetAttribute("error"));

				RegistryKey sample = machine.Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1234}");
				sample.SetValue("DisplayName", "Sample App");
				sample.SetValue("DisplayVersion", "2.1");
				sample.SetValue("InstallLocation", Path.Combine(machine.Windows, "Sample"));
				// This key has no values. It is still expected as an element named by its key
				// name, while the {1234} key is named by its DisplayName and gets v from
				// DisplayVersion.
				machine.Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\kb123");

				products = TestMachine.Category(machine.TakeSnapshot(), "Installed Products");

				XmlElement app = (XmlElement)products.SelectSingleNode("c[@n='Sample App']");
				Assert.Equal("2.1", app.GetAttribute("v"));
				Assert.Equal("%SystemRoot%" + Path.DirectorySeparatorChar + "Sample", Text(app, "s[@n='InstallLocation']"));
				Assert.NotNull(products.SelectSingleNode("c[@n='kb123']"));
			}
		}

		/// <summary>
		/// Run-key commands are expected to resolve to file elements, and Win.Ini is expected to be
		/// parsed into sections.
		/// </summary>
		[Fact]
		public void StartupItemsListsTheRunKeyAndWinIni()
		{
			using (TestMachine machine = new TestMachine())
			{
				machine.WriteFile(Path.Combine("Tools", "tool.exe"), "");
				machine.WriteFile(Path.Combine("System32", "loader.exe"), "");
				RegistryKey run = machine.Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
				// Quotes and the /silent argument are stripped. The remaining path under
				// machine.Windows becomes %SystemRoot%\Tools\tool.exe.
				run.SetValue("Tool", "\"" + machine.Windows + @"\Tools\tool.exe"" /silent");
				run.SetValue("Loader", "loader.exe");
				// For this rundll32 command, the expected file is shell32.dll: the DLL named in
				// the argument, with ".dll" added.
				run.SetValue("Panel", "rundll32.exe shell32,Control_RunDLL");
				// An integer value in the Run key produces no element at all.
				run.SetValue("Number", 5);
				// In this content, the comment line is dropped. "stray line" comes before any
				// section and becomes the (data) setting. "load = app.exe" is trimmed to load and
				// app.exe. "broken line" is the 6th line, counting from 1, which matches the
				// logged message. The [windows] section is expected to have missing="2 items" and
				// the empty [fonts] section missing="0 items".
				machine.WriteFile("Win.Ini", "; comment\nstray line\n[windows]\nload = app.exe\nrun=\nbroken line\n[fonts]\n");

				XmlElement startup = TestMachine.Category(machine.TakeSnapshot(), "Startup Items");

				XmlElement runKey = (XmlElement)startup.SelectSingleNode(@"c[@n='HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run']");
				Assert.Equal(@"%SystemRoot%\Tools\tool.exe", ((XmlElement)runKey.SelectSingleNode("c[@n='Tool']/f")).GetAttribute("n"));
				Assert.Equal(@"%SystemRoot%\System32\loader.exe", ((XmlElement)runKey.SelectSingleNode("c[@n='Loader']/f")).GetAttribute("n"));
				Assert.Equal("shell32.dll", ((XmlElement)runKey.SelectSingleNode("c[@n='Panel']/f")).GetAttribute("n"));
				Assert.Null(runKey.SelectSingleNode("c[@n='Number']"));

				XmlElement ini = (XmlElement)startup.SelectSingleNode("c[@n='Win.Ini']");
				Assert.Equal("stray line", Text(ini, "s[@n='(data)']"));
				Assert.Equal("2 items", ((XmlElement)ini.SelectSingleNode("c[@n='windows']")).GetAttribute("missing"));
				Assert.Equal("app.exe", Text(ini, "c[@n='windows']/s[@n='load']"));
				Assert.Equal("0 items", ((XmlElement)ini.SelectSingleNode("c[@n='fonts']")).GetAttribute("missing"));
				Assert.Contains("Skipping mis-formatted item in Win.Ini at line 6: broken line", machine.Errors);
			}
		}

		/// <summary>
		/// This test calls TestProcessIniFile directly on a fresh StartupItems instance, with new
		/// accessors, instead of through a snapshot.
		/// </summary>
		[Fact]
		public void TestProcessIniFileSkipsAMissingFileAndMarksAnUnreadableOne()
		{
			using (TestMachine machine = new TestMachine())
			{
				StartupItems plugin = new StartupItems(new SharedResources.SharedResAccessor(), new SharedResources.PluginAddInfoAccessor());
				XmlElement parent = new XmlDocument().CreateElement("c");

				// A missing file adds an element carrying only its name, and no error is recorded.
				plugin.TestProcessIniFile(@"%windir%\None.ini", parent, machine);
				// A directory given in place of an INI file adds an element with an error
				// attribute. It also adds the single entry to machine.Errors, so children appear
				// in call order.
				plugin.TestProcessIniFile(@"%windir%\System32", parent, machine);

				Assert.StartsWith("<c><c n=\"None.ini\" /><c n=\"System32\" error=", parent.OuterXml);
				Assert.Single(machine.Errors);
			}
		}
	
		[Fact]
		public void IEOutlookComponentsListsComponentsMimeHelpersExtensionsAndUserSettings()
		{
			using (TestMachine machine = new TestMachine())
			{
				string components = @"SOFTWARE\Microsoft\Active Setup\Installed Components\";
				RegistryKey ie6 = machine.Hklm(components + "{a}");
				// Two components share the display name "Internet Explorer", and only one element
				// is expected for them. Its Version text "6,0,2900,0, 07 00 " joins the string
				// version, ", ", and the binary version as hex bytes, each followed by a space.
				ie6.SetValue("", "Internet Explorer");
				ie6.SetValue("Version", "6,0,2900,0");
				ie6.SetValue("ComponentId", "IE");
				RegistryKey ie7 = machine.Hklm(components + "{b}");
				ie7.SetValue("", "Internet Explorer");
				ie7.SetValue("Version", new byte[] { 7, 0 });
				machine.Hklm(components + "{n}").SetValue("", 5);
				// The mime mapping points at {a}. Its element's v is expected to be that
				// component's name, not the key name.
				machine.Hklm(@"SOFTWARE\Microsoft\Active Setup\MimeFeature").SetValue("text/html", "{a}");
				machine.Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{c}");
				// The helper's class is written under ClassesRoot. Its InprocServer32 path is
				// expected back unchanged as Product, without the %SystemRoot% rewrite.
				RegistryKey helper = Registry.ClassesRoot.CreateSubKey(@"CLSID\{c}");
				helper.SetValue("", "Sample Helper");
				helper.CreateSubKey("InprocServer32").SetValue("", machine.Windows + @"\helper.dll");
				machine.WriteFile("research.exe", "");
				// The extension element is named "ButtonText (UID: key name)". Its Exec file
				// element is expected to hold only the file name research.exe.
				RegistryKey extension = machine.Hklm(@"SOFTWARE\Microsoft\Internet Explorer\Extensions\{d}");
				extension.SetValue("ButtonText", "Research");
				extension.SetValue("Exec", machine.Windows + @"\research.exe");
				// These settings go under CurrentUser. The string and integer values appear as
				// text, while the binary ProxyOverride is left out.
				RegistryKey settings = Registry.CurrentUser.CreateSubKey(TestMachine.kKeyIESettings);
				settings.SetValue("ProxyServer", "proxy:80");
				settings.SetValue("ProxyEnable", 1);
				settings.SetValue("ProxyOverride", new byte[] { 1 });

				XmlElement components6 = TestMachine.Category(machine.TakeSnapshot(), "IE/Outlook Components");

				XmlElement ie = (XmlElement)components6.SelectSingleNode("c[@n='Installed Components']/c[@n='Internet Explorer']");
				Assert.Equal("IE", Text(ie, "s[@n='Component Id']"));
				Assert.Equal("6,0,2900,0, 07 00 ", Text(ie, "s[@n='Version']"));
				Assert.Single(components6.SelectNodes("c[@n='Installed Components']/c"));
				Assert.Equal("Internet Explorer", ((XmlElement)components6.SelectSingleNode("c[@n='Mime Mapping']/c[@n='text/html']")).GetAttribute("v"));
				Assert.Equal(machine.Windows + @"\helper.dll", Text(components6, "c[@n='Helper Objects']/c[@n='{c}']/s[@n='Product']"));
				Assert.Equal("research.exe", ((XmlElement)components6.SelectSingleNode("c[@n='IE Extensions']/c[@n='Research (UID: {d})']/c[@n='Exec']/f")).GetAttribute("n"));
				Assert.Equal("proxy:80", Text(components6, "c[@n='IE User Settings']/s[@n='ProxyServer']"));
				Assert.Equal("1", Text(components6, "c[@n='IE User Settings']/s[@n='ProxyEnable']"));
				Assert.Null(components6.SelectSingleNode("c[@n='IE User Settings']/s[@n='ProxyOverride']"));
			}
		}

		/// <summary>
		/// On an empty machine, exactly three elements are expected, each with a missing-key error
		/// and in this order. Helper Objects and IE Extensions produce nothing.
		/// </summary>
		[Fact]
		public void IEOutlookComponentsMarksMissingKeys()
		{
			using (TestMachine machine = new TestMachine())
			{
				XmlElement components = TestMachine.Category(machine.TakeSnapshot(), "IE/Outlook Components");

				Assert.Equal(new[] { "Installed Components", "Mime Mapping", "IE User Settings" },
					components.SelectNodes("c[starts-with(@error, 'Registry key or value does not exist: ')]").Cast<XmlElement>().Select(c => c.GetAttribute("n")));
				Assert.Equal(3, components.ChildNodes.Count);
			}
		}

		[Fact]
		public void RegistryWritesTheSectionsKeysWithTheirValuesAndSubkeys()
		{
			using (TestMachine machine = new TestMachine())
			{
				RegistryKey sample = machine.Hklm(@"SOFTWARE\Sample");
				sample.SetValue("", "default");
				sample.SetValue("Count", 3);
				// A multi-string value is expected joined as "a, b". The child's binary value is
				// expected as uppercase hex "AB 01", and the default value as the setting
				// "(Default)".
				sample.SetValue("Names", new[] { "a", "b" });
				sample.CreateSubKey("child").SetValue("Data", new byte[] { 0xab, 1 });
				Registry.ClassesRoot.CreateSubKey(".sample").SetValue("", "samplefile");
				// The first section is named by its categoryName. The second has none, so it is
				// named by its key path and gets a "does not exist" error. The empty section is
				// skipped and logged, which leaves Local Machine with 2 children. The ClassesRoot
				// section appears under "HKEY Classes Root".
				machine.WriteSections("RegistrySections.xml", "<RegistrySections><LocalMachine><Section categoryName='Sample'>SOFTWARE\\Sample</Section>" +
					"<Section>SOFTWARE\\Missing</Section><Section/></LocalMachine><ClassesRoot><Section>.sample</Section></ClassesRoot></RegistrySections>");

				XmlElement registry = TestMachine.Category(machine.TakeSnapshot(), "Registry");

				XmlElement sampleNode = (XmlElement)registry.SelectSingleNode("c[@n='Local Machine']/c[@n='Sample']");
				Assert.Equal("default", Text(sampleNode, "s[@n='(Default)']"));
				Assert.Equal("3", Text(sampleNode, "s[@n='Count']"));
				Assert.Equal("a, b", Text(sampleNode, "s[@n='Names']"));
				Assert.Equal("AB 01", Text(sampleNode, "c[@n='child']/s[@n='Data']"));
				Assert.Equal(@"SOFTWARE\Missing does not exist", ((XmlElement)registry.SelectSingleNode(@"c[@n='Local Machine']/c[@n='SOFTWARE\Missing']")).GetAttribute("error"));
				Assert.Equal(2, registry.SelectNodes("c[@n='Local Machine']/c").Count);
				Assert.Equal("samplefile", Text(registry, "c[@n='HKEY Classes Root']/c[@n='.sample']/s[@n='(Default)']"));
				Assert.Contains("Error: No key defined in a registry section", machine.Errors);
			}
		}

		[Fact]
		public void FileListsTheSectionsFoldersAsTheirSettingsSay()
		{
			using (TestMachine machine = new TestMachine())
			{
				machine.WriteFile(Path.Combine("Apps", "a.txt"), "abc");
				machine.WriteFile(Path.Combine("Apps", "b.exe"), "");
				machine.WriteFile(Path.Combine("Apps", "Sub", "c.txt"), "");
				// All uses the defaults: it recurses and reports size. Names filters on *.txt with
				// attributes and programAttributes off, so only settings appear: b.exe is dropped
				// and Sub is still walked. Top turns recursion off with an upper-case "NO" and
				// attributes off, so size is empty and no folder element appears. Missing has no
				// categoryName.
				machine.WriteSections("FileSections.xml", "<FileSections><Section categoryName='All'>%SystemRoot%\\Apps</Section>" +
					"<Section categoryName='Names' filterPattern='*.txt' attributes='no' programAttributes='no'>%SystemRoot%\\Apps</Section>" +
					"<Section categoryName='Top' recurseSubDirectories='NO' attributes='no'>%SystemRoot%\\Apps</Section>" +
					"<Section>%SystemRoot%\\Missing</Section></FileSections>");

				XmlElement files = TestMachine.Category(machine.TakeSnapshot(), "File");

				Assert.Equal("3", ((XmlElement)files.SelectSingleNode("c[@n='All']/f[@n='a.txt']")).GetAttribute("size"));
				Assert.NotNull(files.SelectSingleNode("c[@n='All']/c[@n='Sub']/f[@n='c.txt']"));
				Assert.Equal("<s n=\"a.txt\" /><c n=\"Sub\"><s n=\"c.txt\" /></c>", files.SelectSingleNode("c[@n='Names']").InnerXml);
				Assert.Equal("", ((XmlElement)files.SelectSingleNode("c[@n='Top']/f[@n='b.exe']")).GetAttribute("size"));
				Assert.Null(files.SelectSingleNode("c[@n='Top']/c"));
				// The fourth section has no categoryName, so its element is found by position.
				Assert.EndsWith("Missing does not exist", ((XmlElement)files.SelectSingleNode("c[4]")).GetAttribute("error"));
			}
		}
	}
}
