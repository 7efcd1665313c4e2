namespace priteZaCommon
{
    /// <summary>
    /// The totals of one wait type since the last restart, from sys.dm_os_wait_stats; times in ms.
    /// </summary>
    public class WaitTotal
    {
        public string WaitType { get; set; }
        public long WaitTime { get; set; }
        public long SignalWaitTime { get; set; }
        public long ResourceWaitTime { get; set; }
        public long MaxWaitTime { get; set; }
        public long WaitingTasksCount { get; set; }
        public double AvgWaitTime { get; set; }
        public double AvgSignalWaitTime { get; set; }
        public double AvgResourceWaitTime { get; set; }
        public float PcOfAllWaitTypes { get; set; }
        public float PcOfMonitoredWaitTypes { get; set; }
    }
}
