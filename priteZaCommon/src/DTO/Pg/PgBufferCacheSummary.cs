namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// Summary of the PostgreSQL shared buffer cache, counted from the pg_buffercache extension's
    /// view.
    /// </summary>
    public class PgBufferCacheSummary
    {
        public long BuffersUsed { get; set; }
        public long BuffersUnused { get; set; }
        public long BuffersDirty { get; set; }
        public long BuffersPinned { get; set; }
        public double? UsageCountAvg { get; set; }
    }
}
