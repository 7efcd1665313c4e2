using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using priteZaCommon.Vm;
using priteZaCommon.Helpers;
using priteZaCommon.Vm.Sql;
using priteZaCommon.DTO;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Vm.Azure;
using Buffer = priteZaCommon.DTO.Sql.Buffer;
using ErrorLog = priteZaCommon.Models.Sql.ErrorLog;
using priteZaCommon.DTO_Mapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.Helper;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        /// <summary>
        /// Every operation here follows one pattern: record feature use, do the work inside try,
        /// hand any exception to ProcessException and return the empty default. A client therefore
        /// gets an empty result, not a fault, when a server or database cannot be found or queried,
        /// and cannot tell failure from no data.
        /// </summary>
        [OperationBehavior]
        public ErrorLogResponse RequestErrorLog(ErrorLogRequest request)
        { 
            // The feature key is recorded before any work, so failed calls are counted too.
            // Several keys differ from their method names (GetIndexCurrentUsageAsync records
            // "RequestIndexCurrentUsage"), so usage figures depend on these exact strings.
            UseageWcf.AddFeatureUse("RequestErrorLog");
            Console.WriteLine("Requesting errorlog for " + request.ServerName + "...");
            var response = new ErrorLogResponse();
            try
            {
                // If no server VM is found for the name, the loop below throws. The catch handles
                // it and the empty response is returned.
                var sqlServerVM = (SqlServerVM)GetSqlServerVm(request.ServerName);
                foreach (TreeViewItemVM tvivem in sqlServerVM.Children)
                {
                    // Matching uses the exact runtime type name, so a subclass of ErrorLogVM would
                    // not match. If several children matched, the last one's content would win.
                    if (tvivem.GetType().Name == "ErrorLogVM")
                    {
                        response = ((ErrorLogVM)tvivem).GetErrorLogContentFromSql(request.SearchString, request.ArchiveNumber, request.SuppressDlls);
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            Console.WriteLine("returning errorlog for " + request.ServerName);
            return response;
        }

        [OperationBehavior]
        public async Task<List<HealthCheck>> RequestSqlServerHealthChecks(string server, bool includeBlitzDbObjects)
        {
            UseageWcf.AddFeatureUse("RequestSqlServerHealthChecks");
            var ListChecks = new List<HealthCheck>();
            Console.WriteLine("returning sqlserverhealthcheck for " + server);
            try
            {
                // An unknown server makes the loop throw. The catch handles it and the empty list
                // is returned.
                var sqlServerVm = GetSqlServerVm(server);
                foreach (TreeViewItemVM tvivm in sqlServerVm.Children)
                {
                    if (tvivm.GetType().Name == "SqlServerHealthCheckVM")
                    {
                        var hcVm = (SqlServerHealthCheckVM)tvivm;
                        // The refresh must finish before ListServerHealthChecks is read, or the
                        // previous run's checks would be returned.
                        await hcVm.RefreshHealthChecks(includeBlitzDbObjects);
                        ListChecks = hcVm.ListServerHealthChecks;
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            return ListChecks;
        }

        [OperationBehavior]
        public async Task<List<HealthCheck>> RequestSqlDbHealthChecks(string server, string db, DbHealthcheckMode mode = DbHealthcheckMode.DBCC)
        {
            UseageWcf.AddFeatureUse("RequestSqlDbHealthChecks");
            var ListChecks = new List<HealthCheck>();
            Console.WriteLine("returning sqlDbhealthcheck for " + server + " - " + db);
            try
            {
                var sqlDbVm = GetSqlDbVm(server, db);
                var chkVm = (SqlDbHealthCheckVM)TVIHelper.GetTVIChildVm(sqlDbVm, "SqlDbHealthCheckVM");
                // The refreshed checks are returned straight from here. ListChecks is returned
                // only when an exception was caught.
                return await chkVm.Healthchecks.RefreshHealthChecks(mode);
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            return ListChecks;
        }

        [OperationBehavior]
        public async Task<List<IndexUsageStat>> GetIndexCurrentUsageAsync(string server, string db, InstanceType logInstanceType = InstanceType.OnPrem)
        {
            UseageWcf.AddFeatureUse("RequestIndexCurrentUsage");
            var ls = new List<IndexUsageStat>();
            Console.WriteLine("returning IndexCurrentUsage for " + server + " - " + db);
            try
            {
                // Only OnPrem and AzureDB are handled; any other instance type returns the empty
                // list. Nothing in this method awaits, so it completes synchronously despite its
                // async signature.
                if (logInstanceType == InstanceType.OnPrem)
                {
                    var dbVm = GetSqlDbVm(server, db);
                    // For on-prem the timestamp is kept on the parent server VM; for Azure it is
                    // kept on the database VM. It is set before the child lookup, so it changes
                    // even if that lookup throws.
                    dbVm.ParentSqlServerVM.LastTimeIndexCurrentUsageRequested = DateTime.Now;
                    var indexVm = (IServerIndexVM)TVIHelper.GetTVIChildVm(dbVm, "IndexesVM");
                    // ToList builds a new list, so the caller gets a snapshot of the stats at this
                    // moment.
                    ls = indexVm.Indexes.ListCurrentUsageStats.ToList();
                }

                if (logInstanceType == InstanceType.AzureDB)
                {
                    var azureDbVm = GetAzureDbVm(server, db);
                    azureDbVm.LastTimeIndexCurrentUsageRequested = DateTime.Now;
                    var indexVm = (IServerIndexVM)TVIHelper.GetTVIChildVm(azureDbVm, "AzureDbIndexesVM");
                    ls = indexVm.Indexes.ListCurrentUsageStats.ToList();
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            Console.WriteLine("Current indexes found: " + ls.Count);
            return ls;
        }

        [OperationBehavior]
        public async Task<List<IndexUsageStat>> GetIndexTotalUsageAsync(string server, string db, InstanceType instanceType = InstanceType.OnPrem)
        {
            UseageWcf.AddFeatureUse("RequestIndexTotalUsage");
            var ListStats = new List<IndexUsageStat>();
            try
            {
                var indexVm = GetIndexVm(server, db, instanceType);
                // GetIndexVm can return null for an unmatched server, database or instance type.
                // The call then returns the empty list.
                if (indexVm != null)
                {
                    // The total-usage refresh has to complete before ListTotalUsageStats is read.
                    await indexVm.Indexes.RefreshTotalUsage();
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

        [OperationBehavior]
        public async Task<List<FragmentIndex>> GetIndexPartitionsListAsync(string server, string db, InstanceType instanceType = InstanceType.OnPrem)
        {
            UseageWcf.AddFeatureUse("RequestIndexPartitionsList");
            var returnList = new List<FragmentIndex>();
            Console.WriteLine("returning IndexPartitionsList for " + server + " - " + db);
            try
            {
                var indexVm = GetIndexVm(server, db, instanceType);
                if (indexVm != null)
                {
                    // The partitions list is filled by this call; reading ListIndexFragPartitions
                    // first would return stale or empty data.
                    await indexVm.Indexes.PopulateIndexPartitionsList();
                    returnList = indexVm.Indexes.ListIndexFragPartitions.ToList();
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            return returnList;
        }

        [OperationBehavior]
        public async Task<List<IndexMissing>> GetIndexMissingAsync(string server, string db, InstanceType instanceType = InstanceType.OnPrem)
        {
            UseageWcf.AddFeatureUse("RequestIndexMissing");
            var ListMissing = new List<IndexMissing>();
            Console.WriteLine("returning RequestIndexMissing for " + server + " - " + db);
            try
            {
                var indexVm = GetIndexVm(server, db, instanceType);
                if (indexVm != null)
                {
                    await indexVm.RefreshMissing();
                    // The refreshed list is returned from here; ListMissing in this method is only
                    // the fallback for a null VM or an exception.
                    return indexVm.Indexes.ListMissing;
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            return ListMissing;
        }

        [OperationBehavior]
        public async Task<List<IndexUnused>> GetIndexUnusedAsync(string server, string db, InstanceType instanceType = InstanceType.OnPrem)
        {
            UseageWcf.AddFeatureUse("RequestIndexUnused");
            try
            {
                var indexVm = GetIndexVm(server, db, instanceType);
                if (indexVm != null)
                {
                    await indexVm.RefreshUnused();
                    Console.WriteLine($"returning {indexVm.Indexes.ListUnused.Count} indexes RequestIndexUnused for " + server + " - " + db);
                    // An unmatched VM or a failure falls through to the fresh empty list below.
                    return indexVm.Indexes.ListUnused;
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            Console.WriteLine("returning 0 indexes RequestIndexUnused for " + server + " - " + db);
            return new List<IndexUnused>();
        }

        [OperationBehavior]
        public async Task<Dictionary<string, int>> GetSqlServerMissingIndexDbCounts(string server)
        {
            UseageWcf.AddFeatureUse("GetSqlServerMissingIndexDbCounts");
            try
            {
                var svm = GetSqlServerVm(server);
                if (svm != null)
                {
                    // The result maps a string key to a count. An unknown server yields an empty
                    // dictionary rather than null.
                    return await _indexManager.GetSqlServerMissingIndexDbCounts(svm.ServerModel);
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            return new Dictionary<string, int>();
        }

        [OperationBehavior]
        public async Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(string server)
        {
            UseageWcf.AddFeatureUse("GetSqlServerUnusedIndexDbCounts");
            try
            {
                var svm = GetSqlServerVm(server);
                if (svm != null)
                {
                    return await _indexManager.GetSqlServerUnusedIndexDbCounts(svm.ServerModel);
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
            }
            return new Dictionary<string, int>();
        }

        [OperationBehavior]
        public void CancelIndexWorker(string server, string db, InstanceType instanceType = InstanceType.OnPrem)
        {
            UseageWcf.AddFeatureUse("CancelIndexWorker");
            Console.WriteLine("Cancelling running index job in " + server + " - " + db);
            try
            {
                IServerIndexVM iVm = GetIndexVm(server, db, instanceType);
                // Nothing is cancelled, and no error is raised, when no index VM matches the
                // server, database and instance type.
                iVm?.Indexes.CancelQuery();
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
        }

        [OperationBehavior]
        public void CancelBuffersWorker(string server)
        {
            UseageWcf.AddFeatureUse("CancelBuffersWorker");
            Console.WriteLine("Cancelling running buffers job in " + server);
            try
            {
                var svm = GetSqlServerVm(server);
                // A null server VM throws here. The catch logs it and nothing is cancelled. Every
                // SqlServerMemoryVM child found is asked to cancel, not just the first.
                foreach (TreeViewItemVM tvi in svm.Children)
                {
                    if (tvi.GetType().Name == "SqlServerMemoryVM")
                    {
                        ((SqlServerMemoryVM)tvi).CancelBuffersQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
        }

        [OperationBehavior]
        public async Task<List<DbPerm>> RequestRefreshDbPerms(string server)
        {
            UseageWcf.AddFeatureUse("RequestRefreshDbPerms");
            var dbPermList = new List<DbPerm>();
            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm != null)
                {
                    // GetDbPerms must complete before GetDbPermList reads the server model, or the
                    // list would reflect earlier permissions.
                    await sqlServerVm?.ServerModel.GetDbPerms();
                    dbPermList = GetDbPermList(sqlServerVm.ServerModel);
                }
                else
                {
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

        [OperationBehavior]
        public List<Buffer> RequestDbBuffers(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbBuffers");
            var BufferList = new List<Buffer>();
            Console.WriteLine("returning DbBuffers for " + server + " - " + db);
            try
            {
                // A database that cannot be found makes the child lookup or cast fail. The catch
                // then returns the empty list.
                var sqlDbMemVm = (SqlDbMemoryVM)TVIHelper.GetTVIChildVm(GetSqlDbVm(server, db), "SqlDbMemoryVM");
                // RefreshData runs to completion here before BuffersList is read.
                sqlDbMemVm.RefreshData();
                BufferList = sqlDbMemVm.BuffersList;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return BufferList;
        }

        [OperationBehavior]
        public List<SqlQuery> RequestDbQueries(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbQueries");
            var ListQueries = new List<SqlQuery>();
            Console.WriteLine("returning DbQueries for " + server + " - " + db);
            try
            {
                var queryVm = (SqlQueriesVM)TVIHelper.GetTVIChildVm(GetSqlDbVm(server, db), "SqlQueriesVM");
                // The recent-queries refresh runs before ListQueries is read.
                queryVm.RefreshRecentQueries();
                ListQueries = queryVm.SqlQueries.ListQueries;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }

            return ListQueries;
        }

        [OperationBehavior]
        public async Task<List<SqlQuery>> RequestSqlQueries(string server, string db, string type)
        {
            UseageWcf.AddFeatureUse("RequestSqlQueries");
            var ListQueries = new List<SqlQuery>();
            Console.WriteLine("returning RequestSlowQueries for " + server + " - " + db);
            // Built before the try so the catch can report the request's parameters.
            string debugParams = $"server: {server}, db: {db}, type: {type}";
            try
            {
                // A null or empty db selects server-wide queries; any other value targets that
                // single database.
                if (string.IsNullOrEmpty(db))
                {
                    var svm = GetSqlServerVm(server);
                    var queryVm = (SqlQueriesVM)TVIHelper.GetTVIChildVm(svm, "SqlQueriesVM");
                    // The match is exact and case-sensitive. Any type other than these four
                    // strings leaves the list empty without an error.
                    switch (type)
                    {
                        case "slow":
                            await queryVm.RefreshSlowQueries();
                            ListQueries = queryVm.SqlQueries.ListSlowQueries;
                            logger.Info("Slow server queries found by service: " + queryVm.SqlQueries.ListSlowQueries.Count);
                            break;
                        case "recent":
                            await queryVm.RefreshRecentQueries();
                            ListQueries = queryVm.SqlQueries.ListRecentQueries;
                            break;
                        case "expensivecpu":
                            await queryVm.RefreshExpensiveCpu();
                            ListQueries = queryVm.SqlQueries.ListCpuQueries;
                            break;
                        case "expensivereads":
                            await queryVm.RefreshExpensiveReads();
                            ListQueries = queryVm.SqlQueries.ListReadsQueries;
                            break;
                    }
                }
                else //specific db
                {
                    var dbVm = GetSqlDbVm(server, db);
                    // At database level the child comes from GetSqlDbChildVm as a SqlDbQueriesVM.
                    // The server-level branch uses TVIHelper and SqlQueriesVM.
                    var queryVm = (SqlDbQueriesVM)GetSqlDbChildVm(dbVm, "SqlDbQueriesVM");
                    switch (type)
                    {
                        case "slow":
                            await queryVm.RefreshSlowQueries();
                            ListQueries = queryVm.SqlQueries.ListSlowQueries;
                            logger.Info("Slow database queries found by service: " + queryVm.SqlQueries.ListSlowQueries.Count);
                            break;
                        case "recent":
                            await queryVm.RefreshRecentQueries();
                            ListQueries = queryVm.SqlQueries.ListRecentQueries;
                            break;
                        case "expensivecpu":
                            await queryVm.RefreshExpensiveCpu();
                            ListQueries = queryVm.SqlQueries.ListCpuQueries;
                            break;
                        case "expensivereads":
                            await queryVm.RefreshExpensiveReads();
                            ListQueries = queryVm.SqlQueries.ListReadsQueries;
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                ProcessException(ex, "debug Params: " + debugParams);
                logger.Error(ex);
            }
            return ListQueries;
        }

        [OperationBehavior]
        public List<SqlExecutionPlanOperation> RequestExePlanOperations(string server, string planHandle)
        {
            UseageWcf.AddFeatureUse("RequestExePlanOperations");
            var ListOperations = new List<SqlExecutionPlanOperation>();
            try
            {
                var svm = GetSqlServerVm(server);
                var queryVm = (SqlQueriesVM)TVIHelper.GetTVIChildVm(svm, "SqlQueriesVM");
                queryVm.SqlQueries.RefreshExePlanOperationsAsync(planHandle);
                ListOperations = queryVm.SqlQueries.ListExecutionPlanOperations;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            Console.WriteLine("returning ExePlanOperations for " + server);
            return ListOperations;
        }

        [OperationBehavior]
        public async Task<string> GetExePlan(string server, string planHandle)
        {
            UseageWcf.AddFeatureUse("GetExePlan");
            string plan = "";
            try
            {
                // The on-prem lookup is tried first; the Azure lookup runs only when it returns
                // null. Despite its name, svrOnPrem holds whichever VM was found.
                var svrOnPrem = GetControllableServerObjectVm(server, InstanceType.OnPrem);
                if (svrOnPrem == null)
                {
                    svrOnPrem = GetControllableServerObjectVm(server, InstanceType.AzureDB);
                }
                // If neither lookup finds a VM, both type checks fail and plan stays empty.
                if (svrOnPrem is SqlServerVM)
                {
                    var svm = GetSqlServerVm(server);
                    var queryVm = (SqlQueriesVM)TVIHelper.GetTVIChildVm(svm, "SqlQueriesVM");
                    plan = await Task.Run(async () => await queryVm.SqlQueries.GetExePlan(planHandle));
                }
                if (svrOnPrem is AzureDbVM)
                {
                    // The Azure database VM is looked up by server name alone. Its parent server
                    // name and database name then select the plan.
                    var dbVm = GetAzureDbVm(server);
                    plan = await Task.Run(async () => await GetAzureDbExePlanAsync(dbVm.ParentAzureServerVM.Name, dbVm.DbName, planHandle));
                }
                // Characters invalid in XML are removed first. If the plan still fails the
                // serialization test, an empty string is returned in place of a plan that could
                // not be serialized.
                plan = Helper.RemoveInvalidXMLChars(plan);
                var testException = Helper.TestSerialization(plan);
                if (testException != null)
                {
                    logger.Error(testException, "Plan failed serialization test");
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

        [OperationBehavior]
        public async Task<List<DefaultTraceSchema>> RequestDbDefaultTraceSchema(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceSchema");
            var ListSchemas = new List<DefaultTraceSchema>();
            Console.WriteLine("returning DefaultTraceSchema for " + server + " - " + db);
            try
            {
                var dbVm = GetSqlDbVm(server, db);
                // All default-trace operations share this DefaultTraceVM child. Each one refreshes
                // a single category and then reads only that category's list.
                var schemaVm = (DefaultTraceVM)TVIHelper.GetTVIChildVm(dbVm, "DefaultTraceVM");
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

        [OperationBehavior]
        public async Task<List<DefaultTraceSecurity>> RequestDbDefaultTraceSecurity(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceSecurity");
            var ListSecurity = new List<DefaultTraceSecurity>();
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

        [OperationBehavior]
        public async Task<List<DefaultTraceGrowth>> RequestDbDefaultTraceGrowths(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceGrowth");
            var returnList = new List<DefaultTraceGrowth>();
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

        [OperationBehavior]
        public async Task<List<DefaultTraceError>> RequestDbDefaultTraceErrors(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceError");
            var returnList = new List<DefaultTraceError>();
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

        [OperationBehavior]
        public async Task<List<DefaultTraceFullText>> RequestDbDefaultTraceFullText(string server, string db)
        {
            UseageWcf.AddFeatureUse("RequestDbDefaultTraceFullText");
            var returnList = new List<DefaultTraceFullText>();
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
    }
}
