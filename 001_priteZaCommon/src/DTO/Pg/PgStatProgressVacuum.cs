namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One running vacuum's row of pg_stat_progress_vacuum.
    /// </summary>
    public class PgStatProgressVacuum
    {
    }
}
