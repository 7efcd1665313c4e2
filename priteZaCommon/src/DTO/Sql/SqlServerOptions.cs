namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// The monitoring settings of one SQL Server as kept in conf.xml. Most values are the attribute
    /// text, so the client edits them as text and the service parses them when saving.
    /// </summary>
    public class SqlServerOptions
    {
        public string Name { get; set; }
        public string RefreshInterval { get; set; }
        public string QueryTimeoutSeconds { get; set; }
        public string RetryConnectionMinutes { get; set; }
        public string BackgroundSamplingIntervalMinutes { get; set; }
        public string WriteToLog { get; set; }
        public string DetectDeadlockDetails { get; set; }
        public string AllowClientHeavyQueries { get; set; }
        public string MaintWindowDailyStartTime { get; set; }
        public int MaintWindowDailyDurationHours { get; set; }
        public string MaintWindowWeeklyDay { get; set; }
        public string MaintWindowWeeklyStartTime { get; set; }
        public int MaintWindowWeeklyDurationHours { get; set; }
        public bool MasterEnableAlerts { get; set; }
    }
}
