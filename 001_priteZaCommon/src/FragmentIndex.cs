namespace priteZaCommon
{
    /// <summary>
    /// One partition of one index, with its statistics and, once analysed, its fragmentation.
    /// </summary>
    public class FragmentIndex
    {
        public string TableName { get; set; }
        public string IndexName { get; set; }
        public string Schema { get; set; }
        public int PartitionNum { get; set; }
        public string PartitionRange { get; set; }
        public string PartitionScheme { get; set; }
        public string PartitionFunction { get; set; }
        public byte FillFactor { get; set; }
        public string StatsUpdated { get; set; }
        public int StatsAgeHours { get; set; }
    }
}
