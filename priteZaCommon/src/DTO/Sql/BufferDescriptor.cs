namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// The buffer pool use of one database: megabytes and page count.
    /// </summary>
    public class BufferDescriptor
    {
        public string db_name { get; set; }
        public float mb { get; set; }
        public int c { get; set; }
    }
}
