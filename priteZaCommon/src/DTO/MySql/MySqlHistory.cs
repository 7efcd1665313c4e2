using System.Collections.Generic;

namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// A MySQL or MariaDB server's logged history, with the blocking and the active queries seen.
    /// </summary>
    public class MySqlHistory : HistoryDataBase
    {
        public MySqlHistory()
        {
            BlockingQueriesList = new List<HistoryConnection>();
            ActiveQueriesList = new List<HistoryConnection>();
        }

        public MySqlHistory(string instanceName) : base(instanceName)
        {
            BlockingQueriesList = new List<HistoryConnection>();
            ActiveQueriesList = new List<HistoryConnection>();
        }

        public List<HistoryConnection> BlockingQueriesList { get; set; }
        public List<HistoryConnection> ActiveQueriesList { get; set; }
    }
}
