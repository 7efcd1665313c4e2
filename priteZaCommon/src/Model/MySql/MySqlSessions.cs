using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace priteZaCommon.Model.MySql
{
    /// <summary>
    /// The sessions of a MySQL or MariaDB server. Also sent as it stands in the status response,
    /// so the connection string is kept in a non-public member that is never serialized.
    /// </summary>
    public class MySqlSessions
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public MySqlSessions()
        {
        }

        public MySqlSessions(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        /// <summary>
        /// The connections of the server at the last sample (all of them with the PROCESS
        /// privilege, else the login's own).
        /// </summary>
        public List<MySqlSession> SessionList { get; set; } = new List<MySqlSession>();

        /// <summary>
        /// Reads information_schema.PROCESSLIST into SessionList on an open connection.
        /// </summary>
        public async Task Refresh(MySqlConnection connection, int commandTimeout)
        {
            var sessions = await connection.QueryAsync<MySqlSession>(
                "SELECT ID AS Id, USER AS User, HOST AS Host, DB AS Db, COMMAND AS Command, CAST(TIME AS SIGNED) AS Time, " +
                "STATE AS State, INFO AS Info FROM information_schema.PROCESSLIST ORDER BY ID",
                commandTimeout: commandTimeout).ConfigureAwait(false);
            SessionList = sessions.ToList();
        }

        /// <summary>
        /// Reads the plan of the session's running statement into its QueryPlan and returns it:
        /// SHOW EXPLAIN FOR on MariaDB, EXPLAIN FOR CONNECTION on MySQL, one line per row of the
        /// plan, the columns tab-separated after a heading line.
        /// </summary>
        public async Task<MySqlSession> GetQueryPlan(MySqlSession session)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string sql = connection.ServerVersion.IndexOf("MariaDB", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "SHOW EXPLAIN FOR @id"
                    : "EXPLAIN FOR CONNECTION @id";
                using (var command = new MySqlCommand(sql, connection))
                {
                    command.Parameters.AddWithValue("@id", session.Id);
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        var plan = new StringBuilder();
                        var names = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                            names[i] = reader.GetName(i);
                        plan.AppendLine(string.Join("\t", names));
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            var values = new string[reader.FieldCount];
                            for (int i = 0; i < reader.FieldCount; i++)
                                values[i] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i));
                            plan.AppendLine(string.Join("\t", values));
                        }
                        session.QueryPlan = plan.ToString();
                    }
                }
            }
            return session;
        }

        /// <summary>
        /// Kills the connection; returns the outcome as text for the client.
        /// </summary>
        public async Task<string> KillSession(int connectionId)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    await connection.ExecuteAsync("KILL @id", new { id = connectionId }).ConfigureAwait(false);
                }
                logger.Info("Killed MySQL session " + connectionId);
                return "Session " + connectionId + " killed. ";
            }
            catch (Exception ex)
            {
                logger.Warn("Could not kill MySQL session " + connectionId + ": " + ex.Message);
                return "Session " + connectionId + " not killed: " + ex.Message + " ";
            }
        }
    }
}
