namespace priteZaCommon.Model.Pg.PgServer
{
    /// <summary>
    /// The permissions of the monitoring login's role on a PostgreSQL server.
    /// </summary>
    public class PgRoleDto
    {
    }
}
