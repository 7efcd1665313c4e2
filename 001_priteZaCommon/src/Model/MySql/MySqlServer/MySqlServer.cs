using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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
            HostOsMetrics = new HostOsMetrics(host, osUserName, osPassword);
            SqlErrorManager = new SqlErrorManager();
            Properties = new MySqlServerProperties();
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
        /// The text of SHOW ENGINE INNODB STATUS.
        /// </summary>
        public Task<string> GetInnoDbStatus()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the monitoring login's privileges into PermissionsDic and returns them.
        /// </summary>
        public Task<Dictionary<MySqlPermissionType, bool>> GetPermissions()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads sys.schema_unused_indexes into UnusedIndexList.
        /// </summary>
        public Task GetUnusedIndexes()
        {
            throw new NotImplementedException();
        }
    }
}
