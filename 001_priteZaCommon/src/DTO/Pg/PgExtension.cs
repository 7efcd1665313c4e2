namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One extension installed in the PostgreSQL server (pg_extension).
    /// </summary>
    public class PgExtension
    {
    }
}
