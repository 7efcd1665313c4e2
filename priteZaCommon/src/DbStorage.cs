namespace priteZaCommon
{
    /// <summary>
    /// The space used and free in one database, in megabytes as text.
    /// </summary>
    public class DbStorage
    {
        public string dbname { get; set; }
        public string size { get; set; }
        public string unallocated_mb { get; set; }
        public string reserved_mb { get; set; }
        public string data_mb { get; set; }
        public string index_mb { get; set; }
        public string unused_mb { get; set; }
    }
}
