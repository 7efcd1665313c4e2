namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// An index that has never been read since the last restart, with the statement that drops it.
    /// </summary>
    public class IndexUnused
    {
        public string Schema { get; set; }
        public string Table { get; set; }
        public string Index { get; set; }
        public string Type { get; set; }
        public long UserSeeks { get; set; }
        public long UserScans { get; set; }
        public long UserLookups { get; set; }
        public long UserUpdates { get; set; }
        public string DropStatement { get; set; }
    }
}
