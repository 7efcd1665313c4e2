using System;

namespace priteZaCommon
{
    /// <summary>
    /// One partition of one index, with its statistics and, once analysed, its fragmentation.
    /// ServerName, DbName and InstanceType say where the index lives, so the index manager can
    /// reach it on its own.
    /// </summary>
    public class FragmentIndex
    {
        public string ServerName { get; set; }
        public string DbName { get; set; }
        public InstanceType InstanceType { get; set; }
        public string TableName { get; set; }
        public string IndexName { get; set; }
        public string IndexType { get; set; }
        public string Schema { get; set; }
        public int PartitionNum { get; set; }
        public string PartitionRange { get; set; }
        public string PartitionScheme { get; set; }
        public string PartitionFunction { get; set; }
        public byte FillFactor { get; set; }
        public string StatsUpdated { get; set; }
        public int StatsAgeHours { get; set; }
        public double AvgFragmentationPc { get; set; }
        public long PageCount { get; set; }
        public decimal SizeMb { get; set; }

        /// <summary>
        /// Where the index stands in analysis or defragmentation, as shown to the user.
        /// </summary>
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime? AnalysedTime { get; set; }
        public DateTime? DefragmentedTime { get; set; }
    }
}
