// The library's example: what a set-up front end does with DBManager.
// Arguments: SERVER LOGIN PASSWORD [DATABASE [SCRIPT...]]; an empty LOGIN means Windows authentication.
using System;
using System.IO;
using Microsoft.SqlServer.Management.Smo;

namespace JalveNix
{
    class Program
    {
        /// <summary>
        /// Runs the steps in the order a front end would: list servers, list the databases of
        /// args[0], create args[3] when it is absent, run the remaining scripts in one transaction,
        /// then validate the database and read its version. Every call goes through Report, so each
        /// stored error is printed once.
        /// </summary>
        static void Main(string[] args)
        {
            DBManager manager = new DBManager();
            manager.SearchServers();
            Report(manager, true);
            foreach (string server in manager.SqlServers)
            {
                Console.WriteLine("Server: " + server);
            }
            manager.ServerName = args[0];
            manager.WindowsAuthentification = args[1] == "";
            manager.SALogin = args[1];
            manager.SAPasword = args[2];
            manager.PopulateDatabases();
            Report(manager, true);
            foreach (string database in manager.SqlDatabases)
            {
                Console.WriteLine("Database: " + database);
            }
            if (args.Length < 4)
            {
                return;
            }
            if (!manager.SqlDatabases.Contains(args[3]))
            {
                manager.NewDatabaseName = args[3];
                // This RunScript overload takes no Server, so it runs outside the transaction
                // below; doubling each ] keeps a name such as A]B inside the brackets as [A]]B].
                Report(manager, manager.RunScript("CREATE DATABASE [" + manager.NewDatabaseName.Replace("]", "]]") + "]"));
            }
            manager.DatabaseName = args[3];
            Server transactionServer = manager.OpenConnection();
            // && skips BeginTransaction when OpenConnection gave null, so the scripts run only
            // inside an open transaction.
            if (Report(manager, transactionServer != null && manager.BeginTransaction()))
            {
                bool succeeded = true;
                // Stops at the first failing script; succeeded stays false and the commit below is
                // skipped.
                for (int i = 4; i < args.Length && succeeded; i++)
                {
                    succeeded = Report(manager, manager.RunScript(transactionServer, File.ReadAllText(args[i])));
                }
                if (succeeded)
                {
                    Report(manager, manager.CommitTransaction());
                }
            }
            // Reached whether the transaction was committed, skipped or never begun.
            manager.CloseConnection();
            Report(manager, true);
            Console.WriteLine("Valid: " + Report(manager, manager.ValidateIxlaTraDB()));
            string version = manager.GetIxlaTraDBVersion();
            Report(manager, true);
            Console.WriteLine("Version: " + version);
        }

        // Prints and clears MainException; returns whether the call succeeded.
        static bool Report(DBManager manager, bool succeeded)
        {
            if (manager.MainException == null)
            {
                return succeeded;
            }
            Console.WriteLine("Error: " + manager.MainException.Message);
            manager.MainException = null;
            return false;
        }
    }
}
