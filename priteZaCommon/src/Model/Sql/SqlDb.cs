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

        private QueryStore _queryStore;

        /// <summary>
        /// The database's Query Store reader, made on first use.
        /// </summary>
        public QueryStore QueryStore
        {
            get { return _queryStore ?? (_queryStore = new QueryStore(ConnectionString, Name)); }
            set { _queryStore = value; }
        }

        /// <summary>
        /// Set by SqlServer.SetChildDbsRequireSummaryData; SqlDbSummaryVM.UpdateCollections then
        /// reads the summaries and clears it.
        /// </summary>
        public bool RequiresSummaryData { get; set; }
    }
}
