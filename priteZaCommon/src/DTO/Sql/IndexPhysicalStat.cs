/*
 * Carries one index's size and fragmentation figures for display, together with the age of its
 * statistics.
 */
namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// Size and fragmentation of one index, from sys.dm_db_index_physical_stats.
    /// </summary>
    public class IndexPhysicalStat
    {
        public string TableName { get; set; }
        public string IndexName { get; set; }
        public string Schema { get; set; }
        public string IndexType { get; set; }
        /// <summary>
        /// A percentage from 0 to 100.
        /// </summary>
        public double AvgFragmentationPc { get; set; }
        public long FragmentCount { get; set; }
        public long PageCount { get; set; }
        public decimal SizeMb { get; set; }
        /// <summary>
        /// The update time as text, next to its age in whole hours.
        /// </summary>
        public string StatsUpdated { get; set; }
        public int StatsAgeHours { get; set; }
        public byte FillFactor { get; set; }
        public long TotalReadOps { get; set; }
    }
}
