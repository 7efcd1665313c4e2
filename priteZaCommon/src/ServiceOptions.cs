/*
 * Gathers the service-wide settings into one object of plain get/set properties, grouped as server
 * defaults, logging, email, Slack, PagerDuty and Teams, Jira, web proxy, client access, and AWS
 * and Azure credentials. Nothing here validates or converts a value, so ranges and formats are
 * left to the code that reads and saves them.
 */
namespace priteZaCommon
{
    /// <summary>
    /// The service-wide settings a client reads and saves: defaults for new servers, the history
    /// log, email, Slack, PagerDuty, Teams, Jira, the web proxy, the client passwords and the
    /// AWS and Azure credentials. They are kept in the service's exe config.
    /// </summary>
    public class ServiceOptions
    {
        public int DefaultQueryTimeout { get; set; }
        public int DefaultRetryConnectionMinutes { get; set; }
        public int DefaultSampleInterval { get; set; }
        /// <summary>
        /// This is the only default whose unit, milliseconds, is in its name; the defaults above
        /// carry no unit.
        /// </summary>
        public int DefaultExEventSlowThresholdMs { get; set; }

        public string LogFolder { get; set; }
        public int LogExePlanThresholdSeconds { get; set; }
        /// <summary>
        /// Both log sizes are in megabytes: one caps each log file and the other caps all logs
        /// together.
        /// </summary>
        public int TotalLogsMaxSizeMb { get; set; }
        public int IndividualLogMaxSizeMb { get; set; }
        public bool ReportErrors { get; set; }

        public string SmtpServer { get; set; }
        /// <summary>
        /// The port is kept as text, so it must be parsed before use and may hold a non-number.
        /// </summary>
        public string SmtpPort { get; set; }
        public string SmtpUser { get; set; }
        public string SmtpPassword { get; set; }
        public string SmtpTo { get; set; }
        public string SmtpCc { get; set; }
        public string EmailFrom { get; set; }
        public bool EnableSsl { get; set; }
        public bool GroupAlertsEmail { get; set; }
        public string SendGridKey { get; set; }

        public string SlackUrl { get; set; }
        public string SlackChannel { get; set; }
        public string SlackUserName { get; set; }
        public bool SlackIncludeMinor { get; set; }
        public bool SlackSendSummary { get; set; }

        public string PagerDutyIntegrationKey { get; set; }
        /// <summary>
        /// Major and minor alerts each have their own webhook, so they can go to different Teams
        /// channels.
        /// </summary>
        public string TeamsMajorAlertWebHookUrl { get; set; }
        public string TeamsMinorAlertWebHookUrl { get; set; }

        public string JiraServerUrl { get; set; }
        public string JiraUser { get; set; }
        public string JiraKey { get; set; }
        public string JiraProject { get; set; }
        public string JiraIssueType { get; set; }
        public bool JiraAutoComplete { get; set; }

        public string WebProxyUrl { get; set; }
        public string WebProxyUserName { get; set; }
        public string WebProxyPassword { get; set; }

        public string AdminPw { get; set; }
        public string ReaderPw { get; set; }
        public bool RequireExplicitGroupMembership { get; set; }

        public string AWSKey { get; set; }
        public string AWSSecretHash { get; set; }
        public string AWSRegion { get; set; }

        public string AzureTenantId { get; set; }
        public string AzureClientId { get; set; }
        public string AzureClientSecretHash { get; set; }
        public string AzureRegion { get; set; }
    }
}
