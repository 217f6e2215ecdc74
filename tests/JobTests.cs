/*
 * These tests run the data layer against the stub server over TCP, started once with the schema
 * and sample scripts. All tests share one in-memory database and the static SqlHelper connection
 * string, so parallel runs are turned off. A test that changes rows or the connection string puts
 * them back in a finally block, so later tests see the sample data again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BusinessLogicLayer;
using DataAccessLayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class JobTests
	{
		static JobTests()
		{
			// The port comes from the text after the comma in the configured data source, so a
			// source of the form host,port yields port. A source without a comma throws
			// IndexOutOfRangeException.
			string source = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["HighriseAlerts"].ConnectionString).DataSource;
			SqlServer.Server.Start(int.Parse(source.Split(',')[1]), "HighriseAlerts.sql", "SampleData.sql");
			// SetConnectionStringLoadsTheConfigEntry expects this null assignment to load the
			// config entry into SqlHelper.strConnectionString.
			DBConnectionDL.SetConnectionString = null;
		}

		static DataRow Row(string table, string filter)
		{
			// Reads the whole table and filters it with DataTable.Select. Single throws unless
			// exactly one row matches.
			return new SqlHelper().GetQueryResults("SELECT * FROM " + table).Select(filter).Single();
		}

		[Fact]
		public void SetConnectionStringLoadsTheConfigEntry()
		{
			SqlHelper.strConnectionString = "";
			DBConnectionDL.SetConnectionString = null;
			Assert.Equal(ConfigurationManager.ConnectionStrings["HighriseAlerts"].ConnectionString, SqlHelper.strConnectionString);
		}

		[Fact]
		public void ConnectionStringFileIsTakenAndSavedIntoConfig()
		{
			string configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
			string config = File.ReadAllText(configPath);
			// The Connection folder must already exist under the base directory, or WriteAllText
			// throws DirectoryNotFoundException.
			string filePath = AppDomain.CurrentDomain.BaseDirectory + @"\Connection" + @"\connectionString.txt";
			string text = SqlHelper.strConnectionString + ";Application Name=FromFile";
			File.WriteAllText(filePath, text);
			try
			{
				new SqlHelper();
				Assert.Equal(text, SqlHelper.strConnectionString);
				Assert.Contains("Application Name=FromFile", File.ReadAllText(configPath));
			}
			finally
			{
				File.Delete(filePath);
				// Restoring the file alone isn't enough. The section refresh makes
				// ConfigurationManager reread it, and the reset keeps later tests off the FromFile
				// string.
				File.WriteAllText(configPath, config);
				ConfigurationManager.RefreshSection("connectionStrings");
				DBConnectionDL.SetConnectionString = null;
			}
		}

		[Fact]
		public void PendingEmailsAreListed()
		{
			DataTable emails = new EventTransactionBL().GetPendingEmails().Tables[0];
			Assert.Equal(new object[] { 1, 2 }, emails.Rows.Cast<DataRow>().Select(r => r["Transaction_Id"]));
			Assert.Equal(new object[] { 1, "guard@example.com", "Fire alarm", "Fire alarm on floor 3" }, emails.Rows[0].ItemArray);
		}

		[Fact]
		public void PendingSmsAreListed()
		{
			DataTable sms = new EventTransactionBL().GetPendingSMS().Tables[0];
			Assert.Equal(new object[] { 3, "+15550100", "Water leak in basement" }, sms.Rows.Cast<DataRow>().Single().ItemArray);
		}

		[Fact]
		public void UpdateTransactionRecordsStatusAndRemark()
		{
			EventTransactionBL bl = new EventTransactionBL();
			try
			{
				bl.UpdateTransaction(2, 1, "Sent");
				DataRow row = Row("EventTransaction", "Transaction_Id = 2");
				Assert.Equal(new object[] { 1, "Sent" }, new[] { row["Status"], row["Remark"] });
				Assert.DoesNotContain(bl.GetPendingEmails().Tables[0].Rows.Cast<DataRow>(), r => (int)r["Transaction_Id"] == 2);
			}
			finally
			{
				// Transaction 2 goes back to pending, because PendingEmailsAreListed expects it in
				// the list.
				bl.UpdateTransaction(2, 0, "");
			}
		}

		[Fact]
		public void UpdateAlertTrayReturnsTheRowsChanged()
		{
			EventTransactionDL dl = new EventTransactionDL();
			Assert.Equal(1, dl.UpdateAlertTray(1, 2, 3, "Checked"));
			Assert.Equal(new object[] { 1, 2, 3, "Checked" }, Row("AlertTray", "TrayId = 1").ItemArray);
			Assert.Equal(0, dl.UpdateAlertTray(99, 2, 3, "Checked"));
		}

		[Fact]
		public void QueryResultsAndBadSql()
		{
			SqlHelper sql = new SqlHelper();
			Assert.Equal(4, sql.GetQueryResults("SELECT Transaction_Id, Mode FROM EventTransaction").Rows.Count);
			// The next query on the same helper checks that it still works after a failed one.
			Assert.Throws<SqlException>(() => sql.GetQueryResults("SELECT FROM WHERE"));
			Assert.Single(sql.GetQueryResults("SELECT TrayId FROM AlertTray").Rows);
		}

		[Fact]
		public void StoredProcedureOutputParameters()
		{
			SqlHelper sql = new SqlHelper();
			// The SET @Total = (subquery) form works here because the stub turns SET into SELECT.
			sql.GetQueryResults("CREATE PROCEDURE test_CountByStatus @Status INT, @Total INT OUTPUT AS SET @Total = (SELECT COUNT(*) FROM EventTransaction WHERE Status = @Status)");
			Dictionary<string, object> parameters = new Dictionary<string, object> { { "@Status", 1 }, { "@Total", -1 } };
			sql.ExecuteStoredProcedure("test_CountByStatus", ref parameters, new List<string> { "@Total" });
			Assert.Equal(sql.GetQueryResults("SELECT Status FROM EventTransaction").Select("Status = 1").Length, parameters["@Total"]);
			// An output name that isn't among the parameters is expected to throw
			// IndexOutOfRangeException.
			Assert.Throws<IndexOutOfRangeException>(() => sql.ExecuteStoredProcedure("test_CountByStatus", ref parameters, new List<string> { "@Missing" }));
		}
	}
}
