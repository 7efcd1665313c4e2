using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.Data.SqlClient;

namespace priteZaCommon
{
    /// <summary>
    /// Builds SQL Server connection strings and checks, before a server is added, that it can be
    /// reached and that the logon may read what the monitoring needs.
    /// </summary>
    public static class SqlDataAccess
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const int ConnectTimeoutSeconds = 10;
        private const int PermsQueryTimeoutSeconds = 10;

        /// <summary>
        /// The server permissions without which the monitoring queries fail.
        /// </summary>
        private static readonly string[] NecessaryServerPermissions = { "VIEW SERVER STATE", "VIEW ANY DATABASE" };

        /// <summary>
        /// The service's data folder, set once at start.
        /// </summary>
        public static string LocalAppDataFolder { get; set; }

        public static TelemetryClient AITelemetry { get; set; }

        /// <summary>
        /// A connection string for server. An empty user means Windows integrated security; an
        /// empty db leaves the logon's default database. The server certificate is trusted and
        /// the connect timeout is short.
        /// </summary>
        public static string CreateSqlConnectionString(string server, string user, string pw = null, string db = null)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                TrustServerCertificate = true,
                ConnectTimeout = ConnectTimeoutSeconds,
                ApplicationName = Helper.AppTitleSingleWord + " Server",
                // Mono's WCF leaves a completed TransactionScope on the threads it used, on which
                // enlisting would fail.
                Enlist = false
            };
            if (string.IsNullOrEmpty(user))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = user;
                builder.Password = pw ?? "";
            }
            if (!string.IsNullOrEmpty(db))
            {
                builder.InitialCatalog = db;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Opens a connection to server (integrated security when user is empty). Returns null
        /// when it opens, otherwise the error text.
        /// </summary>
        public static async Task<string> VerifySqlConnection(string server, string user = null, string pw = null)
        {
            return await TryOpenConnection(CreateSqlConnectionString(server, user, pw));
        }

        /// <summary>
        /// Opens a connection to the master database of an Azure SQL server with a SQL logon.
        /// Returns null when it opens, otherwise the error text.
        /// </summary>
        public static async Task<string> VerifyAzureConnection(string server, string user, string pw)
        {
            return await TryOpenConnection(CreateSqlConnectionString(server, user, pw, "master"));
        }

        /// <summary>
        /// Checks with HAS_PERMS_BY_NAME that the logon holds the server permissions the
        /// monitoring needs. Returns null when it does, otherwise the text naming the missing
        /// permissions, or the error text when the check could not run.
        /// </summary>
        public static string VerifyNecessarySqlPerms(string connectionString)
        {
            try
            {
                var missing = new List<string>();
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    foreach (var permission in NecessaryServerPermissions)
                    {
                        using (var command = new SqlCommand("SELECT HAS_PERMS_BY_NAME(NULL, NULL, @permission)", connection))
                        {
                            command.CommandTimeout = PermsQueryTimeoutSeconds;
                            command.Parameters.AddWithValue("@permission", permission);
                            var result = command.ExecuteScalar();
                            // 1 means granted; 0 means not granted, and NULL that the permission
                            // is unknown to this version.
                            if (result == null || result == DBNull.Value || Convert.ToInt32(result) != 1)
                            {
                                missing.Add(permission);
                            }
                        }
                    }
                }
                if (missing.Count == 0)
                {
                    return null;
                }
                return "The logon lacks the server permissions the monitoring needs: " + string.Join(", ", missing);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "VerifyNecessarySqlPerms");
                return ex.Message;
            }
        }

        /// <summary>
        /// Runs sql and returns its first result set. A failed connection or query throws.
        /// </summary>
        public static DataTable GetDataTable(string connectionString, string sql, int timeoutSecs, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = timeoutSecs;
                command.Parameters.AddRange(parameters);
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    var table = new DataTable();
                    table.Load(reader);
                    return table;
                }
            }
        }

        public static async Task<DataTable> GetDataTableAsync(string connectionString, string sql, int timeoutSecs, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = timeoutSecs;
                command.Parameters.AddRange(parameters);
                await connection.OpenAsync();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var table = new DataTable();
                    table.Load(reader);
                    return table;
                }
            }
        }

        /// <summary>
        /// Runs sql and returns every result set, one table each.
        /// </summary>
        public static async Task<DataSet> GetDataSetAsync(string connectionString, string sql, int timeoutSecs, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = timeoutSecs;
                command.Parameters.AddRange(parameters);
                await connection.OpenAsync();
                var dataSet = new DataSet();
                using (var adapter = new SqlDataAdapter(command))
                {
                    adapter.Fill(dataSet);
                }
                return dataSet;
            }
        }

        public static async Task<object> ExecuteScalarAsync(string connectionString, string sql, int timeoutSecs, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = timeoutSecs;
                command.Parameters.AddRange(parameters);
                await connection.OpenAsync();
                return await command.ExecuteScalarAsync();
            }
        }

        private static async Task<string> TryOpenConnection(string connectionString)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Info("Connection attempt failed: " + ex.Message);
                return ex.Message;
            }
        }
    }
}
