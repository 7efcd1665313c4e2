namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// The buffer pool pages that one object of a database holds.
    /// </summary>
    public class Buffer
    {
        public string Schema { get; set; }
        public string ObjectName { get; set; }
        public string IndexName { get; set; }
        public string IndexType { get; set; }

        /// <summary>
        /// 8 KB pages.
        /// </summary>
        public int CachedPages { get; set; }
        public decimal CachedMb { get; set; }

        /// <summary>
        /// Cached pages changed since they were read from disk.
        /// </summary>
        public int DirtyPages { get; set; }
    }
}
