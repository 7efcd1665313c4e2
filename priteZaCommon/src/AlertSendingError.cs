using System;

namespace priteZaCommon
{
    /// <summary>
    /// A failure to send an alert to its recipients.
    /// </summary>
    public class AlertSendingError
    {
        public DateTime Time { get; set; }
        public string AlertName { get; set; }

        /// <summary>
        /// How the alert was being sent: Email, SendGrid, Teams or Jira.
        /// </summary>
        public string Method { get; set; }
        public string Error { get; set; }
    }
}
