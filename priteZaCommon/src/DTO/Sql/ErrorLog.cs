namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One archive of the SQL Server error log: its number, date and size.
    /// </summary>
    public class ErrorLog
    {
        public string Archive { get; set; }
        public string Date { get; set; }
        public string SizeBytes { get; set; }
    }
}
