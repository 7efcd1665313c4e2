namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// Asks for the content of one error log archive, filtered by a search text.
    /// </summary>
    public class ErrorLogRequest
    {
        public string ServerName { get; set; }
        public string SearchString { get; set; }
        public int ArchiveNumber { get; set; }
        public bool SuppressDlls { get; set; }
    }
}
