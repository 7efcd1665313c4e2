namespace priteZaCommon
{
    /// <summary>
    /// One operator of a running query with its live progress, from sys.dm_exec_query_profiles.
    /// </summary>
    public class LiveQueryNode
    {
        public int NodeId { get; set; }
        public string PhysicalOperatorName { get; set; }
        public string ObjectName { get; set; }
        public long RowCount { get; set; }
        public long EstimateRowCount { get; set; }
        public long ElapsedTimeMs { get; set; }
        public long CpuTimeMs { get; set; }
        public long LogicalReadCount { get; set; }
        public int ThreadCount { get; set; }
    }
}
