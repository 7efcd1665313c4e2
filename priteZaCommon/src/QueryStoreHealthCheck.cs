namespace priteZaCommon
{
    /// <summary>
    /// One finding of a health check run over a database's Query Store (sp_BlitzQueryStore
    /// style): lower Priority is more urgent.
    /// </summary>
    public class QueryStoreHealthCheck
    {
        public int Priority { get; set; }
        public string DbName { get; set; }
        public string FindingsGroup { get; set; }
        public string Finding { get; set; }
        public string Details { get; set; }
        public string Url { get; set; }
    }
}
