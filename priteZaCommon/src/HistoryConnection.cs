using System;

namespace priteZaCommon
{
    /// <summary>
    /// One session (connection) as logged in one sample of a server's history.
    /// </summary>
    public class HistoryConnection
    {
        public DateTime SampleTime { get; set; }
        public int SessionId { get; set; }
        public string LoginName { get; set; }
        public string HostName { get; set; }
        public string ProgramName { get; set; }
        public string DatabaseName { get; set; }
        public string Status { get; set; }
        public int BlockedBySessionId { get; set; }
        public string WaitType { get; set; }
        public long WaitMs { get; set; }
        public long CpuMs { get; set; }
        public long Reads { get; set; }
        public long Writes { get; set; }

        /// <summary>
        /// How long the session's current statement had been running.
        /// </summary>
        public long ElapsedMs { get; set; }
        public string QueryText { get; set; }
    }
}
