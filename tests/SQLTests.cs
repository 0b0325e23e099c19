/*
 * These tests cover the SQL Server category against the server process that stubs/sqlserver/start
 * runs. Each test first seeds service keys and SQL registry keys on a TestMachine, then rewrites
 * that process's data file with WriteMasterData. Only then does it take the snapshot. Answers such
 * as the server version, the configuration tables and whether sign-in succeeds all come from that
 * data file. Instance, service and client registry keys decide which elements appear.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using static Pelvevel.Diff.Collector.Tests.TestMachine;

namespace Pelvevel.Diff.Collector.Tests
{
	/// <summary>
	/// The SQL Server category; the master database of the default instance and of the named
	/// instance SALES is the stand-in that stubs/sqlserver/start runs, answering from the data
	/// file SQLSERVER_STANDIN_DATA names.
	/// </summary>
	public class SQLTests
	{
		/// <summary>
		/// logins is spliced into a JSON array, so passing "" leaves no logins and makes sign-in
		/// fail. The version [9, 0, 1399] is expected back as ServerVersion "09.00.1399". The two
		/// tables give syscurconfigs two rows and sysconfigures one.
		/// </summary>
		private static void WriteMasterData(string logins)
		{
			string dataFile = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DATA");
			Assert.True(dataFile != null, "Start the SQL Server stand-in first: . stubs/sqlserver/start");
			File.WriteAllText(dataFile, "{\"version\": [9, 0, 1399], \"instances\": [\"SALES\"], \"logins\": [" + logins + "], \"tables\": {" +
				"\"syscurconfigs\": [[1, \"Show advanced options\"], [2147483647, \"Maximum size of server memory (MB)\"]]," +
				"\"sysconfigures\": [[0, \"Show advanced options\"]]}}");
			// Clearing the pools makes the next snapshot open new connections, so they see the new
			// data instead of reusing ones from an earlier test.
			SqlConnection.ClearAllPools();
		}

		/// <summary>
		/// This helper seeds three services, the client and server keys of the default instance,
		/// and three installed instances. SALES has no MSSQL$SALES service, and SQLEXPRESS has one
		/// plus its own CurrentVersion.
		/// </summary>
		private static void AddDefaultInstance(TestMachine machine)
		{
			ServicesTests.AddService(machine, "MSSQLSERVER", 0x10, 2, null);
			ServicesTests.AddService(machine, "SQLSERVERAGENT", 0x10, 3, null);
			ServicesTests.AddService(machine, "MSSQL$SQLEXPRESS", 0x10, 3, null);
			RegistryKey client = machine.Hklm(@"SOFTWARE\Microsoft\MSSQLServer\Client");
			client.SetValue("SharedMemoryOn", 1);
			client.CreateSubKey("ConnectTo").SetValue("DSQUERY", "DBNETLIB");
			RegistryKey superSocket = client.CreateSubKey("SuperSocketNetLib");
			// The multi-string ProtocolOrder is expected as an l element with one i child per
			// entry.
			superSocket.SetValue("ProtocolOrder", new[] { "sm", "tcp" });
			superSocket.CreateSubKey("tcp").SetValue("DefaultPort", 1433);
			RegistryKey server = machine.Hklm(@"SOFTWARE\Microsoft\MSSQLServer\MSSQLServer");
			server.SetValue("DefaultLogin", "guest");
			server.SetValue("LoginMode", 1);
			server.SetValue("ListenOn", new[] { "SSNETLIB.DLL" });
			server.CreateSubKey("CurrentVersion").SetValue("CurrentVersion", "9.00.1399.06");
			RegistryKey instances = machine.Hklm(@"SOFTWARE\Microsoft\Microsoft SQL Server");
			instances.SetValue("InstalledInstances", new[] { "MSSQLSERVER", "SALES", "SQLEXPRESS" });
			instances.CreateSubKey(@"SQLEXPRESS\MSSQLServer\CurrentVersion").SetValue("CurrentVersion", "9.00.3042.00");
		}

		[Fact]
		public void SqlServerListsServicesClientInstancesAndTheMasterDatabase()
		{
			using (TestMachine machine = new TestMachine())
			{
				AddDefaultInstance(machine);
				WriteMasterData("\"" + Environment.UserName + "\"");

				XmlElement sql = TestMachine.Category(machine.TakeSnapshot(), "SQL Server");

				// SQL services are expected in the order they were added here.
				Assert.Equal(new[] { "MSSQLSERVER", "SQLSERVERAGENT", "MSSQL$SQLEXPRESS" }, sql.SelectNodes("c[@n='SQL Services']/c").Cast<XmlElement>().Select(c => c.GetAttribute("n")));
				Assert.Equal("Running", Text(sql, "c[@n='SQL Services']/c[@n='MSSQLSERVER']/s[@n='State']"));
				Assert.Equal("SQL Server instance SALES is installed but has no service", Text(sql, "s[@n='SALES']"));
				XmlNode client = sql.SelectSingleNode("c[@n='SQLClient']");
				Assert.Equal("1", Text(client, "s[@n='SharedMemoryOn']"));
				Assert.Equal("DBNETLIB", Text(client, "s[@n='DSQUERY']"));
				Assert.Equal(new[] { "sm", "tcp" }, client.SelectNodes("l[@n='ProtocolOrder']/i").Cast<XmlNode>().Select(i => i.InnerText));
				Assert.Equal("1433", Text(client, "c[@n='tcp']/s[@n='DefaultPort']"));
				XmlNode instance = sql.SelectSingleNode("c[@n='MSSQLSERVER']");
				Assert.Equal("guest", Text(instance, "s[@n='DefaultLogin']"));
				Assert.Equal("1", Text(instance, "s[@n='LoginMode']"));
				Assert.Equal("SSNETLIB.DLL", Text(instance, "l[@n='ListenOn']/i"));
				Assert.Equal("9.00.1399.06", Text(instance, "s[@n='CurrentVersion']"));
				Assert.Equal("09.00.1399", Text(instance, "c[@n='Master DB']/s[@n='ServerVersion']"));
				Assert.Equal("1", Text(instance, "c[@n='Master DB']/c[@n='syscurconfigs']/s[@n='Show advanced options']"));
				Assert.Equal("2147483647", Text(instance, "c[@n='Master DB']/c[@n='syscurconfigs']/s[@n='Maximum size of server memory (MB)']"));
				Assert.Equal("0", Text(instance, "c[@n='Master DB']/c[@n='sysconfigures']/s[@n='Show advanced options']"));
				Assert.Equal("9.00.3042.00", Text(sql, "c[@n='SQLEXPRESS']/s[@n='CurrentVersion']"));
				// SQLEXPRESS gets its CurrentVersion but no Master DB element.
				Assert.Null(sql.SelectSingleNode("c[@n='SQLEXPRESS']/c[@n='Master DB']"));
			}
		}

		/// <summary>
		/// When sign-in is refused, Master DB holds only an Error setting. The instance's registry
		/// settings still appear, and the category itself has no error.
		/// </summary>
		[Fact]
		public void ARefusedSignInIsAnErrorEntryAndTheRestStays()
		{
			using (TestMachine machine = new TestMachine())
			{
				AddDefaultInstance(machine);
				WriteMasterData("");

				XmlElement sql = TestMachine.Category(machine.TakeSnapshot(), "SQL Server");

				Assert.StartsWith("Login failed for user '" + Environment.UserName + "'.", Text(sql, "c[@n='MSSQLSERVER']/c[@n='Master DB']/s[@n='Error']"));
				Assert.Null(sql.SelectSingleNode("c[@n='MSSQLSERVER']/c[@n='Master DB']/c"));
				Assert.Equal("9.00.1399.06", Text(sql, "c[@n='MSSQLSERVER']/s[@n='CurrentVersion']"));
				Assert.Equal("", sql.GetAttribute("error"));
			}
		}

		/// <summary>
		/// A running named instance is reached by name and its Master DB is read. A second snapshot
		/// adds HR, which the data file's instances list lacks. The whole category then becomes a
		/// single error with no children, and the SqlException is logged.
		/// </summary>
		[Fact]
		public void ARunningNamedInstanceIsFoundThroughTheBrowserAndAnUnknownOneEndsTheCategory()
		{
			using (TestMachine machine = new TestMachine())
			{
				ServicesTests.AddService(machine, "MSSQL$SALES", 0x10, 2, null);
				RegistryKey instances = machine.Hklm(@"SOFTWARE\Microsoft\Microsoft SQL Server");
				instances.SetValue("InstalledInstances", new[] { "SALES" });
				WriteMasterData("\"" + Environment.UserName + "\"");

				XmlElement sql = TestMachine.Category(machine.TakeSnapshot(), "SQL Server");
				Assert.Equal("09.00.1399", Text(sql, "c[@n='SALES']/c[@n='Master DB']/s[@n='ServerVersion']"));
				Assert.Equal("1", Text(sql, "c[@n='SALES']/c[@n='Master DB']/c[@n='syscurconfigs']/s[@n='Show advanced options']"));

				ServicesTests.AddService(machine, "MSSQL$HR", 0x10, 2, null);
				instances.SetValue("InstalledInstances", new[] { "SALES", "HR" });
				sql = TestMachine.Category(machine.TakeSnapshot(), "SQL Server");
				Assert.StartsWith("No data was collected for this category: ", sql.GetAttribute("error"));
				Assert.Equal(0, sql.ChildNodes.Count);
				Assert.Contains(machine.Errors, e => e.Contains("System.Data.SqlClient.SqlException"));
			}
		}

		[Fact]
		public void InstancesFollowTheirServices()
		{
			using (TestMachine machine = new TestMachine())
			{
				ServicesTests.AddService(machine, "MSSQL$SQLEXPRESS", 0x10, 3, null);
				ServicesTests.AddService(machine, "MSDTC", 0x10, 2, null);
				machine.Hklm(@"SOFTWARE\Microsoft\Microsoft SQL Server").SetValue("InstalledInstances", new[] { "SQLEXPRESS", "SALES" });

				XmlElement sql = TestMachine.Category(machine.TakeSnapshot(), "SQL Server");

				// MSDTC is also listed, ahead of MSSQL$SQLEXPRESS, although it was added after it.
				Assert.Equal(new[] { "MSDTC", "MSSQL$SQLEXPRESS" }, sql.SelectNodes("c[@n='SQL Services']/c").Cast<XmlElement>().Select(c => c.GetAttribute("n")));
				// Without an MSSQLSERVER service, no SQLClient or default-instance element
				// appears. SALES, which has no service, is a setting.
				Assert.Null(sql.SelectSingleNode("c[@n='SQLClient' or @n='MSSQLSERVER' or @n='SALES']"));
				Assert.NotNull(sql.SelectSingleNode("c[@n='SQLEXPRESS']"));
				Assert.NotNull(sql.SelectSingleNode("s[@n='SALES']"));

				// Adding MSSQL$PRESALES is expected to bring in SQLClient and an element named
				// SALES while keeping the SALES setting. The default instance still gets no Master
				// DB.
				ServicesTests.AddService(machine, "MSSQL$PRESALES", 0x10, 3, null);
				sql = TestMachine.Category(machine.TakeSnapshot(), "SQL Server");
				Assert.NotNull(sql.SelectSingleNode("s[@n='SALES']"));
				Assert.NotNull(sql.SelectSingleNode("c[@n='SQLClient']"));
				Assert.NotNull(sql.SelectSingleNode("c[@n='SALES']"));
				Assert.Null(sql.SelectSingleNode("c[@n='MSSQLSERVER']/c[@n='Master DB']"));
			}
		}
	}
}
