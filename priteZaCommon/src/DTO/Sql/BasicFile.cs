namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// The I/O counts of one database file in short form, sent instead of File to save bytes.
    /// </summary>
    public class BasicFile
    {
        public int DbId { get; set; }
        public int Id { get; set; }
        public long Reads { get; set; }
        public long Writes { get; set; }
        public long RSM { get; set; }
        public long WSM { get; set; }
    }
}
