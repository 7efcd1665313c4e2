using System;

namespace priteZaCommon
{
    /// <summary>
    /// An error, exception or warning event (sort, hash, missing statistics...) of a database,
    /// from the default trace.
    /// </summary>
    public class DefaultTraceError
    {
        public DateTime StartTime { get; set; }
        public string EventName { get; set; }
        public string DatabaseName { get; set; }
        public int Error { get; set; }
        public int Severity { get; set; }
        public string TextData { get; set; }
        public string LoginName { get; set; }
        public string HostName { get; set; }
        public string ApplicationName { get; set; }
    }
}
