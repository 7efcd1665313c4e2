using System;

namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// One normalized statement's totals, a row of sys.statement_analysis (the query names its
    /// columns as these properties). Latencies are the view's formatted text.
    /// </summary>
    public class MySqlStatementAnalysis
    {
        public string Query { get; set; }
        public string Db { get; set; }

        /// <summary>
        /// "*" when the statement did a full table scan, else empty.
        /// </summary>
        public string FullScan { get; set; }
        public ulong ExecCount { get; set; }
        public ulong ErrCount { get; set; }
        public ulong WarnCount { get; set; }
        public string TotalLatency { get; set; }
        public string MaxLatency { get; set; }
        public string AvgLatency { get; set; }
        public string LockLatency { get; set; }
        public ulong RowsSent { get; set; }
        public decimal RowsSentAvg { get; set; }
        public ulong RowsExamined { get; set; }
        public decimal RowsExaminedAvg { get; set; }
        public ulong RowsAffected { get; set; }
        public decimal RowsAffectedAvg { get; set; }
        public ulong TmpTables { get; set; }
        public ulong TmpDiskTables { get; set; }
        public ulong RowsSorted { get; set; }
        public ulong SortMergePasses { get; set; }
        public string Digest { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
    }
}
