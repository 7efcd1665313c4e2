using System;
using System.Collections.Generic;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.MySqlServer;

namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// What the service last read from one MySQL or MariaDB server, kept per server and sent to
    /// the subscribers after each refresh.
    /// </summary>
    public class MySqlServerStatusResponse : ServerResponse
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
        public MySqlServerProperties Properties { get; set; }
        public Dictionary<MySqlPermissionType, bool> PermissionsDic { get; set; }
        public MySqlSessions Sessions { get; set; }
        public MySqlMetrics Metrics { get; set; }
        public HostOsMetrics HostOsMetrics { get; set; }
        public List<MySqlSysDatabase> MySqlSysDatabaseList { get; set; }
        public List<MySqlInnoDbMetric> InnoDbMetricList { get; set; }
        public List<MySqlStatusVariable> StatusVariableList { get; set; }
        public List<Alert> CurrentAlerts { get; set; } = new List<Alert>();
        public DateTime AlertsSnoozeTime { get; set; }

        /// <summary>
        /// The rolling average of each counter, by counter name (MySqlServerVm.RACountersDic).
        /// </summary>
        public Dictionary<string, double> CounterHourlyBaselines { get; set; }
    }
}
