using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Helpers;

namespace priteZaCommon.Model.Pg.PgServer
{
    /// <summary>
    /// A monitored PostgreSQL server and what was last read from it. The class shares its name
    /// with its namespace (as the service imports it), so code in priteZaCommon.Model.Pg must
    /// name it PgServer.PgServer.
    /// </summary>
    public class PgServer : Server
    {
        public PgServer(string name, string userName, string password, string osUserName, string osPassword,
            int refreshIntervalSecs)
        {
            Name = name;
            DisplayName = name;
            RefreshIntervalSecs = refreshIntervalSecs;
            ConnectionString = PgDataAccess.BuildConnectionString(name, userName, password);

            string host;
            int port;
            PgDataAccess.SplitServerName(name, out host, out port);
            HostOsMetrics = new HostOsMetrics(host, osUserName, osPassword);
            SqlErrorManager = new SqlErrorManager();
            Properties = new PgServerPropertiesDto();
            Sessions = new PgSessions(ConnectionString);
            ServerLog = new PgServerLog(ConnectionString);
            Queries = new PgQueries(ConnectionString);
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
        public PgServerPropertiesDto Properties { get; set; }
        public PgSessions Sessions { get; set; }
        public PgServerLog ServerLog { get; set; }
        public PgQueries Queries { get; set; }

        public PgRoleDto PgRoleDto { get; set; }
        public List<PgSettings> PgSettingsList { get; set; } = new List<PgSettings>();
        public List<PgStatDatabase> PgStatDatabaseList { get; set; } = new List<PgStatDatabase>();
        public List<PgStatIo> PgStatIoList { get; set; } = new List<PgStatIo>();
        public List<PgStatReplication> PgStatReplicationList { get; set; } = new List<PgStatReplication>();
        public PgBufferCacheSummary PgBufferCacheSummary { get; set; }
        public List<PgStatProgressVacuum> PgStatProgressVacuumList { get; set; } = new List<PgStatProgressVacuum>();
        public List<PgWaitTypeByPid> PgWaitTypeByPidList { get; set; } = new List<PgWaitTypeByPid>();
        public List<PgWait> Waits { get; set; } = new List<PgWait>();
        public PgMetrics Metrics { get; set; }

        /// <summary>
        /// True when the pg_stat_statements extension is installed.
        /// </summary>
        public bool HasPgStatStatements { get; set; }

        /// <summary>
        /// True when the pg_show_plans extension is installed.
        /// </summary>
        public bool HasPgShowPlans { get; set; }

        public List<PgExtension> PgExtensions { get; set; } = new List<PgExtension>();

        /// <summary>
        /// Reads the permissions of the monitoring login's role.
        /// </summary>
        public Task<PgRoleDto> GetPermissions()
        {
            throw new NotImplementedException();
        }
    }
}
