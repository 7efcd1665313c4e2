namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// Wait events of the PostgreSQL server, totalled by wait event.
    /// </summary>
    public class PgWait
    {
    }
}
