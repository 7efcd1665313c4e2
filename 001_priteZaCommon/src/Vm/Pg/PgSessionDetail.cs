namespace priteZaCommon.Vm.Pg
{
    /// <summary>
    /// Detail of one PostgreSQL session's query, with its plan, for the session detail view.
    /// </summary>
    public class PgSessionDetail
    {
    }
}
