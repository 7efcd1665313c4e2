namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// Index use of one database since the last restart, from sys.dm_db_index_usage_stats.
    /// </summary>
    public class DbIndexActivity
    {
        public string dbname { get; set; }
        public long user_scans { get; set; }
        public long user_seeks { get; set; }
        public long user_updates { get; set; }
        public long user_lookups { get; set; }
    }
}
