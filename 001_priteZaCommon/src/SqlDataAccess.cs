using System;
using System.Collections.Generic;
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
                ApplicationName = Helper.AppTitleSingleWord + " Server"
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
