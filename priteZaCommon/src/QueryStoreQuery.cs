using System;

namespace priteZaCommon
{
    /// <summary>
    /// One query of a database's Query Store with its resource use summed over a time window;
    /// the top-resources lists are made of these.
    /// </summary>
    public class QueryStoreQuery
    {
        public string DbName { get; set; }
        public long QueryId { get; set; }
        public string ObjectName { get; set; }
        public string QueryText { get; set; }
        public string QueryHash { get; set; }
        public int PlanCount { get; set; }
        public long ExecutionCount { get; set; }
        public double TotalDurationMs { get; set; }
        public double AvgDurationMs { get; set; }
        public double TotalCpuMs { get; set; }
        public double AvgCpuMs { get; set; }
        public double TotalLogicalReads { get; set; }
        public double AvgLogicalReads { get; set; }
        public double TotalLogicalWrites { get; set; }
        public double TotalPhysicalReads { get; set; }
        public double AvgMemoryGrantKb { get; set; }
        public DateTime? LastExecutionTime { get; set; }
    }
}
