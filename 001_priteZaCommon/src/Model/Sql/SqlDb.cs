namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// One database of a monitored SQL Server. ConnectionString is the server's, with the
    /// database as its initial catalog.
    /// </summary>
    public class SqlDb
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public QueryStore QueryStore { get; set; }
    }
}
