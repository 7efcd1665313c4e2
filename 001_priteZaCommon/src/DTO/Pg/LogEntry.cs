namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One entry of the PostgreSQL server's log.
    /// </summary>
    public class LogEntry
    {
    }
}
