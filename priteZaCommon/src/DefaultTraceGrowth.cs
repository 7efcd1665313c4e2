using System;

namespace priteZaCommon
{
    /// <summary>
    /// An automatic growth or shrink of a data or log file of a database, from the default trace.
    /// </summary>
    public class DefaultTraceGrowth
    {
        public DateTime StartTime { get; set; }
        public string EventName { get; set; }
        public string DatabaseName { get; set; }
        public string FileName { get; set; }
        public decimal ChangeMb { get; set; }
        public long DurationMs { get; set; }
        public string LoginName { get; set; }
        public string HostName { get; set; }
        public string ApplicationName { get; set; }
    }
}
