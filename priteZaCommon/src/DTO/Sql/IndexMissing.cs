namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// An index that SQL Server's missing-index views suggest, with the statement that creates it.
    /// </summary>
    public class IndexMissing
    {
        public long Impact { get; set; }
        public string Schema { get; set; }
        public string Table { get; set; }
        public string FullTable { get; set; }
        public string CreateStatement { get; set; }
        public string EqualityColumns { get; set; }
        public string InEqualityColumns { get; set; }
        public string IncludedColumns { get; set; }
    }
}
