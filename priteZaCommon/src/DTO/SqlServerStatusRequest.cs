namespace priteZaCommon.DTO
{
    /// <summary>
    /// Asks for the current status of one SQL Server.
    /// </summary>
    public class SqlServerStatusRequest
    {
        public string ServerName { get; set; }
    }
}
