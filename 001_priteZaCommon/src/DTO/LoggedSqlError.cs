namespace priteZaCommon.DTO
{
    /// <summary>
    /// An error that a monitoring query got from a PostgreSQL or MySQL server, as kept by
    /// SqlErrorManager and sent in the server's status response.
    /// </summary>
    public class LoggedSqlError
    {
    }
}
