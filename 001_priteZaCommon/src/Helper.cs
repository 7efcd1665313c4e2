using System;
using System.Data;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// Shared helpers of the service and its clients.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Builds an IndexPhysicalStat from a row of the fragmentation query in Indexes.
        /// </summary>
        public static IndexPhysicalStat CreateIPSFromRow(DataRow row)
        {
            return new IndexPhysicalStat
            {
                TableName = row["table_name"].ToString(),
                IndexName = row["index_name"].ToString(),
                Schema = row["schema_name"].ToString(),
                IndexType = row["index_type_desc"].ToString(),
                AvgFragmentationPc = Convert.ToDouble(row["avg_frag_pc"]),
                FragmentCount = Convert.ToInt64(row["fragment_count"]),
                PageCount = Convert.ToInt64(row["page_count"]),
                SizeMb = Convert.ToDecimal(row["size_mb"]),
                StatsUpdated = row["stats_updated"].ToString(),
                StatsAgeHours = Convert.ToInt32(row["stats_age_hours"]),
                FillFactor = Convert.ToByte(row["fill_factor"]),
                TotalReadOps = Convert.ToInt64(row["total_read_ops"])
            };
        }
    }
}
