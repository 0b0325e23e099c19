/*
 * These tests cover the Services and Drivers categories. AddService writes a service key with its
 * type and start values. The tests seed several of these, take a snapshot, and check how each type
 * lands in one category or the other. They also check how Start maps to a startup type and status,
 * and how ImagePath and DependOnService are rendered.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using static Pelvevel.Diff.Collector.Tests.TestMachine;

namespace Pelvevel.Diff.Collector.Tests
{
	/// <summary>
	/// Services and Drivers, read through the Service Control Manager's stand-in.
	/// </summary>
	public class ServicesTests
	{
		/// <summary>
		/// Writes a service's key as Windows keeps it (and its name, for the stand-in).
		/// </summary>
		public static RegistryKey AddService(TestMachine machine, string name, int type, object start, string imagePath)
		{
			// start is an object so a test can write it as a string, as "Odd" does. imagePath null
			// leaves ImagePath unset.
			RegistryKey service = machine.Hklm(@"SYSTEM\CurrentControlSet\Services\" + name);
			service.SetValue("ServiceName", name);
			service.SetValue("Type", type);
			service.SetValue("Start", start);
			if (imagePath != null)
			{
				service.SetValue("ImagePath", imagePath);
			}
			return service;
		}

		/// <summary>
		/// Types 0x110 and 0x20 go to Services, while disk (type 1) does not. Names are compared
		/// after sorting.
		/// </summary>
		[Fact]
		public void ServicesListsEachServiceWithItsSettings()
		{
			using (TestMachine machine = new TestMachine())
			{
				machine.WriteFile(Path.Combine("System32", "spoolsv.exe"), "");
				RegistryKey spooler = AddService(machine, "Spooler", 0x110, 2, @"%SystemRoot%\System32\spoolsv.exe -x");
				spooler.SetValue("DisplayName", "Print Spooler");
				spooler.SetValue("ObjectName", "LocalSystem");
				spooler.SetValue("DependOnService", new[] { "RPCSS" });
				AddService(machine, "RPCSS", 0x20, 3, null);
				AddService(machine, "disk", 1, 0, @"System32\DRIVERS\disk.sys");

				XmlElement services = TestMachine.Category(machine.TakeSnapshot(), "Services");

				Assert.Equal(new[] { "Print Spooler", "RPCSS" }, services.SelectNodes("c").Cast<XmlElement>().Select(c => c.GetAttribute("n")).OrderBy(n => n));
				XmlElement node = (XmlElement)services.SelectSingleNode("c[@n='Print Spooler']");
				// The element is named by DisplayName, and k joins the service name and display
				// name with a space.
				Assert.Equal("Spooler Print Spooler", node.GetAttribute("k"));
				Assert.Equal("Running", node.GetAttribute("v"));
				// Each type flag is followed by a space: 0x110 gives "InteractiveProcess
				// Win32OwnProcess ".
				Assert.Equal("InteractiveProcess Win32OwnProcess ", Text(node, "s[@n='Service type']"));
				Assert.Equal("Spooler", Text(node, "s[@n='Service Name']"));
				Assert.Equal("LocalSystem", Text(node, "s[@n='Account']"));
				// The -x argument is dropped from the image path, and the file exists, so there is
				// no error.
				Assert.Equal(@"%SystemRoot%\System32\spoolsv.exe", ((XmlElement)node.SelectSingleNode("f")).GetAttribute("n"));
				Assert.Equal("", ((XmlElement)node.SelectSingleNode("f")).GetAttribute("error"));
				Assert.Equal("RPCSS ", Text(node, "s[@n='Depends on']"));
				Assert.Equal("Automatic", Text(node, "s[@n='Startup Type']"));
				// RPCSS has no DisplayName, so its element is named by the service name.
				Assert.Equal("Stopped", Text(services, "c[@n='RPCSS']/s[@n='Status']"));
			}
		}

		[Fact]
		public void DriversListsEachDriver()
		{
			using (TestMachine machine = new TestMachine())
			{
				machine.WriteFile(Path.Combine("System32", "drivers", "disk.sys"), "");
				AddService(machine, "disk", 1, 0, @"System32\drivers\disk.sys");
				AddService(machine, "Ntfs", 2, 3, @"\SystemRoot\System32\drivers\ntfs.sys");
				AddService(machine, "Spooler", 0x10, 2, null);

				XmlElement drivers = TestMachine.Category(machine.TakeSnapshot(), "Drivers");

				// Types 1 and 2 are drivers, and Spooler (0x10) is left out, which gives 2
				// elements.
				Assert.Equal(2, drivers.SelectNodes("c").Count);
				XmlElement disk = (XmlElement)drivers.SelectSingleNode("c[@n='disk']");
				Assert.Equal("KernelDriver ", Text(disk, "s[@n='Service type']"));
				Assert.Equal("Running", Text(disk, "s[@n='Status']"));
				// The relative image path is resolved under %SystemRoot%.
				Assert.Equal(@"%SystemRoot%\System32\drivers\disk.sys", ((XmlElement)disk.SelectSingleNode("f")).GetAttribute("n"));
				XmlElement ntfs = (XmlElement)drivers.SelectSingleNode("c[@n='Ntfs']");
				Assert.Equal("FileSystemDriver ", Text(ntfs, "s[@n='Service type']"));
				Assert.Equal("Manual", Text(ntfs, "s[@n='Startup Type']"));
				// The \SystemRoot\ form points at ntfs.sys, which was never written, so the file
				// element has an error.
				Assert.StartsWith("File does not exist", ((XmlElement)ntfs.SelectSingleNode("f")).GetAttribute("error"));
			}
		}

		[Fact]
		public void StartupTypeFollowsStartAndDependenciesStopAtAMissingService()
		{
			using (TestMachine machine = new TestMachine())
			{
				// The dependency list names an existing service, then a missing one, then another
				// existing one.
				AddService(machine, "Auto", 0x10, 2, null).SetValue("DependOnService", new[] { "Manual", "Gone", "Disabled" });
				AddService(machine, "Manual", 0x10, 3, null);
				AddService(machine, "Disabled", 0x10, 4, null);
				// Start written as the string "2" yields no Startup Type setting and logs the
				// message below, spelled as the code writes it.
				AddService(machine, "Odd", 0x10, "2", null);
				AddService(machine, "Lonely", 0x10, 2, null).SetValue("DependOnService", new[] { "Gone" });

				XmlElement services = TestMachine.Category(machine.TakeSnapshot(), "Services");

				Assert.Equal("Automatic", Text(services, "c[@n='Auto']/s[@n='Startup Type']"));
				Assert.Equal("Manual", Text(services, "c[@n='Manual']/s[@n='Startup Type']"));
				Assert.Equal("Disabled", Text(services, "c[@n='Disabled']/s[@n='Startup Type']"));
				Assert.Equal("Stopped", Text(services, "c[@n='Disabled']/s[@n='Status']"));
				Assert.Null(services.SelectSingleNode("c[@n='Odd']/s[@n='Startup Type']"));
				Assert.Contains("Services Plugin: unknow service startup type: service: Odd", machine.Errors);
				// Only "Manual " is listed, because the list stops at the missing Gone and
				// Disabled after it is omitted. Lonely, which depends only on Gone, gets no
				// Depends on setting.
				Assert.Equal("Manual ", Text(services, "c[@n='Auto']/s[@n='Depends on']"));
				Assert.Null(services.SelectSingleNode("c[@n='Lonely']/s[@n='Depends on']"));
			}
		}
	}
}
