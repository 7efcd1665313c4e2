using System;
using System.Threading.Tasks;
using MySqlConnector;

namespace priteZaCommon.Helpers
{
    /// <summary>
    /// Connection helpers for MySQL and MariaDB servers. A server is named "host" or "host:port"
    /// (port 3306 when none is given).
    /// </summary>
    public static class MySqlDataAccess
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public const uint DefaultPort = 3306;

        /// <summary>
        /// Opens a connection to the server and closes it again. Returns null when it opened,
        /// else the reason it did not.
        /// </summary>
        public static async Task<string> VerifyConnectionAsync(string serverName, string userName, string password)
        {
            try
            {
                using (var connection = new MySqlConnection(BuildConnectionString(serverName, userName, password)))
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Info("Could not connect to MySQL server " + serverName + ": " + ex.Message);
                return ex.Message;
            }
        }

        public static string BuildConnectionString(string serverName, string userName, string password)
        {
            string host;
            uint port;
            SplitServerName(serverName, out host, out port);
            var builder = new MySqlConnectionStringBuilder
            {
                Server = host,
                Port = port,
                UserID = userName ?? "",
                Password = password ?? "",
                // The monitoring takes part in no ambient transaction; under Mono a thread that
                // served a WCF call can carry a completed TransactionScope, on which enlisting
                // throws.
                AutoEnlist = false
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Splits "host:port" (or "host,port") into its host and port; a name without a valid
        /// port is all host, with DefaultPort.
        /// </summary>
        public static void SplitServerName(string serverName, out string host, out uint port)
        {
            host = (serverName ?? "").Trim();
            port = DefaultPort;
            int i = host.LastIndexOfAny(new[] { ':', ',' });
            uint parsed;
            if (i > 0 && host.IndexOf(':') == host.LastIndexOf(':')
                && uint.TryParse(host.Substring(i + 1), out parsed) && parsed > 0 && parsed <= 65535)
            {
                port = parsed;
                host = host.Substring(0, i).Trim();
            }
        }
    }
}
