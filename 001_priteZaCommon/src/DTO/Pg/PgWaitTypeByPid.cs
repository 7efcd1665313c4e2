namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// What one server process (pid) is waiting on.
    /// </summary>
    public class PgWaitTypeByPid
    {
    }
}
