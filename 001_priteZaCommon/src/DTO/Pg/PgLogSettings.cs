namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// The PostgreSQL server's logging settings, as tested before its log is read.
    /// </summary>
    public class PgLogSettings
    {
    }
}
