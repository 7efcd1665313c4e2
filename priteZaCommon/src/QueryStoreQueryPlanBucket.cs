/*
 * Holds one plan's runtime figures for one Query Store interval as plain properties, with no logic
 * of its own.
 */
using System;

namespace priteZaCommon
{
    /// <summary>
    /// The runtime statistics of one plan over one Query Store interval.
    /// </summary>
    public class QueryStoreQueryPlanBucket
    {
        public long QueryId { get; set; }
        public long PlanId { get; set; }
        public string QueryPlanHash { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public long ExecutionCount { get; set; }
        /// <summary>
        /// The Avg values are per execution between StartTime and EndTime, so multiplying by
        /// ExecutionCount gives interval totals: 4 executions at 2.5 ms average make 10 ms.
        /// </summary>
        public double AvgDurationMs { get; set; }
        public double AvgCpuMs { get; set; }
        public double AvgLogicalReads { get; set; }
        public double AvgLogicalWrites { get; set; }
        public double AvgPhysicalReads { get; set; }
        public double AvgRowCount { get; set; }
        public bool IsForcedPlan { get; set; }
    }
}
