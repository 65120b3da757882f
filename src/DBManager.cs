/*
 * Manages SQL Server work: it lists servers on the network and the online databases of a server,
 * builds connection strings from the stored server, database and credential settings, and runs SQL
 * scripts either on a one-off connection or inside a shared SMO transaction. The transactional
 * path expects OpenConnection, then BeginTransaction, then RunScript(server, script) calls, then
 * CommitTransaction or RollbackTransaction, and finally CloseConnection, all sharing
 * transactionServer and transactionSqlConn. Errors are caught rather than thrown: each catch
 * stores the exception in MainException and the method reports failure through a false, empty or
 * null result. SearchServers polls EventThreadAborted so another thread can stop the listing
 * early.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using ManagementTools;
using System.Threading;

#endregion

namespace JalveNix
{
    class DBManager
    {
        #region Fields

        /// <summary>
        /// Enumerated by SearchServers; each string it yields is copied into SqlServers.
        /// </summary>
        private NetworkManagement.Servers servers = new NetworkManagement.Servers(NetworkManagement.ServerType.SQLServer);
        /// <summary>
        /// Only waited on here, never reset, so once another thread sets it every later
        /// ThreadWasAborted check returns true until someone calls Reset or assigns a new event.
        /// </summary>
        private ManualResetEvent eventThreadAborted = new ManualResetEvent(false);
        private List<string> sqlServers = new List<string>();
        private List<string> sqlDatabases = new List<string>();
        /// <summary>
        /// Shared by the transaction methods: OpenConnection sets this and transactionSqlConn,
        /// CloseConnection disconnects them, and Begin, Commit and Rollback return false without
        /// doing anything while this is null.
        /// </summary>
        private Server transactionServer = null;
        private SqlConnection transactionSqlConn = null;
        private string serverName = "";
        private string newDatabaseName = "";
        private string databaseName = "";
        /// <summary>
        /// When true the connection string asks for Windows credentials and saLogin and saPasword
        /// are left out of it.
        /// </summary>
        private bool windowsAuthentification = true;
        private string saLogin = "";
        private string saPasword = "";
        private string defaultUserName = "";
        private string defaultUserPassword = "";
        /// <summary>
        /// Holds the last caught error. No method here resets it, so a caller that checks it after
        /// a call should clear it through the setter first, or an older error can look like a new
        /// one.
        /// </summary>
        private Exception mainException = null;

        #endregion

        #region Properties

        public ManualResetEvent EventThreadAborted
        {
            get { return eventThreadAborted; }
            set { eventThreadAborted = value; }
        }

        public Exception MainException
        {
            get { return mainException; }
            set { mainException = value; }
        }

        public List<string> SqlServers
        {
            get { return sqlServers; }
        }

        public List<string> SqlDatabases
        {
            get { return sqlDatabases; }
        }

        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }

        public string NewDatabaseName
        {
            get { return newDatabaseName; }
            set { newDatabaseName = value; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        public bool WindowsAuthentification
        {
            get { return windowsAuthentification; }
            set { windowsAuthentification = value; }
        }

        public string SALogin
        {
            get { return saLogin; }
            set { saLogin = value; }
        }

        public string SAPasword
        {
            get { return saPasword; }
            set { saPasword = value; }
        }

        public string DefaultUserName
        {
            get { return defaultUserName; }
            set { defaultUserName = value; }
        }

        public string DefaultUserPassword
        {
            get { return defaultUserPassword; }
            set { defaultUserPassword = value; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Starts a transaction on the SMO connection made by OpenConnection; when there is no such
        /// connection it returns false and leaves MainException unchanged.
        /// </summary>
        public bool BeginTransaction()
        {
            bool started = false;
            try
            {
                if (transactionServer != null)
                {
                    transactionServer.ConnectionContext.BeginTransaction();
                    started = true;
                }
            }
            catch (Exception e)
            {
                mainException = e;
            }
            return started;
        }
        /// <summary>
        /// Returns true only when the commit call ran without throwing; a missing server gives
        /// false with no error recorded.
        /// </summary>
        public bool CommitTransaction()
        {
            bool committed = false;
            try
            {
                if (transactionServer != null)
                {
                    transactionServer.ConnectionContext.CommitTransaction();
                    committed = true;
                }
            }
            catch (Exception e)
            {
                mainException = e;
            }
            return committed;
        }
        /// <summary>
        /// Disconnects the SMO context, then closes the SqlConnection; transactionServer is set to
        /// null only when transactionSqlConn existed, and after that the transaction methods return
        /// false.
        /// </summary>
        public bool CloseConnection()
        {
            bool connected = false;
            try
            {
                if (transactionServer != null && transactionServer.ConnectionContext != null)
                {
                    transactionServer.ConnectionContext.Disconnect();
                }
                if (transactionSqlConn != null)
                {
                    transactionSqlConn.Close(); 
                    transactionServer = null;
                }
            }
            catch (Exception e)
            {
                mainException = e;
            }
            return connected;
        }
        /// <summary>
        /// Wraps a new SqlConnection for DatabaseName in an SMO Server without calling Open here.
        /// On an error both fields go back to null and null is returned, so callers should check
        /// the result before BeginTransaction.
        /// </summary>
        public Server OpenConnection()
        {
            try
            {
                transactionSqlConn = new SqlConnection(GetConnectionString(true));
                transactionServer = new Server(new ServerConnection(transactionSqlConn));
            }
            catch (Exception e)
            {
                mainException = e;
                transactionServer = null;
                transactionSqlConn = null;
            }
            return transactionServer;
        }
        /// <summary>
        /// Returns true only when the rollback ran, like BeginTransaction and CommitTransaction.
        /// </summary>
        public bool RollbackTransaction()
        {
            bool rollback = false;
            try
            {
                if (transactionServer != null)
                {
                    transactionServer.ConnectionContext.RollBackTransaction();
                    rollback = true;
                }
            }
            catch (Exception e)
            {
                mainException = e;
            }
            return rollback;
        }
        /// <summary>
        /// The caller owns the server and its transaction. On failure the open transaction is
        /// rolled back, so a later CommitTransaction has nothing left to commit; MainException
        /// keeps the script's error.
        /// </summary>
        public bool RunScript(Server server, string script)
        {
            bool executed = false;
            try
            {
                // Runs on the caller's connection context, so the script takes part in any
                // transaction begun on that context.
                server.ConnectionContext.ExecuteNonQuery(script);
                executed = true;
            }
            catch (Exception e)
            {
                mainException = e;
                try
                {
                    // server is null only when the caller passed null; ExecuteNonQuery has then
                    // already thrown and there is no transaction to roll back.
                    if(server != null)
                    {
                        server.ConnectionContext.RollBackTransaction();
                    }
                }
                catch (Exception)
                {
                    // No transaction was open, or the server had already rolled it back.
                }
            }
            return executed;
        }
        /// <summary>
        /// Uses its own connection to DatabaseName, opened and closed within this call, so the
        /// script is outside any transaction from BeginTransaction and a later RollbackTransaction
        /// does not undo it.
        /// </summary>
        public bool RunScript(string script)
        {
            bool executed = false;
            using (SqlConnection sqlConn = new SqlConnection(GetConnectionString(true)))
            {
                try
                {
                    sqlConn.Open();
                    // Create the Server object on the opened connection.
                    Server myServer = new Server(new ServerConnection(sqlConn));
                    myServer.ConnectionContext.ExecuteNonQuery(script);
                    executed = true;
                }
                catch (Exception e)
                {
                    mainException = e;
                }
                sqlConn.Close();
            }
            
            return executed;
        }
        /// <summary>
        /// Example: serverName "SRV", databaseName "Db", Windows authentication on and setDatabase
        /// true give "Data Source=SRV;Initial Catalog=Db;Integrated Security=True". With
        /// setDatabase false the Initial Catalog part is left out, so the connection opens in the
        /// login's default database.
        /// </summary>
        private string GetConnectionString(bool setDatabase)
        { 
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = serverName;
            if(setDatabase)
            {
                builder.InitialCatalog = databaseName;  
            }
            builder.IntegratedSecurity = windowsAuthentification;
            if(!windowsAuthentification)
            {
                builder.UserID = saLogin;
                builder.Password = saPasword;
            }           
            
            return builder.ToString();
        }
        /// <summary>
        /// Connects without a database so it works before DatabaseName is chosen; state = 0 keeps
        /// only databases that are ONLINE. The list is cleared first, so after an error it holds
        /// only the names read before the failure.
        /// </summary>
        public void PopulateDatabases()
        {
            try
            {
                sqlDatabases.Clear();
                using (SqlConnection connection = new SqlConnection(GetConnectionString(false)))
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand("select name from sys.databases DB where state = 0", connection);
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        sqlDatabases.Add(reader.GetString(0));
                        // Adds 10 ms per row, so 50 databases take about half a second longer.
                        System.Threading.Thread.Sleep(10);
                    }
                    connection.Close();
                }
            }
            catch (Exception e)
            {
                mainException = e;
            }
        }
        /// <summary>
        /// Rebuilds SqlServers from the network enumeration and checks for an abort after each add,
        /// so the name read just before the signal is kept and the loop then ends.
        /// </summary>
        public void SearchServers()
        {
            try
            {
                sqlServers.Clear();
                foreach (string strServer in servers)
                {
                    sqlServers.Add(strServer);
                    // Each pass sleeps 10 ms here and waits up to another 10 ms in
                    // ThreadWasAborted when no abort is signalled.
                    System.Threading.Thread.Sleep(10);
                    if (ThreadWasAborted())
                    {
                        break;
                    }    
                }
            }
            catch (Exception e)
            {
                mainException = e;
            }    
        }
        /// <summary>
        /// Returns true as soon as eventThreadAborted is set, or false after the 10 ms timeout;
        /// with a single handle WaitAll acts like a timed wait on that one event.
        /// </summary>
        private bool ThreadWasAborted()
        {
            ManualResetEvent[] events = new ManualResetEvent[1];
            events[0] = eventThreadAborted;
            return WaitHandle.WaitAll(events, 10, true);
        }
        /// <summary>
        /// Returns the DBVersion value from SETTINGS as text. If the row is missing, ExecuteScalar
        /// returns null, ToString throws, and the method returns an empty string with the error in
        /// MainException; a NULL VALUE comes back as DBNull, whose text is also empty.
        /// </summary>
        public string GetIxlaTraDBVersion()
        {
            string dbVersion = "";
            try
            {
                using (SqlConnection connection = new SqlConnection(GetConnectionString(true)))
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand("SELECT VALUE FROM SETTINGS WHERE PARAMETER='DBVersion'", connection);
                    dbVersion = cmd.ExecuteScalar().ToString();
                    connection.Close();
                }
            }
            catch (Exception e)
            {
                mainException = e;
            }
            return dbVersion;
        }
        /// <summary>
        /// Counts DatabaseName as valid only when the SETTINGS query and the Project query both run
        /// without error, which needs the tables and every listed column to exist. Rows are not
        /// checked: an empty Project table still gives true, since the flag is set once the reader
        /// opens.
        /// </summary>
        public bool ValidateIxlaTraDB()
        {
            bool isValidDB = false;
            try
            {
                using (SqlConnection connection = new SqlConnection(GetConnectionString(true)))
                {
                    connection.Open();
                    // get DBVersion from Settings table
                    using (SqlCommand cmd = new SqlCommand("SELECT VALUE FROM SETTINGS WHERE PARAMETER='DBVersion'", connection))
                    {
                        cmd.ExecuteScalar();
                    }
                    using (SqlCommand cmd = new SqlCommand("SELECT VALUE FROM SETTINGS WHERE PARAMETER='DBVersion'", connection))
                    {
                        cmd.ExecuteScalar();
                    }
                    // get Project
                    using (SqlCommand cmd = new SqlCommand("select TOP 1 Id,Name,BacklogPath,Start,Timestamp,HomePage,DefaultSprintLength from Project", connection))
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            isValidDB = true;
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception e)
            {
                mainException = e;
            }
            return isValidDB;
        }
        #endregion
    }
}
