using System.Collections.Generic;

namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// A PostgreSQL server's logged history, with the blocking and the active queries seen.
    /// </summary>
    public class PgHistory : HistoryDataBase
    {
        public PgHistory()
        {
            BlockingQueriesList = new List<HistoryConnection>();
            ActiveQueriesList = new List<HistoryConnection>();
        }

        public PgHistory(string instanceName) : base(instanceName)
        {
            BlockingQueriesList = new List<HistoryConnection>();
            ActiveQueriesList = new List<HistoryConnection>();
        }

        public List<HistoryConnection> BlockingQueriesList { get; set; }
        public List<HistoryConnection> ActiveQueriesList { get; set; }
    }
}
