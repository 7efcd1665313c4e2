namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One row of pg_stat_io (I/O by backend type, object and context).
    /// </summary>
    public class PgStatIo
    {
    }
}
