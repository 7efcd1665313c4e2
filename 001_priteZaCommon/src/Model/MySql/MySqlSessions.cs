using System;
using System.Threading.Tasks;

namespace priteZaCommon.Model.MySql
{
    /// <summary>
    /// The sessions of a MySQL or MariaDB server. Also sent as it stands in the status response,
    /// so the connection string is kept in a non-public member that is never serialized.
    /// </summary>
    public class MySqlSessions
    {
        public MySqlSessions()
        {
        }

        public MySqlSessions(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        /// <summary>
        /// Reads the plan of the session's running statement into its QueryPlan and returns it.
        /// </summary>
        public Task<MySqlSession> GetQueryPlan(MySqlSession session)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Kills the connection; returns the outcome as text for the client.
        /// </summary>
        public Task<string> KillSession(int connectionId)
        {
            throw new NotImplementedException();
        }
    }
}
