namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// Server-wide metrics of the PostgreSQL server from its last sample.
    /// </summary>
    public class PgMetrics
    {
    }
}
