using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// The alert history of the monitored servers, kept in the SQLite file alerts.db: each alert
    /// whole as JSON, under its server and start time.
    /// </summary>
    public class AlertsDbFileLite : SqliteDbFile, IAlertDbFile
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private const string SchemaSql =
            "CREATE TABLE IF NOT EXISTS alerts (" +
            " id INTEGER PRIMARY KEY AUTOINCREMENT," +
            " unique_id TEXT NOT NULL UNIQUE," +
            " instance_name TEXT NOT NULL," +
            " instance_type INTEGER NOT NULL," +
            " started_time TEXT NOT NULL," +
            " alert_json TEXT NOT NULL);" +
            "CREATE INDEX IF NOT EXISTS ix_alerts_instance ON alerts (instance_name, instance_type, started_time);";

        /// <summary>
        /// Opens the file, creating it and its table when absent.
        /// </summary>
        public AlertsDbFileLite(string path) : base(path, SchemaSql)
        {
            logger.Info("Alerts file open: " + FilePath);
        }

        /// <summary>
        /// Raised after UpdateAlert has written an alert.
        /// </summary>
        public event EventHandler<Alert> AlertUpdated;

        /// <summary>
        /// The alerts of every server.
        /// </summary>
        public async Task<List<Alert>> GetAllAlertsHistory()
        {
            using (var conn = OpenConnection())
            {
                var rows = await conn.QueryAsync<string>("SELECT alert_json FROM alerts ORDER BY started_time");
                return rows.Select(JsonConvert.DeserializeObject<Alert>).ToList();
            }
        }

        public async Task<List<Alert>> GetAlertsHistory(string instanceName, InstanceType instanceType, DateTime? startTime, DateTime? endTime)
        {
            using (var conn = OpenConnection())
            {
                var rows = await conn.QueryAsync<string>(
                    "SELECT alert_json FROM alerts WHERE instance_name = @instanceName AND instance_type = @instanceType" +
                    " AND (@startTime IS NULL OR started_time >= @startTime) AND (@endTime IS NULL OR started_time <= @endTime) ORDER BY started_time",
                    new { instanceName, instanceType = (int)instanceType, startTime = startTime?.ToString(TimeFormat), endTime = endTime?.ToString(TimeFormat) });
                return rows.Select(JsonConvert.DeserializeObject<Alert>).ToList();
            }
        }

        /// <summary>
        /// Adds a newly raised alert to the history.
        /// </summary>
        public void AddAlert(string instanceName, InstanceType instanceType, Alert alert)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute("INSERT INTO alerts (unique_id, instance_name, instance_type, started_time, alert_json) VALUES (@uniqueId, @instanceName, @instanceType, @startedTime, @json)",
                    new { uniqueId = alert.UniqueId, instanceName, instanceType = (int)instanceType, startedTime = alert.StartedTime.ToString(TimeFormat), json = JsonConvert.SerializeObject(alert) });
            }
        }

        /// <summary>
        /// Replaces the stored alert of the same UniqueId with this one; an alert no longer in the
        /// history stays out of it.
        /// </summary>
        public void UpdateAlert(string instanceName, InstanceType instanceType, Alert alert)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute("UPDATE alerts SET alert_json = @json WHERE unique_id = @uniqueId AND instance_name = @instanceName AND instance_type = @instanceType",
                    new { json = JsonConvert.SerializeObject(alert), uniqueId = alert.UniqueId, instanceName, instanceType = (int)instanceType });
            }
            AlertUpdated?.Invoke(this, alert);
        }

        public void ClearAllAlerts()
        {
            using (var conn = OpenConnection())
            {
                conn.Execute("DELETE FROM alerts");
            }
        }

        public void ClearAllAlerts(string instanceName)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute("DELETE FROM alerts WHERE instance_name = @instanceName", new { instanceName });
            }
        }
    }
}
