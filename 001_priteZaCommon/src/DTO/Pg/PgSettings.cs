namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One setting of the PostgreSQL server, as pg_settings shows it.
    /// </summary>
    public class PgSettings
    {
    }
}
