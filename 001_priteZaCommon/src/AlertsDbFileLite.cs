using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// The alert history of the monitored servers, kept in the SQLite file alerts.db.
    /// </summary>
    public class AlertsDbFileLite : SqliteDbFile, IAlertDbFile
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string SchemaSql =
            "CREATE TABLE IF NOT EXISTS alerts (" +
            " id INTEGER PRIMARY KEY AUTOINCREMENT," +
            " unique_id TEXT," +
            " instance_name TEXT NOT NULL," +
            " instance_type INTEGER NOT NULL," +
            " started_time TEXT NOT NULL," +
            " description TEXT," +
            " comment TEXT);" +
            "CREATE INDEX IF NOT EXISTS ix_alerts_instance ON alerts (instance_name, instance_type, started_time);";

        /// <summary>
        /// Opens the file, creating it and its table when absent.
        /// </summary>
        public AlertsDbFileLite(string path) : base(path, SchemaSql)
        {
            logger.Info("Alerts file open: " + FilePath);
        }

        /// <summary>
        /// The alerts of every server.
        /// </summary>
        public Task<List<Alert>> GetAllAlertsHistory()
        {
            throw new NotImplementedException();
        }

        public Task<List<Alert>> GetAlertsHistory(string instanceName, InstanceType instanceType, DateTime? startTime, DateTime? endTime)
        {
            throw new NotImplementedException();
        }

        public void UpdateAlert(string instanceName, InstanceType instanceType, Alert alert)
        {
            throw new NotImplementedException();
        }

        public void ClearAllAlerts()
        {
            throw new NotImplementedException();
        }

        public void ClearAllAlerts(string instanceName)
        {
            throw new NotImplementedException();
        }
    }
}
