namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One statement of the pg_stat_statements statistics (statement analysis).
    /// </summary>
    public class PgStatStatement
    {
    }
}
