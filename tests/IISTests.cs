/*
 * Checks the IIS category by building a fake machine: services go into the registry that the
 * ServiceController class reads, and a MetaBase.xml goes where the DirectoryEntry class loads it.
 * Each test adds the four IIS services, with IISADMIN's Start value varying between tests. It then
 * writes metabase entries, takes a full snapshot and checks the IIS category's XML. Together the
 * tests cover a full metabase decoded into names, flag values the collector cannot name, an
 * unknown schema class, a missing service path and a disabled IIS Admin service.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using static Pelvevel.Diff.Collector.Tests.TestMachine;

namespace Pelvevel.Diff.Collector.Tests
{
	/// <summary>
	/// The IIS category, through the Service Control Manager's and the metabase's stand-ins.
	/// </summary>
	public class IISTests
	{
		private static void AddIisServices(TestMachine machine, int iisAdminStart)
		{
			// 0x20 is the ServiceType value Win32ShareProcess, so GetServices lists these. A Start
			// of 2 (automatic) counts as Running, and ObjectName is the account the test expects
			// in the output.
			ServicesTests.AddService(machine, "W3SVC", 0x20, 2, @"%SystemRoot%\System32\svchost.exe -k iissvcs").SetValue("ObjectName", "LocalSystem");
			// IISADMIN's Start value varies by test: 2 runs it, 3 stops it, and 4 is the disabled
			// case checked in the last test.
			ServicesTests.AddService(machine, "IISADMIN", 0x20, iisAdminStart, null);
			ServicesTests.AddService(machine, "MSFtpsvc", 0x20, 3, null);
			ServicesTests.AddService(machine, "SMTPSVC", 0x20, 2, null);
		}

		private static void WriteMetabase(TestMachine machine, string entries)
		{
			// The path is relative to the machine's Windows folder, matching the
			// %windir%\System32\inetsrv\MetaBase.xml that DirectoryEntry loads.
			machine.WriteFile(Path.Combine("System32", "inetsrv", "MetaBase.xml"),
				"<?xml version=\"1.0\"?>\n<configuration xmlns=\"urn:microsoft-catalog:XML_Metabase_V64_0\">\n<MBProperty>\n" + entries + "</MBProperty>\n</configuration>\n");
		}

		[Fact]
		public void IISListsItsServicesAndTheMetabase()
		{
			using (TestMachine machine = new TestMachine())
			{
				AddIisServices(machine, 2);
				// The path is built under the machine's Windows folder so the test can check that
				// the collector writes it back as %SystemRoot% and uses %aspnet_isapi.dll% as a
				// short name for it.
				string isapi = machine.Windows + @"\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll";
				// Each element's Location places it in the tree, and its element name becomes the
				// schema class. Attribute values that span lines (HttpCustomHeaders, ScriptMaps,
				// HttpErrors) are split at each newline into one trimmed value per line by
				// PropertyValueCollection.
				WriteMetabase(machine,
					"<IIsWebService Location =\"/LM/W3SVC\" AppPoolId=\"DefaultAppPool\"/>\n" +
					"<IIsWebInfo Location =\"/LM/W3SVC/Info\" AdminServer=\"2\" ServerConfigFlags=\"9\"/>\n" +
					"<IIsApplicationPools Location =\"/LM/W3SVC/AppPools\" AppPoolAutoStart=\"TRUE\"/>\n" +
					"<IIsApplicationPool Location =\"/LM/W3SVC/AppPools/DefaultAppPool\" AppPoolState=\"2\"/>\n" +
					"<IIsWebServer Location =\"/LM/W3SVC/1\" ServerComment=\"Default Web Site\" ServerBindings=\":80:\" ServerState=\"2\" AuthFlags=\"5\"\n" +
					"\tHttpCustomHeaders=\"X-Powered-By: ASP.NET\n\t\tX-Site: one\"/>\n" +
					"<IIsWebVirtualDir Location =\"/LM/W3SVC/1/ROOT\" Path=\"c:\\inetpub\\wwwroot\" AccessFlags=\"513\" DirBrowseFlags=\"-1073741762\" AppIsolated=\"2\"\n" +
					"\tScriptMaps=\".aspx," + isapi + ",1,GET,HEAD,POST\n\t\t.asp,c:\\asp.dll,5\"\n" +
					"\tHttpErrors=\"404,*,FILE," + machine.Windows + "\\help\\404b.htm\n\t\t500,100,URL,/iisHelp/500-100.asp\"/>\n" +
					"<IIsWebVirtualDir Location =\"/LM/W3SVC/1/ROOT/app\" Path=\"c:\\app\" AccessFlags=\"1\"/>\n" +
					"<IIsFtpService Location =\"/LM/MSFTPSVC\" AllowAnonymous=\"TRUE\" ConnectionTimeout=\"120\"/>\n" +
					"<IIsFtpServer Location =\"/LM/MSFTPSVC/1\" ServerComment=\"Default FTP Site\" ServerState=\"4\"/>\n" +
					"<IIsFtpVirtualDir Location =\"/LM/MSFTPSVC/1/ROOT\" Path=\"c:\\inetpub\\ftproot\" AccessFlags=\"1\"/>\n" +
					"<IIsSmtpService Location =\"/LM/SMTPSVC\" FullyQualifiedDomainName=\"mail.example.test\"/>\n" +
					"<IIsSmtpServer Location =\"/LM/SMTPSVC/1\" ServerState=\"2\"/>\n");

				XmlElement iis = TestMachine.Category(machine.TakeSnapshot(), "IIS");

				// The test expects all four services, in this order, with these spellings.
				Assert.Equal(new[] { "W3SVC", "IISADMIN", "MSFtpsvc", "SMTPSVC" }, iis.SelectNodes("c[@n='IIS Services']/c").Cast<XmlElement>().Select(c => c.GetAttribute("n")));
				Assert.Equal("Running", Text(iis, "c[@n='IIS Services']/c[@n='W3SVC']/s[@n='State']"));
				Assert.Equal("LocalSystem", Text(iis, "c[@n='IIS Services']/c[@n='W3SVC']/s[@n='Account']"));
				// MSFtpsvc's Start value of 3 counts as Stopped.
				Assert.Equal("Stopped", Text(iis, "c[@n='IIS Services']/c[@n='MSFtpsvc']/s[@n='State']"));

				XmlNode w3svc = iis.SelectSingleNode("c[@n='W3SVC']");
				// The collector turns a numeric flag value into names, each followed by ", "; the
				// test expects 9 to give exactly these two.
				Assert.Equal("ServerConfigSSL40, ServerConfigAutoPWSync, ", Text(w3svc, "c[@n='Web Information: Info']/s[@n='ServerConfigFlags']"));
				Assert.Equal("Started", Text(w3svc, "c[@n='Application Pools: AppPools']/c[@n='Application Pool: DefaultAppPool']/s[@n='AppPoolState']"));
				XmlNode site = w3svc.SelectSingleNode("c[@n='Web Server: 1']");
				Assert.Equal("Default Web Site", Text(site, "s[@n='ServerComment']"));
				Assert.Equal("Started", Text(site, "s[@n='ServerState']"));
				Assert.Equal("Anonymous Authentication, NT Authentication, ", Text(site, "s[@n='AuthFlags']"));
				// Each header line becomes its own string element, named by the text before the
				// colon.
				Assert.Equal("X-Site: one", Text(site, "c[@n='HttpCustomHeaders']/s[@n='X-Site']"));
				XmlNode root = site.SelectSingleNode("c[@n='Virtual Directory: ROOT']");
				Assert.Equal(@"c:\inetpub\wwwroot", Text(root, "s[@n='Path']"));
				Assert.Equal("Read, Script execution, ", Text(root, "s[@n='AccessFlags']"));
				Assert.Equal("Show: date, time, size, filename extension, full date, load default page.", Text(root, "s[@n='DirBrowseFlags']"));
				Assert.Equal("pooled-process", Text(root, "s[@n='AppIsolated']"));
				// Each ScriptMaps line splits into extension, executable and flags. The test
				// expects the executable's full path replaced by the %aspnet_isapi.dll% short
				// name.
				Assert.Equal("%aspnet_isapi.dll%,1", Text(root, "c[@n='ScriptMaps']/c[@n='.aspx']/s[@n='Executable']"));
				Assert.Equal(new[] { "GET", "HEAD", "POST" }, root.SelectNodes("c[@n='ScriptMaps']/c[@n='.aspx']/l[@n='Verbs']/i").Cast<XmlNode>().Select(i => i.InnerText));
				// A script map line without a verb list gives "All" as a single string; one with
				// verbs gives a list element holding one i per verb.
				Assert.Equal("All", Text(root, "c[@n='ScriptMaps']/c[@n='.asp']/s[@n='Verbs']"));
				Assert.Equal(@"404,*,FILE,%SystemRoot%\help\404b.htm", Text(root, "c[@n='HttpErrors']/s[@n='404,*']"));
				Assert.NotNull(root.SelectSingleNode("c[@n='Virtual Directory: app']"));
				// The short name's own string element, on the W3SVC category, keeps the full path
				// with the Windows folder replaced by %SystemRoot%.
				Assert.Equal(@"%SystemRoot%\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll", Text(w3svc, "s[@n='%aspnet_isapi.dll%']"));

				// The metabase spells the FTP path MSFTPSVC while the service is MSFtpsvc; the
				// category follows the metabase spelling.
				Assert.Equal("TRUE", Text(iis, "c[@n='MSFTPSVC']/c[@n='FTP Service']/s[@n='AllowAnonymous']"));
				Assert.Equal("Stopped", Text(iis, "c[@n='MSFTPSVC']/c[@n='FTP Service']/c[@n='FTP Server: 1']/s[@n='ServerState']"));
				Assert.Equal(@"c:\inetpub\ftproot", Text(iis, "c[@n='MSFTPSVC']/c[@n='FTP Service']/c[@n='FTP Server: 1']/c[@n='Virtual Directory: ROOT']/s[@n='Path']"));
				Assert.Equal("mail.example.test", Text(iis, "c[@n='SMTPSVC']/c[@n='SMTP Service']/s[@n='FullyQualifiedDomainName']"));
				Assert.Equal("Started", Text(iis, "c[@n='SMTPSVC']/c[@n='SMTP Service']/c[@n='SMTP Server: 1']/s[@n='ServerState']"));
			}
		}

		[Fact]
		public void FlagsOutsideTheKnownValuesAreShownAsTheyAre()
		{
			using (TestMachine machine = new TestMachine())
			{
				// IISADMIN's Start value of 3 stops it without disabling it, so the metabase is
				// still read.
				AddIisServices(machine, 3);
				WriteMetabase(machine,
					"<IIsWebService Location =\"/LM/W3SVC\"/>\n" +
					"<IIsWebServer Location =\"/LM/W3SVC/1\" ServerState=\"9\" AuthFlags=\"none\"/>\n" +
					"<IIsWebVirtualDir Location =\"/LM/W3SVC/1/ROOT\" DirBrowseFlags=\"62\" AppIsolated=\"0\" AccessFlags=\"30228\"/>\n" +
					"<IIsUnknownThing Location =\"/LM/W3SVC/2\"/>\n");

				XmlElement iis = TestMachine.Category(machine.TakeSnapshot(), "IIS");

				XmlNode site = iis.SelectSingleNode("c[@n='W3SVC']/c[@n='Web Server: 1']");
				// A ServerState the collector can't name is written as the raw number.
				Assert.Equal("9", Text(site, "s[@n='ServerState']"));
				// "none" isn't a number, so parsing it fails and the exception text itself becomes
				// the value.
				Assert.StartsWith("System.FormatException", Text(site, "s[@n='AuthFlags']"));
				Assert.Equal("Directory browsing disabled", Text(site, "c[@n='Virtual Directory: ROOT']/s[@n='DirBrowseFlags']"));
				Assert.Equal("in-process", Text(site, "c[@n='Virtual Directory: ROOT']/s[@n='AppIsolated']"));
				Assert.Equal("Execute, Source access, Script execution, NO remote write, NO remote read, NO Remote execution, NO Remote script, ", Text(site, "c[@n='Virtual Directory: ROOT']/s[@n='AccessFlags']"));
				// An element of an unknown class is logged as an error and skipped, while the rest
				// of W3SVC is still written.
				Assert.Contains("Error: Don't understand schema class: IIsUnknownThing", machine.Errors);
				// This metabase has no /LM/MSFTPSVC entry, so DirectoryEntry throws COMException
				// and its message becomes the category's error attribute.
				Assert.StartsWith("The system cannot find the path specified", ((XmlElement)iis.SelectSingleNode("c[@n='MSFTPSVC']")).GetAttribute("error"));
			}
		}

		[Fact]
		public void ADisabledIisAdminServiceStandsInPlaceOfTheMetabase()
		{
			using (TestMachine machine = new TestMachine())
			{
				// A Start value of 4 is the disabled case; no MetaBase.xml is written, so every
				// result below rests on the service check.
				AddIisServices(machine, 4);

				XmlElement iis = TestMachine.Category(machine.TakeSnapshot(), "IIS");

				// The test expects the same error on all three metabase categories, named in upper
				// case as in their metabase paths.
				Assert.Equal(new[] { "W3SVC", "MSFTPSVC", "SMTPSVC" }, iis.SelectNodes("c[@error='The IIS Admin service is disabled, so the metabase cannot be read']").Cast<XmlElement>().Select(c => c.GetAttribute("n")));
			}
		}
	}
}
