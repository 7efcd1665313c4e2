/*
 * Carries peak figures of a SQL Server as plain settable doubles, with no logic of its own;
 * whatever fills it sets each value.
 */
namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The highest rates and sizes seen on a SQL Server since the service started, for the usage
    /// report.
    /// </summary>
    public class SqlServerUsageStats
    {
        /// <summary>
        /// Unset values stay at the double default of 0, so a figure never filled in reads as zero,
        /// not as missing.
        /// </summary>
        public double MaxTransSec { get; set; }
        public double MaxActiveTrans { get; set; }
        public double MaxCpuMsSec { get; set; }
        public double MaxDiskReadsSec { get; set; }
        public double MaxDiskWritesSec { get; set; }
        public double MaxNetworkSentSec { get; set; }
        public double MaxNetworkReceivedSec { get; set; }
        public double MaxIndexSeeksSec { get; set; }
        public double MaxIndexScansSec { get; set; }
        public double MaxIndexLookupsSec { get; set; }
        public double MaxIndexUpdatesSec { get; set; }
        public double MaxBufferMb { get; set; }
        public double MaxTotalMb { get; set; }
        public double MaxTempDbTotal { get; set; }
        public double MaxTempDbUsed { get; set; }
        public double MaxPlanCache { get; set; }
        public double MaxGrantedWorspaceMb { get; set; }
        public double MaxBufferPhysicalReadsSec { get; set; }
        public double MaxBufferPhysicalWritesSec { get; set; }
    }
}
