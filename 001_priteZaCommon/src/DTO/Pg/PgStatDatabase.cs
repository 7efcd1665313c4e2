namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One database's row of pg_stat_database.
    /// </summary>
    public class PgStatDatabase
    {
    }
}
