using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// The alerts of one monitored server: those shown now, those whose changes still have to be
    /// written to the alert history, and the failures to send them.
    /// </summary>
    public class Alerts
    {
        public List<Alert> CurrentDisplayedAlerts { get; set; } = new List<Alert>();
        public List<Alert> AlertsToUpdateInDb { get; set; } = new List<Alert>();
        public List<AlertSendingError> AlertSendingErrors { get; set; } = new List<AlertSendingError>();
    }
}
