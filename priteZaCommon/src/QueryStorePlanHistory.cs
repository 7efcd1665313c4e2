using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// Every use of one plan shape (query plan hash) over a time window: the queries and plans
    /// that share it and their statistics per interval.
    /// </summary>
    public class QueryStorePlanHistory
    {
        public string QueryPlanHash { get; set; }
        public List<long> QueryIds { get; set; } = new List<long>();
        public List<long> PlanIds { get; set; } = new List<long>();
        public List<QueryStoreQueryPlanBucket> Buckets { get; set; } = new List<QueryStoreQueryPlanBucket>();
    }
}
