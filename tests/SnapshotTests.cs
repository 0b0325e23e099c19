/*
 * This test runs the full SnapshotAPI against a TestMachine and checks the output file. It checks
 * the file's folder and its machine-name-and-two-six-digit-groups name, the cooldata root with
 * computer and plugins attributes, and one category per internal plugin in a fixed order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Pelvevel.Diff.Collector.Tests
{
	public class SnapshotTests
	{
		/// <summary>
		/// The order matters: both the comma-joined plugins attribute and the order of the category
		/// elements are compared to this array.
		/// </summary>
		private static readonly string[] kInternalPlugins = { "System Info", "System Files", "Installed Products", "Services",
			"Startup Items", "IE/Outlook Components", "IIS", "SQL Server", "Drivers", "Registry", "File" };

		[Fact]
		public void TakeSnapshotWritesOneCategoryPerPluginUnderTheHeader()
		{
			using (TestMachine machine = new TestMachine())
			using (SnapshotAPI api = new SnapshotAPI(machine, machine, null))
			{
				string file = api.TakeSnapshot(machine.SnapshotFolder);

				Assert.Equal(machine.SnapshotFolder, Path.GetDirectoryName(file));
				Assert.Matches("^" + Regex.Escape(Environment.MachineName) + @"_\d{6}_\d{6}\.xml$", Path.GetFileName(file));
				XmlElement root = TestMachine.Load(file).DocumentElement;
				Assert.Equal("cooldata", root.Name);
				Assert.Equal(Environment.MachineName, root.GetAttribute("computer"));
				Assert.Equal(string.Join(",", kInternalPlugins), root.GetAttribute("plugins"));
				Assert.Equal(kInternalPlugins, root.SelectNodes("c").Cast<XmlElement>().Select(c => c.GetAttribute("n")).ToArray());
			}
		}
	}
}
