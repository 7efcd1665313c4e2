using System;
using System.Collections.Generic;
using priteZaCommon.Model;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.PgServer;

namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// What the service last read from one PostgreSQL server, kept per server and sent to the
    /// subscribers after each refresh.
    /// </summary>
    public class PgServerStatusResponse : ServerResponse
    {
        public bool ServerFound { get; set; }
        public bool IsLicensed { get; set; }

        /// <summary>
        /// The account the service runs under.
        /// </summary>
        public string UserName { get; set; }
        public int RefreshInterval { get; set; }
        public string ErrorMessage { get; set; }
        public string SqlConnectionErrorMessage { get; set; }

        /// <summary>
        /// Set only when the server's error list changed in the last two minutes.
        /// </summary>
        public List<LoggedSqlError> LoggedSqlErrors { get; set; }
        public HostOsMetrics HostOsMetrics { get; set; }
        public PgServerPropertiesDto Properties { get; set; }
        public PgRoleDto PgRoleDto { get; set; }
        public List<PgStatDatabase> PgStatDatabaseList { get; set; }
        public List<PgStatActivity> PgStatActivityList { get; set; }
        public List<PgStatIo> PgStatIoList { get; set; }
        public List<PgStatReplication> PgStatReplicationList { get; set; }
        public PgBufferCacheSummary PgBufferCacheSummary { get; set; }
        public List<PgStatProgressVacuum> PgStatProgressVacuumList { get; set; }
        public List<PgWaitTypeByPid> PgWaitTypeByPidList { get; set; }
        public PgSessions Sessions { get; set; }
        public List<PgWait> Waits { get; set; }
        public bool HasPgStatStatements { get; set; }
        public bool HasPgShowPlans { get; set; }
        public List<PgExtension> PgExtensions { get; set; }
        public PgMetrics Metrics { get; set; }
        public List<Alert> CurrentAlerts { get; set; } = new List<Alert>();
        public DateTime AlertsSnoozeTime { get; set; }
    }
}
