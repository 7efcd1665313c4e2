/*
 * Carries one cached query's cumulative and average figures, with its plan handle kept as text to
 * fetch its plan later.
 */
using System;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One query from the plan cache with its statistics; times in ms.
    /// </summary>
    public class SqlQuery
    {
        public string DbName { get; set; }
        public string QueryText { get; set; }
        public string PlanHandle { get; set; }
        public long ExecutionCount { get; set; }
        public long TotalCpuMs { get; set; }
        public long TotalElapsedMs { get; set; }
        /// <summary>
        /// Averages are read as given, not computed here.
        /// </summary>
        public long AvgElapsedMs { get; set; }
        public long TotalLogicalReads { get; set; }
        public long TotalLogicalWrites { get; set; }
        public long TotalPhysicalReads { get; set; }
        /// <summary>
        /// LastExecutionTime and CreationTime are non-nullable, so a missing value shows as
        /// default(DateTime).
        /// </summary>
        public DateTime LastExecutionTime { get; set; }
        public DateTime CreationTime { get; set; }
        public long AvgCpuMs { get; set; }
        public long AvgLogicalReads { get; set; }
    }
}
