/*
 * Carries one interval of an elastic pool's resource use, with the pool's limits for that
 * interval.
 */
using System;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One interval of an elastic pool's resource use, from sys.elastic_pool_resource_stats.
    /// </summary>
    public class ResourceStat
    {
        /// <summary>
        /// The interval covered runs from StartTime to EndTime.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string ElasticPoolName { get; set; }
        /// <summary>
        /// These percentages are relative to the pool's limits below, not to the whole server.
        /// </summary>
        public decimal AvgCpuPercent { get; set; }
        public decimal AvgDataIoPercent { get; set; }
        public decimal AvgLogWritePercent { get; set; }
        public decimal AvgStoragePercent { get; set; }
        public decimal AvgAllocatedStoragePercent { get; set; }
        public decimal MaxWorkerPercent { get; set; }
        public decimal MaxSessionPercent { get; set; }
        public int ElasticPoolDtuLimit { get; set; }
        public decimal ElasticPoolCpuLimit { get; set; }
        public long ElasticPoolStorageLimitMb { get; set; }
    }
}
