namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One session's row of pg_stat_activity.
    /// </summary>
    public class PgStatActivity
    {
    }
}
