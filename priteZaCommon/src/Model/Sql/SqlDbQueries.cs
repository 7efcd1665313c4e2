using System.Collections.Generic;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The last lists of slow, recent and most expensive queries of one database, filled by
    /// SqlDbQueriesVM.
    /// </summary>
    public class SqlDbQueries
    {
        public List<SqlQuery> ListSlowQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListRecentQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListCpuQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListReadsQueries { get; set; } = new List<SqlQuery>();
    }
}
