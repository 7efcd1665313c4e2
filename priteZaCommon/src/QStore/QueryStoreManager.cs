using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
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

        private const string QueryStoreDbsSql = "SELECT name FROM sys.databases WHERE is_query_store_on = 1 AND state = 0 ORDER BY name;";

        /// <summary>
        /// The online user databases (the system databases have ids 1 to 4).
        /// </summary>
        private const string UserDbsSql = "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name;";

        public QueryStoreManager()
        {
            _topResourcesCts = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
            _serverQueriesCts = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The top resource-using queries of every database of the server with Query Store on,
        /// between startTime and endTime. Cancelled by ct or by CancelRefreshServerTopResources.
        /// </summary>
        public async Task<List<QueryStoreQuery>> RefreshServerTopResources(SqlServer sqlServer, DateTime startTime, DateTime endTime, CancellationToken ct)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                _topResourcesCts[sqlServer.Name] = cts;
                try
                {
                    var perDb = new List<List<QueryStoreQuery>>();
                    foreach (var db in await GetDbNames(sqlServer, QueryStoreDbsSql, cts.Token))
                    {
                        perDb.Add(await new QueryStore(DbConnectionString(sqlServer, db), db).RefreshTopResources(startTime, endTime, cts.Token));
                    }
                    return MergeTopResources(perDb);
                }
                finally
                {
                    Forget(_topResourcesCts, sqlServer.Name, cts);
                }
            }
        }

        public void CancelRefreshServerTopResources(SqlServer sqlServer)
        {
            CancellationTokenSource cts;
            if (_topResourcesCts.TryGetValue(sqlServer.Name, out cts))
            {
                logger.Info("Cancelling the top resources refresh of " + sqlServer.Name);
                cts.Cancel();
            }
        }

        /// <summary>
        /// The Query Store properties of every database of the server.
        /// </summary>
        public async Task<List<QueryStoreProperties>> GetServerQueryStoreProperties(SqlServer sqlServer)
        {
            using (var cts = new CancellationTokenSource())
            {
                _serverQueriesCts[sqlServer.Name] = cts;
                try
                {
                    var properties = new List<QueryStoreProperties>();
                    foreach (var db in await GetDbNames(sqlServer, UserDbsSql, cts.Token))
                    {
                        properties.Add(await new QueryStore(DbConnectionString(sqlServer, db), db).GetQueryStoreProperties(cts.Token));
                    }
                    return properties;
                }
                finally
                {
                    Forget(_serverQueriesCts, sqlServer.Name, cts);
                }
            }
        }

        public void CancelServerQsQueries(SqlServer sqlServer)
        {
            CancellationTokenSource cts;
            if (_serverQueriesCts.TryGetValue(sqlServer.Name, out cts))
            {
                logger.Info("Cancelling the Query Store queries of " + sqlServer.Name);
                cts.Cancel();
            }
        }

        /// <summary>
        /// The server's top list from the top lists of its databases: the queries that took the
        /// longest in total, longest first, at most QueryStore.TopResourcesCount.
        /// </summary>
        public static List<QueryStoreQuery> MergeTopResources(IEnumerable<List<QueryStoreQuery>> dbTopResources)
        {
            return dbTopResources.SelectMany(queries => queries)
                .OrderByDescending(q => q.TotalDurationMs)
                .Take(QueryStore.TopResourcesCount)
                .ToList();
        }

        private static async Task<List<string>> GetDbNames(SqlServer sqlServer, string sql, CancellationToken ct)
        {
            var names = new List<string>();
            using (var conn = new SqlConnection(sqlServer.ConnectionString))
            {
                await conn.OpenAsync(ct);
                using (var cmd = new SqlCommand(sql, conn))
                using (var reader = await cmd.ExecuteReaderAsync(ct))
                {
                    while (await reader.ReadAsync(ct))
                    {
                        names.Add(reader.GetString(0));
                    }
                }
            }
            return names;
        }

        private static string DbConnectionString(SqlServer sqlServer, string db)
        {
            return new SqlConnectionStringBuilder(sqlServer.ConnectionString) { InitialCatalog = db }.ConnectionString;
        }

        /// <summary>
        /// Removes the server's entry only if it is still cts, not a later call's.
        /// </summary>
        private static void Forget(ConcurrentDictionary<string, CancellationTokenSource> running, string serverName, CancellationTokenSource cts)
        {
            ((ICollection<KeyValuePair<string, CancellationTokenSource>>)running).Remove(new KeyValuePair<string, CancellationTokenSource>(serverName, cts));
        }
    }
}
