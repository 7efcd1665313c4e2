namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One memory clerk of a server, from sys.dm_os_memory_clerks.
    /// </summary>
    public class MemoryClerk
    {
        public string type { get; set; }
        public string name { get; set; }
        public string pages_mb { get; set; }
    }
}
