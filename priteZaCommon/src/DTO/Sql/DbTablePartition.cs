namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One partition of a table or of one of its indexes.
    /// </summary>
    public class DbTablePartition
    {
        public string Schema { get; set; }
        public string Table { get; set; }
        public string IndexName { get; set; }
        public int PartitionNumber { get; set; }
        public long RowCount { get; set; }
        public decimal SizeMb { get; set; }
        public string DataCompression { get; set; }
        public string FileGroup { get; set; }
        public string PartitionScheme { get; set; }
        public string PartitionFunction { get; set; }
        public string BoundaryValue { get; set; }
    }
}
