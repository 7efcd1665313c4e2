namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One row of pg_stat_io (I/O by backend type, object and context; PostgreSQL 16 and later).
    /// </summary>
    public class PgStatIo
    {
        public string BackendType { get; set; }
        public string Object { get; set; }
        public string Context { get; set; }
        public long? Reads { get; set; }
        public long? Writes { get; set; }
        public long? Extends { get; set; }
        public long? Hits { get; set; }
        public long? Evictions { get; set; }
        public long? Fsyncs { get; set; }
    }
}
