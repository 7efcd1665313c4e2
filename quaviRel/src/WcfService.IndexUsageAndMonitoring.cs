/*
 * Serves client requests for SQL Server and Azure SQL index statistics, query statistics, buffers,
 * permissions, default trace events, transaction log entries, alert triggers and an alert ignore
 * list. Each operation records a feature-use event and then finds a view-model in the server tree
 * by server name, and for some by database name and instance type. It asks that view-model to
 * refresh from the server and returns the list the view-model then holds. Child view-models are
 * looked up by name strings such as "IndexesVM" or "DefaultTraceVM" and cast to their concrete
 * type. Failures go to ProcessException, and several are also logged; the caller gets an empty
 * result rather than a fault. The ignore-list pair reads and writes one XML file in the
 * application data folder.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Vm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using System.ServiceModel;
using priteZaCommon.Vm.Sql;
using Microsoft.Data.SqlClient;
using priteZaCommon.Vm.Azure;
using Buffer = priteZaCommon.DTO.Sql.Buffer;

namespace quaviRel
{
    public partial class WcfService: IWcfService, IDisposable
    {
        #region Indexes
        /// <summary>
        /// Returns the current-usage statistics already held for a database's indexes and does not
        /// request a refresh itself. The method has no await, so all its work finishes before the
        /// returned task completes.
        /// </summary>
        [OperationBehavior]
        public async Task<List<IndexUsageStat>> GetIndexCurrentUsageAsync(string server, string db, InstanceType logInstanceType=InstanceType.OnPremSQL)
        {
            // Feature use is recorded before the try block, so a request is counted even when the
            // lookup later fails.
            UseageWcf.AddFeatureUse("RequestIndexCurrentUsage");
            List<IndexUsageStat> returnData = new List<IndexUsageStat>();
            Console.WriteLine("returning IndexCurrentUsage for " + server + " - " + db);
            try
            {
                // check if db vm or azure db vm
                if (logInstanceType == InstanceType.OnPremSQL)
                {
                    // On-premises databases store the request time on the parent server
                    // view-model, while Azure databases (below) store it on the database
                    // view-model itself.
                    var dbVm = GetSqlDbVm(server, db);
                    dbVm.ParentSqlServerVM.LastTimeIndexCurrentUsageRequested = DateTime.Now;
                    // ToList builds a new list, so later changes to the view-model's collection do
                    // not alter the returned list; the statistic objects themselves are shared.
                    returnData = ((IServerIndexVM)TVIHelper.GetTVIChildVm(dbVm, "IndexesVM")).Indexes.ListCurrentUsageStats.ToList();
                }

                // This is a separate if rather than an else, so an instance type other than these
                // two leaves returnData as the empty list.
                if (logInstanceType == InstanceType.AzureDbSQL)
                {
                    var dbVm = GetAzureDbVm(server, db);
                    dbVm.LastTimeIndexCurrentUsageRequested = DateTime.Now;

                    // Azure databases expose their indexes under a child named "AzureDbIndexesVM"
                    // rather than "IndexesVM". Both are cast to IServerIndexVM, so the same
                    // Indexes property is read in either case.
                    returnData = ((IServerIndexVM)TVIHelper.GetTVIChildVm(dbVm, "AzureDbIndexesVM")).Indexes.ListCurrentUsageStats.ToList();
                }
            }
            catch (Exception ex)
            {
                // The exception is reported and the method still returns normally, giving the
                // caller an empty list.
                ProcessException(ex);
            }

            Console.WriteLine("Current indexes found: " + returnData.Count);
            return returnData;
        }

        /// <summary>
        /// Unlike the current-usage call, this one refreshes total usage from the server before
        /// reading it, and it resolves the index view-model through GetIndexVm for either instance
        /// type.
        /// </summary>
        [OperationBehavior]
        public async Task<List<IndexUsageStat>> GetIndexTotalUsageAsync(string server, string db, InstanceType instanceType= InstanceType.OnPremSQL)
        {
            UseageWcf.AddFeatureUse("RequestIndexTotalUsage");

            List<IndexUsageStat> ListStats = new List<IndexUsageStat>();
            try
            {
                // A null index view-model, meaning nothing was found for this server and database,
                // skips the refresh and returns an empty list.
                var indexVm = GetIndexVm(server, db, instanceType);

                if (indexVm != null)
                {
                    // The refresh must finish before ListTotalUsageStats is read; otherwise the
                    // previous snapshot would be returned.
                    await indexVm.Indexes.RefreshTotalUsage();
                    // shouldn't need to clone this
                    ListStats = indexVm.Indexes.ListTotalUsageStats.ToList();
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            Console.WriteLine("returning IndexTotalUsage for " + server + " - " + db);

            logger.Info($"GetIndexTotalUsageAsync returning {ListStats.Count} indexes");

            return ListStats;
        }

        /// <summary>
        /// Returns per-partition fragmentation entries for a database's indexes, refreshing them
        /// first.
        /// </summary>
        [OperationBehavior]
        public async Task<List<FragmentIndex>> GetIndexPartitionsListAsync(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL)
        {
            UseageWcf.AddFeatureUse("RequestIndexPartitionsList");

            List<FragmentIndex> returnList = new List<FragmentIndex>();
            Console.WriteLine("returning IndexPartitionsList for " + server + " - " + db);
            try
            {
                IServerIndexVM indexVm = GetIndexVm(server, db, instanceType);
                if (indexVm != null)
                {
                    // PopulateIndexPartitionsList must finish before ListIndexFragPartitions is
                    // copied into the returned list.
                    await indexVm.Indexes.PopulateIndexPartitionsList();
                    returnList = indexVm.Indexes.ListIndexFragPartitions.ToList();
                }
            } catch (Exception ex)
            {
                ProcessException(ex);
            }
            return returnList;
        } // end method

        // request only missing indexes
        [OperationBehavior]
        public async Task<List<IndexMissing>> GetIndexMissingAsync(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL)
        {
            UseageWcf.AddFeatureUse("RequestIndexMissing");

            List<IndexMissing> ListMissing = new List<IndexMissing>();
            Console.WriteLine("returning RequestIndexMissing for " + server + " - " + db);
            try
            {
                
                IServerIndexVM indexVm = GetIndexVm(server, db, instanceType);
                if (indexVm != null)
                {
                    // RefreshMissing is called on the index view-model itself rather than on its
                    // Indexes object. The ListMissing value is then returned as it is, not through
                    // ToList.
                    await indexVm.RefreshMissing();
                    return indexVm.Indexes.ListMissing;
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            // Reached only when no index view-model was found or the refresh threw.
            return ListMissing;
        }

        [OperationBehavior]
        public async Task<List<IndexUnused>> GetIndexUnusedAsync(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL)
        {
            UseageWcf.AddFeatureUse("RequestIndexUnused");
            try
            {
                IServerIndexVM indexVm = GetIndexVm(server, db, instanceType);
                if (indexVm != null)
                {
                    // Follows the same pattern as the missing-index call: refresh, then return
                    // ListUnused without copying. The count is written to the console first.
                    await indexVm.RefreshUnused();
                    Console.WriteLine($"returning {indexVm.Indexes.ListUnused.Count} indexes RequestIndexUnused for " + server + " - " + db);
                    return indexVm.Indexes.ListUnused;
                }
            }
            catch (Exception ex) // sometimes get an exception saying there aren't any top level parent objects - not worth dealing with
            {
                ProcessException(ex);
            }

            // Both the not-found path and the exception path end here with a new empty list.
            Console.WriteLine("returning 0 indexes RequestIndexUnused for " + server + " - " + db);
            return new List<IndexUnused>();
        }

        /// <summary>
        /// Returns a string-keyed count dictionary for a whole server. _indexManager computes it
        /// from the server's model rather than from any single database view-model.
        /// </summary>
        [OperationBehavior]
        public async Task<Dictionary<string, int>> GetSqlServerMissingIndexDbCounts(string server)
        {
            UseageWcf.AddFeatureUse("GetSqlServerMissingIndexDbCounts");
            try
            {
                // Only the server name is needed. A null server view-model yields an empty
                // dictionary.
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm != null)
                {
                    return await _indexManager.GetSqlServerMissingIndexDbCounts(sqlServerVm.ServerModel);
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }

            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Same as the missing-index count call, but it asks _indexManager for unused-index counts
        /// instead.
        /// </summary>
        [OperationBehavior]
        public async Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(string server)
        {
            UseageWcf.AddFeatureUse("GetSqlServerUnusedIndexDbCounts");
            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm != null)
                {
                    return await _indexManager.GetSqlServerUnusedIndexDbCounts(sqlServerVm.ServerModel);
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }

            return new Dictionary<string, int>();
        }
        
        /// <summary>
        /// Asks the index view-model's Indexes object to cancel its running query. Nothing happens
        /// when no view-model is found. Errors are both processed and logged.
        /// </summary>
        [OperationBehavior]
        public void CancelIndexWorker(string server, string db, InstanceType instanceType = InstanceType.OnPremSQL)
        {
            UseageWcf.AddFeatureUse("CancelIndexWorker");
            Console.WriteLine("Cancelling running index job in " + server + " - " + db);
            try
            {
                IServerIndexVM indexVm = GetIndexVm(server, db, instanceType);
                if (indexVm != null)
                    indexVm.Indexes.CancelQuery();
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Cancels a running buffers query on a server by searching the server view-model's
        /// children for its memory view-model.
        /// </summary>
        [OperationBehavior]
        public void CancelBuffersWorker(string server)
        {
            UseageWcf.AddFeatureUse("CancelBuffersWorker");
            Console.WriteLine("Cancelling running buffers job in " + server);
            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                foreach (TreeViewItemVM tvi in sqlServerVm.Children)
                {
                    // Children are matched by their exact runtime type name, so a type derived
                    // from SqlServerMemoryVM would not match. The loop does not stop early, so
                    // every matching child is cancelled.
                    if (tvi.GetType().Name == "SqlServerMemoryVM")
                    {
                        var memVm = (SqlServerMemoryVM)tvi;
                        memVm.CancelBuffersQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
        }
        #endregion

        #region Monitoring
        /// <summary>
        /// Refreshes database permissions on the server model, then turns them into a DbPerm list
        /// through GetDbPermList.
        /// </summary>
        [OperationBehavior]
        public async Task<List<DbPerm>> RequestRefreshDbPerms(string server)
        {
            UseageWcf.AddFeatureUse("RequestRefreshDbPerms");
            List<DbPerm> dbPermList = new List<DbPerm>();
            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm != null)
                { 
                    // GetDbPerms must complete before GetDbPermList reads the server model, which
                    // is why it is awaited first.
                    await sqlServerVm?.ServerModel.GetDbPerms();
                    dbPermList = GetDbPermList(sqlServerVm.ServerModel);
                }
                else
                {
                    // A server that cannot be found is logged as an error, and the empty list is
                    // returned.
                    logger.Error("RequestRefreshDbPerms sqlServerVm is null");
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return dbPermList;
        }

        /// <summary>
        /// Synchronous: RefreshData runs on the calling thread before BuffersList is read.
        /// </summary>
        [OperationBehavior]
        public List<Buffer> RequestDbBuffers(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbBuffers");
            List<Buffer> returnList = new List<Buffer>();
            Console.WriteLine("returning DbBuffers for " + server + " - " + db);
            try
            {
                // The database view-model's memory child is found by the name "SqlDbMemoryVM" and
                // cast before it is refreshed.
                var bufferVm = (SqlDbMemoryVM)TVIHelper.GetTVIChildVm(GetSqlDbVm(server, db), "SqlDbMemoryVM");
                bufferVm.RefreshData();
                returnList = bufferVm.BuffersList;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return returnList;
        }

        [OperationBehavior]
        public List<SqlQuery> RequestDbQueries(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbQueries");
            List<SqlQuery> returnList = new List<SqlQuery>();
            Console.WriteLine("returning DbQueries for " + server + " - " + db);
            try
            {
                var queryVm = (SqlQueriesVM)TVIHelper.GetTVIChildVm(GetSqlDbVm(server, db), "SqlQueriesVM");
                // Wait blocks the calling thread until the refresh finishes. A failure inside the
                // refresh arrives as an AggregateException, which the catch below handles like any
                // other exception.
                queryVm.RefreshRecentQueries().Wait();
                returnList = queryVm.SqlQueries.ListQueries;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return returnList;
        }

        /// <summary>
        /// Chooses server-wide or database-scoped query statistics depending on whether db is null
        /// or empty, then runs one of four refreshes selected by type.
        /// </summary>
        [OperationBehavior]
        public async Task<List<SqlQuery>> RequestSqlQueries(string server, string db, string type)
        {
            UseageWcf.AddFeatureUse("RequestSqlQueries");
            List<SqlQuery> ListQueries = new List<SqlQuery>();
            Console.WriteLine("returning RequestSlowQueries for " + server + " - " + db);
            // Built before the try block so the exception handler can report which arguments led
            // to the failure.
            string debugParams = $"server: {server}, db: {db}, type: {type}";
            try
            {
                // A null or empty db means the request covers the whole server, so the server
                // view-model's SqlQueriesVM child is used.
                if (string.IsNullOrEmpty(db))
                {
                    var sqlServerVm = GetSqlServerVm(server);
                    var queryVm = (SqlQueriesVM)TVIHelper.GetTVIChildVm(sqlServerVm, "SqlQueriesVM");
                    // type is compared case-sensitively against "slow", "recent", "expensivecpu"
                    // and "expensivereads". Any other value matches no case and returns the empty
                    // list; for example, "Slow" returns zero queries without an error.
                    switch (type)
                    {
                        case "slow":
                            {
                                await queryVm.RefreshSlowQueries();
                                ListQueries = queryVm.SqlQueries.ListSlowQueries;
                                logger.Info("Slow server queries found by service: " + queryVm.SqlQueries.ListSlowQueries.Count);
                                break;
                            }
                        case "recent":
                            {
                                await queryVm.RefreshRecentQueries();
                                ListQueries = queryVm.SqlQueries.ListRecentQueries;
                                break;
                            }
                        case "expensivecpu":
                            {
                                await queryVm.RefreshExpensiveCpu();
                                ListQueries = queryVm.SqlQueries.ListCpuQueries;
                                break;
                            }
                        case "expensivereads":
                            {
                                await queryVm.RefreshExpensiveReads();
                                ListQueries = queryVm.SqlQueries.ListReadsQueries;
                                break;
                            }
                    }
                } else
                {
                    // With a database name, the database's SqlDbQueriesVM child is found through
                    // GetSqlDbChildVm instead of TVIHelper. The same four type strings then select
                    // the refresh and the list that is read afterwards.
                    var dbVm = GetSqlDbVm(server, db);
                    var queryVm = ((SqlDbQueriesVM)GetSqlDbChildVm(dbVm, "SqlDbQueriesVM"));
                    switch (type)
                    {
                        case "slow":
                            {
                                await queryVm.RefreshSlowQueries();
                                ListQueries = queryVm.SqlQueries.ListSlowQueries;
                                logger.Info("Slow database queries found by service: " + queryVm.SqlQueries.ListSlowQueries.Count);
                                break;
                            }
                        case "recent":
                            {
                                await queryVm.RefreshRecentQueries();
                                ListQueries = queryVm.SqlQueries.ListRecentQueries;
                                break;
                            }
                        case "expensivecpu":
                            {
                                await queryVm.RefreshExpensiveCpu();
                                ListQueries = queryVm.SqlQueries.ListCpuQueries;
                                break;
                            }
                        case "expensivereads":
                            {
                                await queryVm.RefreshExpensiveReads();
                                ListQueries = queryVm.SqlQueries.ListReadsQueries;
                                break;
                            }
                    }
                }

            }
            catch (Exception ex)
            {
                // debugParams is passed along so the processed exception carries the server,
                // database and type values.
                ProcessException(ex, "debug Params: " + debugParams);
                logger.Error(ex);
            }
            return ListQueries;
        }

        /// <summary>
        /// Refreshes the operations of one plan handle on the server-level queries view-model and
        /// returns ListExecutionPlanOperations. Wait blocks the calling thread until the refresh
        /// completes.
        /// </summary>
        [OperationBehavior]
        public List<SqlExecutionPlanOperation> RequestExePlanOperations(string server, string planHandle)
        {
            UseageWcf.AddFeatureUse("RequestExePlanOperations");
            List<SqlExecutionPlanOperation> returnList = new List<SqlExecutionPlanOperation>();
            try
            {
                var queryVm = (SqlQueriesVM)TVIHelper.GetTVIChildVm(GetSqlServerVm(server), "SqlQueriesVM");
                queryVm.SqlQueries.RefreshExePlanOperationsAsync(planHandle).Wait();
                returnList = queryVm.SqlQueries.ListExecutionPlanOperations;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            Console.WriteLine("returning ExePlanOperations for " + server );
            return returnList;
        }

        /// <summary>
        /// Fetches the execution plan for a plan handle from either an on-premises server or an
        /// Azure database. It then removes characters that are invalid in XML and checks that the
        /// string serializes before returning it.
        /// </summary>
        [OperationBehavior]
        public async Task<string> GetExePlan(string server, string planHandle)
        {
            UseageWcf.AddFeatureUse("GetExePlan");

            // Starts empty, so an unmatched server still reaches the XML clean-up and the
            // serialization test with an empty string.
            string plan = "";

            try
            {
                // check for OnPremDb or Azure db
                var controllableVm = GetControllableServerObjectVm(server, InstanceType.OnPremSQL);
                // The on-premises lookup is tried first. Only when it finds nothing is the same
                // name looked up as an Azure database.
                if (controllableVm == null)
                {
                    controllableVm = GetControllableServerObjectVm(server, InstanceType.AzureDbSQL);
                }

                // The concrete type of the found view-model selects the path. If it is neither
                // SqlServerVM nor AzureDbVM, plan stays empty.
                if (controllableVm is SqlServerVM)
                {
                    var sqlServerVm = GetSqlServerVm(server);
                    var queryVm = (SqlQueriesVM)TVIHelper.GetTVIChildVm(sqlServerVm, "SqlQueriesVM");
                    // The plan query runs on a thread-pool thread through Task.Run, and its result
                    // is awaited.
                    plan = await Task.Run(async () => { return await queryVm.SqlQueries.GetExePlan(planHandle); }); 
                }

                if (controllableVm is AzureDbVM)
                {
                    // For Azure, the server argument identifies the database view-model.
                    // GetAzureDbExePlanAsync then receives that view-model's parent server name
                    // and its database name.
                    var dbVm = GetAzureDbVm(server);
                    // need to now find the database under the Azure server
                    plan = await Task.Run(async () => { return await GetAzureDbExePlanAsync(dbVm.ParentAzureServerVM.Name, dbVm.DbName, planHandle); } );
                }

                // remove invalid xml characters that were breaking and preventing returning plan to client
                plan = Helper.RemoveInvalidXMLChars(plan);

                // test serialization of string
                Exception e = Helper.TestSerialization(plan, false);
                // A plan that fails the serialization test is logged and replaced by an empty
                // string instead of being sent.
                if (e != null)
                {
                    logger.Error(e, "Plan failed serialization test");
                    // Returning here skips the console and trace messages written at the end of
                    // the method.
                    return "";
                }

            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            Console.WriteLine("returning GetExePlan for " + server);
            logger.Trace("Returning GetExePlan");
            return plan;
        }

        /// <summary>
        /// Refreshes the schema events from the default trace for one database through its
        /// DefaultTraceVM child and returns ListSchema. The default-trace methods that follow use
        /// the same pattern, each calling a different refresh and reading the matching list.
        /// </summary>
        [OperationBehavior]
        public async Task<List<DefaultTraceSchema>> RequestDbDefaultTraceSchema(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceSchema");
            List<DefaultTraceSchema> ListSchemas = new List<DefaultTraceSchema>();
            Console.WriteLine("returning DefaultTraceSchema for " + server + " - " + db);
            try
            {
                var dbVm = GetSqlDbVm(server, db);
                var schemaVm = (DefaultTraceVM)TVIHelper.GetTVIChildVm(dbVm, "DefaultTraceVM");
                // The refresh must finish before ListSchema is read.
                await schemaVm.RefreshSchema();
                ListSchemas = schemaVm.ListSchema;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            Console.WriteLine("returning entries: " + ListSchemas.Count);
            return ListSchemas;
        }

        /// <summary>
        /// Security events version of the pattern: RefreshSecurity fills ListSecurity.
        /// </summary>
        [OperationBehavior]
        public async Task<List<DefaultTraceSecurity>> RequestDbDefaultTraceSecurity(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceSecurity");
            List<DefaultTraceSecurity> ListSecurity = new List<DefaultTraceSecurity>();
            Console.WriteLine("returning RequestDbDefaultTraceSecurity for " + server + " - " + db);
            try
            {
                var dbVm = GetSqlDbVm(server, db);
                var schemaVm = (DefaultTraceVM)TVIHelper.GetTVIChildVm(dbVm, "DefaultTraceVM");
                await schemaVm.RefreshSecurity();
                ListSecurity = schemaVm.ListSecurity;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            Console.WriteLine("returning entries: " + ListSecurity.Count);
            return ListSecurity;
        }

        /// <summary>
        /// Growth events version of the pattern: RefreshGrowths fills ListGrowths.
        /// </summary>
        [OperationBehavior]
        public async Task<List<DefaultTraceGrowth>> RequestDbDefaultTraceGrowths(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceGrowth");
            List<DefaultTraceGrowth> returnList = new List<DefaultTraceGrowth>();
            Console.WriteLine("returning RequestDbDefaultTraceGrowth for " + server + " - " + db);
            try
            {
                var dbVm = GetSqlDbVm(server, db);
                var schemaVm = (DefaultTraceVM)TVIHelper.GetTVIChildVm(dbVm, "DefaultTraceVM");
                await schemaVm.RefreshGrowths();
                returnList = schemaVm.ListGrowths;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            Console.WriteLine("returning Growth: " + returnList.Count);
            return returnList;
        }

        /// <summary>
        /// Error events version of the pattern: RefreshErrors fills ListErrors.
        /// </summary>
        [OperationBehavior]
        public async Task<List<DefaultTraceError>> RequestDbDefaultTraceErrors(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceError");
            List<DefaultTraceError> returnList = new List<DefaultTraceError>();
            Console.WriteLine("returning RequestDbDefaultTraceError for " + server + " - " + db);
            try
            {
                var dbVm = GetSqlDbVm(server, db);
                var schemaVm = (DefaultTraceVM)TVIHelper.GetTVIChildVm(dbVm, "DefaultTraceVM");
                await schemaVm.RefreshErrors();
                returnList = schemaVm.ListErrors;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            Console.WriteLine("returning entries: " + returnList.Count);
            return returnList;
        }

        /// <summary>
        /// Full-text events version of the pattern: RefreshFullText fills ListFullText.
        /// </summary>
        [OperationBehavior]
        public async Task<List<DefaultTraceFullText>> RequestDbDefaultTraceFullText(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceFullText");
            List<DefaultTraceFullText> returnList = new List<DefaultTraceFullText>();
            Console.WriteLine("returning RequestDbDefaultTraceFullText for " + server + " - " + db);
            try
            {
                var dbVm = GetSqlDbVm(server, db);
                var schemaVm = (DefaultTraceVM)TVIHelper.GetTVIChildVm(dbVm, "DefaultTraceVM");
                await schemaVm.RefreshFullText();
                returnList = schemaVm.ListFullText;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            Console.WriteLine("returning entries: " + returnList.Count);
            return returnList;
        }

        /// <summary>
        /// Synchronous like RequestDbBuffers: the TranLogVM child is refreshed on the calling
        /// thread, and its ListTranLogEntries is returned.
        /// </summary>
        [OperationBehavior]
        public List<TranLogEntry> RequestDbTranLog(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbTranLog");
            List<TranLogEntry> returnList = new List<TranLogEntry>();
            Console.WriteLine("returning TranLogEntries for " + server + " - " + db);
            try
            {
                var tranVm = (TranLogVM)TVIHelper.GetTVIChildVm(GetSqlDbVm(server, db), "TranLogVM");
                tranVm.RefreshData();
                returnList = tranVm.ListTranLogEntries;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return returnList;
        }

        /// <summary>
        /// Loads alert triggers for a server through the alerter view-model chosen by server and
        /// instance type, then copies them into a new ObservableCollection.
        /// </summary>
        [OperationBehavior]
        public async Task<ObservableCollection<Trigger>> RequestTriggers(string server, InstanceType instanceType)
        {
            UseageWcf.AddFeatureUse("RequestTriggers");
            ObservableCollection<Trigger> triggers = new ObservableCollection<Trigger>();

            try
            {
                // A null alerter skips the refresh and returns an empty collection.
                var alerter = GetAlerterVmFromInstance(server, instanceType);

                if (alerter != null)
                { 
                    await alerter.RefreshTriggersFromDb(server, instanceType);
                    // Triggers are copied one at a time after the refresh completes. The returned
                    // collection is new, but the Trigger objects are shared with the alerter.
                    foreach (Trigger t in alerter.Triggers.ListTriggers)
                        triggers.Add(t);
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }

            logger.Info($"RequestTriggers() got {triggers.Count} triggers for " + server);
            return triggers;
        }

        /// <summary>
        /// Returns the raw text of the SQL alert ignore list file in the application data folder.
        /// It returns an empty string when the file does not exist or cannot be read.
        /// </summary>
        [OperationBehavior]
        public string RequestSqlIgnoreList()
        {
            UseageWcf.AddFeatureUse("RequestSqlIgnoreList");

            string ret = "";
            // SaveSqlIgnoreList builds the same path. Both methods must point at the same file for
            // a saved list to be read back.
            string file = _appDataFolder + "\\AlertIgnoreSql.xml";
            try
            {
                // load from xml file in AppData if exists
                if (System.IO.File.Exists(file))
                {
                    // The content is returned unparsed; no XML validation happens on read.
                    ret = System.IO.File.ReadAllText(file);
                }
            }
            catch (Exception ex)
            {
                // The file path is included in the message passed to ProcessException.
                string errorMessage = "RequestSqlIgnoreList(" + file + ")," + ex.Message;
                logger.Error(ex);
                ProcessException(ex, errorMessage);
            }
            return ret;
        }

        /// <summary>
        /// Stores the ignore list by parsing the supplied text as XML and saving it to
        /// AlertIgnoreSql.xml.
        /// </summary>
        [OperationBehavior]
        public void SaveSqlIgnoreList(string xmlContent)
        {
            UseageWcf.AddFeatureUse("SaveSqlIgnoreList");
            Console.WriteLine("Saving Ignore List");
            string file = _appDataFolder + "\\AlertIgnoreSql.xml";
            try
            {
                // Parsing comes first, so malformed content throws before the file is written and
                // any existing list stays in place. The exception is processed here, and the
                // caller is not told. The saved file is the re-serialized document, so its layout
                // may differ from the text that was sent.
                XDocument xDoc = XDocument.Parse(xmlContent);
                xDoc.Save(file);
            }
            catch (Exception ex)
            {
                string errorMessage = "SaveSqlIgnoreList(" + file + ")";
                logger.Error(errorMessage + ", " + ex);
                ProcessException(ex, errorMessage);
            }
        }
        #endregion
    }
}
