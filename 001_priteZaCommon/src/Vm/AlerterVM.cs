using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// The alerting of one monitored server: its triggers, its current alerts, its alert history
    /// in alerts.db and its snooze.
    /// </summary>
    public class AlerterVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _instanceName;
        private readonly InstanceType _instanceType;
        private readonly string _appDataFolder;

        /// <summary>
        /// Opens alerts.db in appDataFolder; when it cannot be opened, the error is logged and
        /// AlertsDb stays null.
        /// </summary>
        public AlerterVM(string instanceName, InstanceType instanceType, string appDataFolder)
        {
            _instanceName = instanceName;
            _instanceType = instanceType;
            _appDataFolder = appDataFolder;
            Alerts = new Alerts();
            Triggers = new Triggers();
            try
            {
                AlertsDb = new AlertsDbFileLite(appDataFolder + "\\alerts.db");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not open the alerts file for " + instanceName);
            }
        }

        public Alerts Alerts { get; private set; }

        public Triggers Triggers { get; private set; }

        public IAlertDbFile AlertsDb { get; private set; }

        /// <summary>
        /// No alert is sent before this time.
        /// </summary>
        public DateTime SnoozeEndDt { get; set; }

        /// <summary>
        /// Reloads Triggers with this server's triggers from trig.db.
        /// </summary>
        public Task RefreshTriggersFromDb(string instanceName, InstanceType instanceType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Replaces this server's triggers with copies of the source server's.
        /// </summary>
        public Task CopyLocalConfigFromServer(string sourceInstanceName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Replaces the triggers of each target server with copies of this server's.
        /// </summary>
        public Task CopyLocalConfigToServers(List<string> targetInstanceNames)
        {
            throw new NotImplementedException();
        }
    }
}
