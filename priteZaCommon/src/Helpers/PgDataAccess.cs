using System;
using System.Threading.Tasks;
using Npgsql;

namespace priteZaCommon.Helpers
{
    /// <summary>
    /// Connections to monitored PostgreSQL servers. A server name is "host", "host:port" or
    /// "host,port" ("[address]:port" for an IPv6 address with a port); without a port, 5432.
    /// Connections go to the maintenance database "postgres" and take no part in an ambient
    /// transaction (under Mono a WCF call can leave a completed one on its thread).
    /// </summary>
    public static class PgDataAccess
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public const int DefaultPort = 5432;
        public const string MaintenanceDatabase = "postgres";

        /// <summary>
        /// Splits a server name into host and port. A port is taken only when it is all digits
        /// after the last comma, after a single colon, or after "]:" of a bracketed address; any
        /// other name is all host, so an unbracketed IPv6 address is left whole.
        /// </summary>
        public static void SplitServerName(string server, out string host, out int port)
        {
            host = (server ?? "").Trim();
            port = DefaultPort;

            if (host.StartsWith("["))
            {
                int close = host.IndexOf(']');
                if (close < 0)
                    return;
                string rest = host.Substring(close + 1);
                host = host.Substring(1, close - 1);
                if (rest.StartsWith(":") || rest.StartsWith(","))
                    TryPort(rest.Substring(1), ref port);
                return;
            }

            int sep = host.LastIndexOf(',');
            if (sep < 0)
            {
                sep = host.IndexOf(':');
                if (sep != host.LastIndexOf(':'))
                    return;
            }
            if (sep >= 0 && TryPort(host.Substring(sep + 1), ref port))
                host = host.Substring(0, sep).Trim();
        }

        private static bool TryPort(string text, ref int port)
        {
            int p;
            text = text.Trim();
            if (text.Length == 0 || !int.TryParse(text, System.Globalization.NumberStyles.None, null, out p) || p < 1 || p > 65535)
                return false;
            port = p;
            return true;
        }

        public static string BuildConnectionString(string server, string userName, string password)
        {
            string host;
            int port;
            SplitServerName(server, out host, out port);
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = host,
                Port = port,
                Database = MaintenanceDatabase,
                Username = userName,
                Password = password,
                Enlist = false
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Opens and closes one connection. Returns null when it opened, else why it did not.
        /// </summary>
        public static async Task<string> VerifyConnectionAsync(string server, string userName, string password)
        {
            try
            {
                var builder = new NpgsqlConnectionStringBuilder(BuildConnectionString(server, userName, password))
                {
                    Pooling = false
                };
                using (var conn = new NpgsqlConnection(builder.ConnectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                }
                return null;
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    message += " " + inner.Message;
                logger.Info("PostgreSQL connection to " + server + " failed: " + message);
                return message;
            }
        }
    }
}
