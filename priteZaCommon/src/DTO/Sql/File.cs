namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One database file of a server and its I/O since the last restart, from
    /// sys.dm_io_virtual_file_stats.
    /// </summary>
    public class File
    {
        public int DbId { get; set; }
        public int Id { get; set; }
        public long NumOfReads { get; set; }
        public long NumOfWrites { get; set; }
        public long IoReadStallMs { get; set; }
        public long IoWriteStallMs { get; set; }
    }
}
