using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.QStore
{
    /// <summary>
    /// Runs Query Store reads across all the databases of a SQL Server, one set of cancellable
    /// queries per server.
    /// </summary>
    public class QueryStoreManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The cancellation of the running top-resources refresh of each server, by server name.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _topResourcesCts;

        /// <summary>
        /// The cancellation of the other running Query Store queries of each server, by server
        /// name.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _serverQueriesCts;

        public QueryStoreManager()
        {
            _topResourcesCts = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
            _serverQueriesCts = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The top resource-using queries of every database of the server with Query Store on,
        /// between startTime and endTime. Cancelled by ct or by CancelRefreshServerTopResources.
        /// </summary>
        public Task<List<QueryStoreQuery>> RefreshServerTopResources(SqlServer sqlServer, DateTime startTime, DateTime endTime, CancellationToken ct)
        {
            throw new NotImplementedException();
        }

        public void CancelRefreshServerTopResources(SqlServer sqlServer)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The Query Store properties of every database of the server.
        /// </summary>
        public Task<List<QueryStoreProperties>> GetServerQueryStoreProperties(SqlServer sqlServer)
        {
            throw new NotImplementedException();
        }

        public void CancelServerQsQueries(SqlServer sqlServer)
        {
            throw new NotImplementedException();
        }
    }
}
