namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One replication connection's row of pg_stat_replication.
    /// </summary>
    public class PgStatReplication
    {
    }
}
