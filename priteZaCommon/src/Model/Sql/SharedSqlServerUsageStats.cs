using System.Collections.Generic;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// One SQL Server's shape and load as sent in the usage report when the service stops:
    /// hardware, edition, average and peak counters and the total waits.
    /// </summary>
    public class SharedSqlServerUsageStats
    {
        public string UniqueId { get; set; }
        public int Cores { get; set; }
        public int PhysicalCpus { get; set; }
        public int LogicalCpus { get; set; }
        public int DrivesUsed { get; set; }
        public string ProductName { get; set; }
        public string ProductLevel { get; set; }
        public string ProductYear { get; set; }
        public int ServerMb { get; set; }
        public int MaxMb { get; set; }
        public int MinMb { get; set; }
        public Dictionary<string, double> AvgCounters { get; set; }
        public Dictionary<string, double> MaxCounters { get; set; }
        public List<WaitTotal> TotalWaits { get; set; }
    }
}
