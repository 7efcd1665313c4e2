namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// Summary of the PostgreSQL shared buffer cache (pg_buffercache_summary).
    /// </summary>
    public class PgBufferCacheSummary
    {
    }
}
