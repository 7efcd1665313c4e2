namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// A deadlock that the PostgreSQL server wrote to its log.
    /// </summary>
    public class PgDeadlock
    {
    }
}
