// Stand-in for SMO's Server and ServerConnection (Microsoft.SqlServer.Management.Smo/Common): the served
// SMO packages only take Microsoft.Data.SqlClient connections. It runs scripts, split at GO lines, on the
// System.Data.SqlClient connection that it is given.
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        private SqlConnection connection;

        public ServerConnection(SqlConnection connection)
        {
            this.connection = connection;
        }

        public void BeginTransaction()
        {
            ExecuteNonQuery("BEGIN TRANSACTION");
        }

        public void CommitTransaction()
        {
            ExecuteNonQuery("COMMIT TRANSACTION");
        }

        public void RollBackTransaction()
        {
            ExecuteNonQuery("ROLLBACK TRANSACTION");
        }

        public void Disconnect()
        {
            connection.Close();
        }

        public void ExecuteNonQuery(string script)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    using (SqlCommand command = new SqlCommand(batch, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server(ServerConnection connectionContext)
        {
            ConnectionContext = connectionContext;
        }

        public ServerConnection ConnectionContext { get; }
    }
}
