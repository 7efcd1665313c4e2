/*
 * Samples a MySQL or MariaDB server over a single connection. Refresh runs the steps in a fixed
 * order: it first reads the login's privileges, then the server properties and the global status,
 * and only then the other reads. Later steps depend on earlier ones: the deadlock read needs
 * PROCESS from PermissionsDic, and the OS metrics are skipped when Properties marks the server as
 * RDS. ReadStatus keeps the previous status sample and its time so that the next call can turn
 * counter differences into rates. AddLatestDeadlock gathers distinct deadlock reports across
 * samples into DeadLockList.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Helpers;
using priteZaCommon.Model.MySql.SysViews;

namespace priteZaCommon.Model.MySql.MySqlServer
{
    /// <summary>
    /// A monitored MySQL or MariaDB server and what was last read from it. The class shares its
    /// name with its namespace (as the service imports it), so code in priteZaCommon.Model.MySql
    /// must name it MySqlServer.MySqlServer.
    /// </summary>
    public class MySqlServer : Server
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The domain of the endpoints of AWS RDS instances ("id.xxxx.region.rds.amazonaws.com").
        /// </summary>
        public const string RdsEndpointDomain = ".rds.amazonaws.com";

        /// <summary>
        /// Captures, lazily and across lines, the text between the dashed line under the LATEST
        /// DETECTED DEADLOCK heading and the dashed line above TRANSACTIONS.
        /// </summary>
        private static readonly Regex DeadlockSection = new Regex(
            @"LATEST DETECTED DEADLOCK\r?\n-+\r?\n(?<report>.*?)\r?\n-+\r?\nTRANSACTIONS\r?\n", RegexOptions.Singleline);

        /// <summary>
        /// The host without its port; the RDS checks use it.
        /// </summary>
        private readonly string _host;

        /// <summary>
        /// The status counters of the previous sample and when it was taken, for the rates.
        /// </summary>
        private Dictionary<string, string> _lastStatus;
        /// <summary>
        /// Holds DateTime.MinValue until the first sample; the null _lastStatus keeps that first
        /// sample from computing rates.
        /// </summary>
        private DateTime _lastSampleTime;

        /// <param name="name">"host" or "host:port" (see MySqlDataAccess.SplitServerName).</param>
        /// <param name="osUserName">OS login of the server's host, for its OS metrics ("" when none).</param>
        public MySqlServer(string name, string userName, string password, string osUserName, string osPassword,
            int refreshIntervalSecs)
        {
            Name = name;
            DisplayName = name;
            RefreshIntervalSecs = refreshIntervalSecs;
            ConnectionString = MySqlDataAccess.BuildConnectionString(name, userName, password);

            string host;
            uint port;
            MySqlDataAccess.SplitServerName(name, out host, out port);
            _host = host;
            HostOsMetrics = new HostOsMetrics(host, osUserName, osPassword);
            SqlErrorManager = new SqlErrorManager();
            // This first guess at IsRds uses only the host name; ReadProperties replaces the whole
            // object on each Refresh.
            Properties = new MySqlServerProperties { IsRds = IsRdsEndpoint(host) };
            Sessions = new MySqlSessions(ConnectionString);
            Queries = new MySqlQueries(ConnectionString);
            SysViews = new MySqlSysViews(ConnectionString);
        }

        public string DisplayName { get; set; }
        public bool IsConnected { get; set; }
        public int RefreshIntervalSecs { get; set; }

        /// <summary>
        /// Why the last connection attempt failed; null after a successful one.
        /// </summary>
        public string SqlConnectionErrorMessage { get; set; }

        public HostOsMetrics HostOsMetrics { get; set; }
        public SqlErrorManager SqlErrorManager { get; set; }
        public MySqlServerProperties Properties { get; set; }
        public MySqlSessions Sessions { get; set; }
        public MySqlQueries Queries { get; set; }
        public MySqlSysViews SysViews { get; set; }
        public MySqlMetrics Metrics { get; set; }

        /// <summary>
        /// The monitoring login's privileges, as GetPermissions last read them.
        /// </summary>
        public Dictionary<MySqlPermissionType, bool> PermissionsDic { get; set; } = new Dictionary<MySqlPermissionType, bool>();
        public List<MySqlSysDatabase> MySqlSysDatabaseList { get; set; } = new List<MySqlSysDatabase>();
        public List<MySqlInnoDbMetric> InnoDbMetricList { get; set; } = new List<MySqlInnoDbMetric>();
        public List<MySqlStatusVariable> StatusVariableList { get; set; } = new List<MySqlStatusVariable>();

        /// <summary>
        /// The deadlocks gathered by the samples so far.
        /// </summary>
        public List<MySqlDeadlock> DeadLockList { get; set; } = new List<MySqlDeadlock>();

        /// <summary>
        /// Filled by GetUnusedIndexes.
        /// </summary>
        public List<MySqlIndex> UnusedIndexList { get; set; } = new List<MySqlIndex>();

        /// <summary>
        /// True for the endpoint of an AWS RDS instance.
        /// </summary>
        public static bool IsRdsEndpoint(string host)
        {
            // A null host gives false; the suffix match ignores case, e.g.
            // "db1.abc.eu-west-1.rds.amazonaws.com" gives true.
            return host != null && host.EndsWith(RdsEndpointDomain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Samples the server: the login's privileges, its properties, status counters and the
        /// metrics derived from them, the InnoDB counters, databases, sessions and, with the
        /// PROCESS privilege, a new deadlock; then the host's OS metrics unless it is an RDS
        /// instance. Throws when the server cannot be read; a failed connection is also kept in
        /// SqlConnectionErrorMessage.
        /// </summary>
        public async Task Refresh(int queryTimeoutSeconds)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                try
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The failure is recorded for display and then rethrown, so the caller still
                    // sees it.
                    IsConnected = false;
                    SqlConnectionErrorMessage = ex.Message;
                    throw;
                }
                IsConnected = true;
                SqlConnectionErrorMessage = null;

                // Privileges must be read first, because the deadlock step below decides on
                // PermissionsDic.
                await ReadPermissions(connection, queryTimeoutSeconds).ConfigureAwait(false);
                await ReadProperties(connection, queryTimeoutSeconds).ConfigureAwait(false);
                await ReadStatus(connection, queryTimeoutSeconds).ConfigureAwait(false);

                // Only InnoDB counters that are currently enabled are read.
                InnoDbMetricList = (await connection.QueryAsync<MySqlInnoDbMetric>(
                    "SELECT NAME AS Name, SUBSYSTEM AS Subsystem, COUNT AS Count, TYPE AS Type, COMMENT AS Comment " +
                    "FROM information_schema.INNODB_METRICS WHERE TIME_ENABLED IS NOT NULL AND TIME_DISABLED IS NULL",
                    commandTimeout: queryTimeoutSeconds).ConfigureAwait(false)).ToList();

                // The LEFT JOIN lists schemas that have no tables, with zero counts and sizes.
                MySqlSysDatabaseList = (await connection.QueryAsync<MySqlSysDatabase>(
                    "SELECT s.SCHEMA_NAME AS Name, s.DEFAULT_CHARACTER_SET_NAME AS CharacterSet, COUNT(t.TABLE_NAME) AS TableCount, " +
                    "CAST(COALESCE(SUM(t.DATA_LENGTH), 0) AS SIGNED) AS DataBytes, CAST(COALESCE(SUM(t.INDEX_LENGTH), 0) AS SIGNED) AS IndexBytes " +
                    "FROM information_schema.SCHEMATA s LEFT JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = s.SCHEMA_NAME " +
                    "GROUP BY s.SCHEMA_NAME, s.DEFAULT_CHARACTER_SET_NAME ORDER BY s.SCHEMA_NAME",
                    commandTimeout: queryTimeoutSeconds).ConfigureAwait(false)).ToList();

                await Sessions.Refresh(connection, queryTimeoutSeconds).ConfigureAwait(false);

                bool hasProcess;
                // A missing Process entry counts the same as no privilege.
                if (PermissionsDic.TryGetValue(MySqlPermissionType.Process, out hasProcess) && hasProcess)
                    AddLatestDeadlock(await ReadInnoDbStatus(connection, queryTimeoutSeconds).ConfigureAwait(false));
            }

            // Runs after the database connection is disposed, and relies on the IsRds value that
            // ReadProperties just set.
            if (!Properties.IsRds)
                await HostOsMetrics.Refresh().ConfigureAwait(false);
        }

        private async Task ReadProperties(MySqlConnection connection, int timeout)
        {
            var properties = await connection.QueryFirstAsync<MySqlServerProperties>(
                "SELECT @@version AS Version, @@version_comment AS VersionComment, @@hostname AS HostName, @@basedir AS BaseDir, " +
                "@@datadir AS DataDir, @@max_connections AS MaxConnections, @@innodb_buffer_pool_size AS InnoDbBufferPoolSize, " +
                "@@performance_schema = 1 AS PerformanceSchema, @@read_only = 1 AS ReadOnly",
                commandTimeout: timeout).ConfigureAwait(false);
            // Counts as RDS when either the host is an RDS endpoint or the server's base directory
            // starts with /rdsdbbin.
            properties.IsRds = IsRdsEndpoint(_host)
                || (properties.BaseDir ?? "").StartsWith("/rdsdbbin", StringComparison.OrdinalIgnoreCase);
            Properties = properties;
        }

        private async Task ReadStatus(MySqlConnection connection, int timeout)
        {
            var rows = await connection.QueryAsync("SHOW GLOBAL STATUS", commandTimeout: timeout).ConfigureAwait(false);
            // Each SHOW GLOBAL STATUS row has two columns, so the first value is the variable name
            // and the last is its value.
            var list = rows.Select(r => (IDictionary<string, object>)r)
                .Select(r => new MySqlStatusVariable { Name = Convert.ToString(r.Values.First()), Value = Convert.ToString(r.Values.Last()) })
                .ToList();
            // Names are matched ignoring case; a repeated name keeps its last value.
            var status = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (MySqlStatusVariable v in list)
                status[v.Name] = v.Value;
            DateTime now = DateTime.Now;

            var metrics = new MySqlMetrics
            {
                SampleTime = now,
                UptimeSecs = Counter(status, "Uptime"),
                ThreadsConnected = Counter(status, "Threads_connected"),
                ThreadsRunning = Counter(status, "Threads_running"),
                BufferPoolHitPc = 100
            };
            // Rates are per second of wall time since the previous sample.
            double secs = (now - _lastSampleTime).TotalSeconds;
            // A lower Uptime than last time means the server restarted and its counters reset, so
            // the deltas would be wrong and the rates are skipped.
            if (_lastStatus != null && secs > 0 && metrics.UptimeSecs >= Counter(_lastStatus, "Uptime"))
            {
                // E.g. Questions going from 1000 to 1600 over 60 seconds gives 10 queries per
                // second.
                metrics.QueriesPerSec = Delta(status, "Questions") / secs;
                metrics.SlowQueriesPerSec = Delta(status, "Slow_queries") / secs;
                metrics.BytesReceivedPerSec = Delta(status, "Bytes_received") / secs;
                metrics.BytesSentPerSec = Delta(status, "Bytes_sent") / secs;
                double requests = Delta(status, "Innodb_buffer_pool_read_requests");
                // E.g. 10000 read requests and 50 disk reads since the last sample give 100 * (1 -
                // 50 / 10000) = 99.5; with no requests the value stays at 100.
                if (requests > 0)
                    metrics.BufferPoolHitPc = 100.0 * (1 - Delta(status, "Innodb_buffer_pool_reads") / requests);
            }

            // The baseline moves on every sample, even when the rates were skipped, so the sample
            // after a restart measures from this one.
            StatusVariableList = list;
            Metrics = metrics;
            _lastStatus = status;
            _lastSampleTime = now;
        }

        /// <summary>
        /// A missing or non-integer value counts as 0.
        /// </summary>
        private static long Counter(Dictionary<string, string> status, string name)
        {
            string value;
            long counter;
            return status.TryGetValue(name, out value) && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out counter)
                ? counter
                : 0;
        }

        /// <summary>
        /// Call only when _lastStatus is set.
        /// </summary>
        private double Delta(Dictionary<string, string> status, string name)
        {
            return Counter(status, name) - Counter(_lastStatus, name);
        }

        private static async Task<string> ReadInnoDbStatus(MySqlConnection connection, int timeout)
        {
            // The status text is in the row's Status column.
            var row = (IDictionary<string, object>)await connection.QueryFirstAsync("SHOW ENGINE INNODB STATUS", commandTimeout: timeout)
                .ConfigureAwait(false);
            return Convert.ToString(row["Status"]);
        }

        /// <summary>
        /// Adds the LATEST DETECTED DEADLOCK section of the InnoDB status to DeadLockList unless
        /// that deadlock is already there.
        /// </summary>
        private void AddLatestDeadlock(string innoDbStatus)
        {
            // A null status text is treated as empty, which does not match, so nothing is added.
            Match match = DeadlockSection.Match(innoDbStatus ?? "");
            if (!match.Success)
                return;
            string report = match.Groups["report"].Value;
            // InnoDB reports only the latest deadlock, and every sample sees that section again
            // until a newer deadlock replaces it, so identical report text is skipped.
            if (DeadLockList.Any(d => d.Report == report))
                return;
            DateTime detected;
            // The report begins with a timestamp 19 characters long; when parsing fails, detected
            // is left as DateTime.MinValue.
            DateTime.TryParseExact(report.Length >= 19 ? report.Substring(0, 19) : report, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out detected);
            // A new list is assigned instead of adding to the old one, so any code holding the
            // previous list sees it unchanged.
            DeadLockList = DeadLockList.Concat(new[] { new MySqlDeadlock { DetectedTime = detected, Report = report } }).ToList();
            logger.Info(Name + ": deadlock detected at " + detected.ToString("s"));
        }

        /// <summary>
        /// The text of SHOW ENGINE INNODB STATUS.
        /// </summary>
        public async Task<string> GetInnoDbStatus()
        {
            // Uses a fixed 30-second timeout; Dapper opens the closed connection for the query.
            using (var connection = new MySqlConnection(ConnectionString))
            {
                return await ReadInnoDbStatus(connection, 30).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads the monitoring login's privileges into PermissionsDic and returns them.
        /// </summary>
        public async Task<Dictionary<MySqlPermissionType, bool>> GetPermissions()
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                // Dapper opens the closed connection for each query with the same fixed 30-second
                // timeout.
                await ReadPermissions(connection, 30).ConfigureAwait(false);
            }
            return PermissionsDic;
        }

        /// <summary>
        /// Reads the login's global and schema privileges from information_schema. A schema
        /// privilege counts for the schema it names.
        /// </summary>
        private async Task ReadPermissions(MySqlConnection connection, int timeout)
        {
            // CURRENT_USER() returns user@host; splitting at the last '@' keeps any '@' in the
            // user name, e.g. "monitor@%" becomes "'monitor'@'%'", the quoted form that
            // information_schema stores in GRANTEE.
            string currentUser = await connection.ExecuteScalarAsync<string>("SELECT CURRENT_USER()", commandTimeout: timeout)
                .ConfigureAwait(false);
            int at = currentUser.LastIndexOf('@');
            string grantee = "'" + currentUser.Substring(0, at) + "'@'" + currentUser.Substring(at + 1) + "'";
            // The aliases Item1 and Item2 let Dapper fill each Tuple; global privileges get an
            // empty schema so both sets have the same shape.
            var privileges = (await connection.QueryAsync<Tuple<string, string>>(
                "SELECT PRIVILEGE_TYPE AS Item1, '' AS Item2 FROM information_schema.USER_PRIVILEGES WHERE GRANTEE = @grantee " +
                "UNION ALL SELECT PRIVILEGE_TYPE, TABLE_SCHEMA FROM information_schema.SCHEMA_PRIVILEGES WHERE GRANTEE = @grantee",
                new { grantee }, commandTimeout: timeout).ConfigureAwait(false)).ToList();

            // A global privilege (empty schema) matches any schema. A schema privilege matches
            // once backslashes are removed from its name, so an escaped name such as
            // performance\_schema still matches. A null schema matches only global privileges, so
            // PROCESS and SUPER count only when granted globally.
            Func<string, string, bool> has = (privilege, schema) => privileges.Any(p =>
                p.Item1.Equals(privilege, StringComparison.OrdinalIgnoreCase) && (p.Item2 == "" || p.Item2.Replace("\\", "") == schema));
            PermissionsDic = new Dictionary<MySqlPermissionType, bool>
            {
                { MySqlPermissionType.Process, has("PROCESS", null) },
                { MySqlPermissionType.Super, has("SUPER", null) },
                { MySqlPermissionType.SelectPerformanceSchema, has("SELECT", "performance_schema") },
                { MySqlPermissionType.SelectSys, has("SELECT", "sys") }
            };
        }

        /// <summary>
        /// Reads sys.schema_unused_indexes into UnusedIndexList.
        /// </summary>
        public async Task GetUnusedIndexes()
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                // Dapper opens the closed connection; the list is replaced only when the query
                // succeeds.
                UnusedIndexList = (await connection.QueryAsync<MySqlIndex>(
                    "SELECT object_schema AS ObjectSchema, object_name AS ObjectName, index_name AS IndexName " +
                    "FROM sys.schema_unused_indexes").ConfigureAwait(false)).ToList();
            }
        }
    }
}
