namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// A monitored SQL Server instance and what was last read from it.
    /// </summary>
    public class SqlServer : Server
    {
    }
}
