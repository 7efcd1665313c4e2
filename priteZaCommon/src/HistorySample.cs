using System;
using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// What one sample of a server adds to its history: its figures, its sessions and, for SQL
    /// Server, the plans of its long-running requests and the I/O of its database files.
    /// </summary>
    public class HistorySample
    {
        public DateTime SampleTime { get; set; }
        public Dictionary<string, double> Figures { get; set; } = new Dictionary<string, double>();
        public List<HistoryConnection> Connections { get; set; } = new List<HistoryConnection>();
        public List<SessionExePlan> ExePlans { get; set; } = new List<SessionExePlan>();
        public List<HistoryFileIo> FileIos { get; set; } = new List<HistoryFileIo>();
    }
}
