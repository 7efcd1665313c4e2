namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One memory cache of a server, from sys.dm_os_memory_cache_counters.
    /// </summary>
    public class MemoryCache
    {
        public string name { get; set; }
        public string pages_mb { get; set; }
        public string pages_used_mb { get; set; }
        public string entries { get; set; }
    }
}
