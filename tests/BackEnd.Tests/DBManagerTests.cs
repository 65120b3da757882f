/*
 * Tests DBManager's server search, database listing, script runs, transactions and version checks
 * over real TDS connections. The static constructor runs once before any test: it points the
 * browser search at two loopback addresses, starts the SqlServer program's Main on a background
 * thread for each with its own data folder, and waits until each accepts TCP on 1433. Database
 * then gives each test a manager logged in as sa on a database created under that test's own name,
 * so tests share the servers but not databases. Schema.sql is the script that tests expect to give
 * a valid database at version 1.0.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.SqlServer.Management.Smo;
using Xunit;

namespace JalveNix
{
    // DBManager against SQL Server stand-ins that start here on 127.0.0.2 and 127.0.0.3.
    public class DBManagerTests
    {
        /// <summary>
        /// Read from the test output folder when the class is first used; if the file is missing,
        /// type initialization fails and so does every test.
        /// </summary>
        static readonly string Schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));

        static DBManagerTests()
        {
            // A new GUID folder per run means database files from earlier runs never exist, so
            // CREATE DATABASE cannot fail as already existing.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Set before any search, so NetworkManagement asks these two hosts directly instead of
            // broadcasting.
            Environment.SetEnvironmentVariable("SQL_BROWSER_HOSTS", "127.0.0.2,127.0.0.3");
            foreach (string address in new[] { "127.0.0.2", "127.0.0.3" })
            {
                object[] args = { new[] { address, Path.Combine(folder, address), "sa", "Secret1" } };
                // Main of the SqlServer assembly never returns, so it runs on a background thread
                // that ends with the test process.
                new Thread(() => Assembly.Load("SqlServer").EntryPoint.Invoke(null, args)) { IsBackground = true }.Start();
                // The server binds its UDP socket before starting the TCP listener, so one
                // successful connect means both are up; polls every 50 ms.
                for (bool listening = false; !listening; Thread.Sleep(50))
                {
                    try { new TcpClient(address, 1433).Dispose(); listening = true; } catch (SocketException) { }
                }
            }
        }

        // Creates the database on a connection to master, then runs the script in it.
        static DBManager Database(string name, string script)
        {
            DBManager manager = new DBManager();
            manager.ServerName = "127.0.0.2";
            manager.WindowsAuthentification = false;
            manager.SALogin = "sa";
            manager.SAPasword = "Secret1";
            // Each test passes a distinct name, because a second CREATE DATABASE of the same name
            // fails as already existing.
            Assert.True(manager.RunScript("CREATE DATABASE [" + name + "]"));
            manager.DatabaseName = name;
            Assert.True(manager.RunScript(script));
            return manager;
        }

        [Fact]
        public void SearchServersListsEachServerUntilAborted()
        {
            DBManager manager = new DBManager();
            manager.SearchServers();
            // Replies arrive over UDP in any order, so the list is sorted before comparing.
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, manager.SqlServers.OrderBy(server => server));
            manager.EventThreadAborted.Set();
            // Once EventThreadAborted is set, a second search is expected to leave one server.
            manager.SearchServers();
            Assert.Single(manager.SqlServers);
        }

        [Fact]
        public void PopulateDatabasesListsDatabasesOrReportsAFailedLogin()
        {
            DBManager manager = Database("Listed", "");
            manager.PopulateDatabases();
            Assert.Contains("master", manager.SqlDatabases);
            Assert.Contains("Listed", manager.SqlDatabases);
            // A wrong password must empty SqlDatabases and store an error; clearing it first
            // proves the Windows authentication attempt stores its own, which fails because the
            // server accepts only sa.
            manager.SAPasword = "wrong";
            manager.PopulateDatabases();
            Assert.Empty(manager.SqlDatabases);
            Assert.NotNull(manager.MainException);
            manager.MainException = null;
            manager.WindowsAuthentification = true;
            manager.PopulateDatabases();
            Assert.NotNull(manager.MainException);
        }

        [Fact]
        public void RunScriptRunsEachBatchOrReportsTheFailure()
        {
            // The lowercase go line must split the script into two batches.
            DBManager manager = Database("Script", "CREATE TABLE SETTINGS (PARAMETER NVARCHAR(50), VALUE NVARCHAR(50))\ngo\nINSERT INTO SETTINGS VALUES ('DBVersion', '2')");
            Assert.Equal("2", manager.GetIxlaTraDBVersion());
            Assert.False(manager.RunScript("SELECT * FROM Missing"));
            Assert.NotNull(manager.MainException);
        }

        [Fact]
        public void ScriptsInATransactionStayOnlyWhenCommitted()
        {
            DBManager manager = Database("Committed", "");
            Server server = manager.OpenConnection();
            Assert.True(manager.BeginTransaction());
            Assert.True(manager.RunScript(server, Schema));
            Assert.True(manager.CommitTransaction());
            manager.CloseConnection();
            Assert.Equal("1.0", manager.GetIxlaTraDBVersion());

            manager = Database("RolledBack", "");
            server = manager.OpenConnection();
            manager.BeginTransaction();
            manager.RunScript(server, Schema);
            // After a failed script the commit must fail and nothing from Schema may remain, so
            // the version reads as empty.
            Assert.False(manager.RunScript(server, "SELECT * FROM Missing"));
            Assert.False(manager.CommitTransaction());
            manager.CloseConnection();
            Assert.Equal("", manager.GetIxlaTraDBVersion());

            server = manager.OpenConnection();
            manager.BeginTransaction();
            manager.RunScript(server, Schema);
            Assert.True(manager.RollbackTransaction());
            manager.CloseConnection();
            Assert.False(manager.ValidateIxlaTraDB());

            server = manager.OpenConnection();
            Assert.False(manager.RunScript(server, "SELECT * FROM Missing"));
            // Without a transaction, the error text still has to name the missing table.
            Assert.Contains("Missing", manager.MainException.Message);
        }

        [Fact]
        public void GetIxlaTraDBVersionReadsTheDBVersionRow()
        {
            DBManager manager = Database("Versioned", Schema);
            Assert.Equal("1.0", manager.GetIxlaTraDBVersion());
            manager.RunScript("DELETE FROM SETTINGS");
            // With no DBVersion row the version is empty and an error is stored.
            Assert.Equal("", manager.GetIxlaTraDBVersion());
            Assert.NotNull(manager.MainException);
        }

        [Fact]
        public void ValidateIxlaTraDBNeedsSettingsAndProject()
        {
            Assert.True(Database("Valid", Schema).ValidateIxlaTraDB());
            // SETTINGS alone must not pass validation.
            Assert.False(Database("NoProject", "CREATE TABLE SETTINGS (PARAMETER NVARCHAR(50), VALUE NVARCHAR(50))").ValidateIxlaTraDB());
        }
    }
}
