/*
 * Resolves a server or database name to a live view-model in the Windows service's ServerVmsList,
 * then asks that view-model's model for data: query-store plans, MySQL sys-schema views, InnoDB
 * status, PostgreSQL statement statistics, log entries and deadlocks, and stored history for
 * PostgreSQL and MySQL instances. The private Get...Vm lookups walk ServerVmsList, and for
 * databases each server's child nodes, by type and name. The public operations call one lookup,
 * refresh the found model and then read the list that refresh filled. Each public operation
 * catches exceptions, logs them and returns null, an empty string or an empty list instead of
 * throwing. The garbage-collection helpers throttle forced collections using refresh counters and
 * a timestamp shared with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using Newtonsoft.Json;
using Microsoft.Data.SqlClient;
using priteZaCommon;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using NLog;
using NLog.Targets;
using NLog.Targets.Wrappers;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.Dapper;
using priteZaCommon.Model.MySql.Dapper.SysViews;
using priteZaCommon.Model.MySql.SysViews;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.Sql;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        #region Query Store
        /// <summary>
        /// Resolves the query store for server and db and returns its execution plan text for the
        /// given query and optional plan id. Any exception raised while resolving or awaiting is
        /// logged, and the method returns null.
        /// </summary>
        [OperationBehavior]
        public async Task<string> QsGetExePlan(string server, string db, long queryId, long? planId)
        {
            try
            {
                return await GetQueryStore(server, db)?.GetExePlan(queryId, planId);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }
        /// <summary>
        /// Returns the plan history for a plan hash between startTime and endTime from the
        /// database's query store, or null after logging any exception.
        /// </summary>
        [OperationBehavior]
        public async Task<QueryStorePlanHistory> QsGetPlanHistory(string server, string db, string planHash, DateTime startTime, DateTime endTime)
        {
            try
            {
                return await GetQueryStore(server, db)?.GetPlanHistory(planHash, startTime, endTime);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Reads the query store's properties for one database; any failure is logged and yields
        /// null.
        /// </summary>
        [OperationBehavior]
        public async Task<QueryStoreProperties> QsGetQueryStoreProperties(string server, string db)
        {
            try
            {
                return await GetQueryStore(server, db)?.GetQueryStoreProperties();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        [OperationBehavior]
        public async Task<List<QueryStoreHealthCheck>> QsGetSpBlitz(string server, string db, DateTime startTime, DateTime endTime)
        {
            logger.Info("QsGetSpBlitz, server: " + server + ", DB: " + db);
            try
            {
                var store = GetQueryStore(server, db);
                // This explicit check gives a log entry naming the server and DB when the store
                // cannot be resolved, which the other Qs operations do not do.
                if (store == null)
                {
                    logger.Error("QsGetSpBlitz did NOT find requested DB, server: " + server + ", DB: " + db);
                    return null;
                }
                return await store.GetDbBlitz(startTime, endTime);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Requests a logged collection on the first pass, while the counter is still zero, or once
        /// the total refresh count has moved more than _serverRefreshesBetweenGCs past the count at
        /// the last request. For example, with the last request at 10 and a gap of 5, the next
        /// request happens at 16. The marker is reset even when LoggedGc returns early because of
        /// its 15-minute throttle, so a skipped collection waits for another full gap.
        /// </summary>
        private void GCIfRequired()
        {
            if (_totalRefreshCounter == 0 ||
                _totalRefreshCounter > _lastGcAtTotalServersRefresh + _serverRefreshesBetweenGCs)
            {
                LoggedGc();
                _lastGcAtTotalServersRefresh = _totalRefreshCounter;
            }
        }

        /// <summary>
        /// Forces a full generation-2 collection at most once every 15 minutes, measured against
        /// _lastGcTime. It logs memory in Mb before and after, together with the helper's memory
        /// detail.
        /// </summary>
        private void LoggedGc()
        {
            try
            {
                if (DateTime.Now < _lastGcTime.AddMinutes(15))
                    return;

                var output = "Garbage Collected " + priteZaCommon.Helper.GetCurrentMb() + "Mb -> ";
                GC.Collect(2, GCCollectionMode.Forced);
                output += priteZaCommon.Helper.GetCurrentMb() + "Mb, " + priteZaCommon.Helper.GetMemoryDetail();
                logger.Info(output);
                // The timestamp is updated only after the collection and logging succeed, so an
                // exception earlier in the block leaves the next call free to try again.
                _lastGcTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }


        /// <summary>
        /// Writes the exception and the optional message to the console, and queues them on
        /// UseageWcf when that object exists. The callers in this class log to NLog separately.
        /// </summary>
        private void ProcessException(Exception ex, string msg = null)
        {
            Console.WriteLine("**Exception**");
            if (msg != null)
                Console.WriteLine(msg);
            Console.WriteLine(ex);
            if (UseageWcf != null)
                UseageWcf.EnqueueException(ex, msg);
        }

        /// <summary>
        /// Finds a SQL Server view-model by exact, case-sensitive name, returning the first match.
        /// It compares the runtime type name, so only objects whose class is exactly SqlServerVM
        /// qualify and subclasses are skipped. When nothing matches, it logs the list count and
        /// returns null.
        /// </summary>
        private SqlServerVM GetSqlServerVm(string serverName)
        {
            SqlServerVM ssVm = null;
            try
            {
                if (_winService != null && _winService.ServerVmsList != null)
                {
                    foreach (var serverVm in _winService.ServerVmsList)
                    {
                        if (serverVm != null && serverVm.GetType().Name == "SqlServerVM" && ((SqlServerVM)serverVm).Name == serverName)
                        {
                            return (SqlServerVM)serverVm;
                        }
                    }
                }
                logger.Error(string.Format("{0} not found. ServerVmsList.Count: {1}", serverName, _winService.ServerVmsList.Count));
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return ssVm;
        }

        /// <summary>
        /// Returns the first PgServerVm whose Name equals serverName exactly; derived types also
        /// qualify because the filter uses is. Returns null without logging when nothing matches or
        /// the list is unavailable.
        /// </summary>
        private PgServerVm GetPgServerVm(string serverName)
        {
            try
            {
                if (_winService?.ServerVmsList != null)
                {
                    foreach (var serverVm in _winService.ServerVmsList.Where(x => x is PgServerVm))
                    {
                        var vm = (PgServerVm) serverVm;
                        if (vm.Name == serverName)
                            return vm;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetPgServerVm, for MySqlServerVm entries. Every public MySQL operation
        /// below depends on it and treats null as no match.
        /// </summary>
        private MySqlServerVm GetMySqlServerVm(string serverName)
        {
            try
            {
                if (_winService?.ServerVmsList != null)
                {
                    foreach (var serverVm in _winService.ServerVmsList.Where(x => x is MySqlServerVm))
                    {
                        var vm = (MySqlServerVm)serverVm;
                        if (vm.Name == serverName)
                            return vm;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Hands the Azure server search to TVIHelper over a ToList copy of ServerVmsList. Returns
        /// null when the service or its list is absent, or when the search throws.
        /// </summary>
        private AzureServerVM GetAzureServerVm(string serverName)
        {
            AzureServerVM ssVm = null;
            try
            {
                if (_winService != null && _winService.ServerVmsList != null)
                {
                    return TVIHelper.GetAzureServerVm(serverName, _winService.ServerVmsList.ToList());
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return ssVm;
        }

        /// <summary>
        /// For SQL Server, PostgreSQL and MySQL entries, a match needs both the name and the
        /// InstanceType. For Azure instance types, an AzureServerVM matches on its server name;
        /// otherwise its AzureDbVM children are compared by fully qualified name, so serverName may
        /// hold a database-level name. The loop never breaks, so when several entries match, the
        /// last one in list order is returned.
        /// </summary>
        private IControllableServerObjectVm GetControllableServerObjectVm(string serverName, InstanceType instanceType)
        {
            IControllableServerObjectVm ssVm = null;
            try
            {
                if (_winService != null && _winService.ServerVmsList != null)
                {
                    foreach (var s in _winService.ServerVmsList)
                    {
                        // The cast runs before the type test, so each entry must implement
                        // IControllableServerObjectVm. An entry that does not throws, which ends
                        // the search; the catch logs it and returns whatever match was found
                        // before that entry.
                        var serverVm = (IControllableServerObjectVm)s;

                        if (s is SqlServerVM || s is PgServerVm || s is MySqlServerVm)
                        {
                            if (serverVm.Name == serverName && serverVm.InstanceType == instanceType)
                                ssVm = serverVm;
                        }
                        else if (instanceType == InstanceType.AzureDb || instanceType == InstanceType.AzureElasticDb)
                        {
                            // for Azure match the server name first
                            if (s is AzureServerVM)
                            {
                                if (serverVm.Name == serverName)
                                    ssVm = serverVm;
                                else
                                {
                                    // otherwise match a fully qualified database name (server::db)
                                    foreach (var db in ((AzureServerVM)s).Children)
                                        {
                                            // Only AzureDbVM children take part in the fully
                                            // qualified name comparison; other child node types
                                            // are passed over.
                                            if (db is AzureDbVM)
                                            {
                                                AzureDbVM dbVm = (AzureDbVM)db;
                                                // Within one server the last matching database wins,
                                                // and a later matching entry in ServerVmsList can
                                                // still replace it.
                                                if (dbVm.FullyQualifiedDbName == serverName)
                                                    ssVm = dbVm;
                                            }
                                        }
                                    

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return ssVm;
        }

        /// <summary>
        /// Returns the extended-events object for instanceName, in list order. Azure databases are
        /// searched by DbName rather than the fully qualified name, and SQL servers by Name. The
        /// first match returns at once, so an Azure database and a SQL server with the same name
        /// resolve to whichever comes first. Both tests compare exact runtime type names, so
        /// subclasses are not searched.
        /// </summary>
        private ExEvents GetExEvents(string instanceName)
        {
            try
            {
                if (_winService != null && _winService.ServerVmsList != null)
                {
                    foreach (var s in _winService.ServerVmsList)
                    {
                        if (s.GetType().Name == "AzureServerVM")
                        {
                            foreach (var a in ((AzureServerVM)s).Children)
                            {
                                if (a is AzureDbVM)
                                {
                                    AzureDbVM dbVm = (AzureDbVM)a;
                                    if (dbVm.DbName == instanceName)
                                        return dbVm.AzureDb.ExEvents;
                                }
                            }
                        }

                        if (s.GetType().Name == "SqlServerVM")
                        {
                            SqlServerVM vm = (SqlServerVM)s;
                            if (vm.Name == instanceName)
                                return vm.ServerModel.ExEvents;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Splits an instance name into its Azure server and database parts with TVIHelper and
        /// forwards them to the two-argument overload.
        /// </summary>
        private AzureDbVM GetAzureDbVm(string instanceName)
        {
            return GetAzureDbVm(TVIHelper.GetAzServerNameFromInstance(instanceName), TVIHelper.GetAzDbNameFromInstance(instanceName));
        }

        /// <summary>
        /// Returns null when the service or its list is missing; otherwise TVIHelper searches a
        /// ToList copy of ServerVmsList.
        /// </summary>
        private AzureDbVM GetAzureDbVm(string serverName, string dbName)
        {
            if (_winService == null || _winService.ServerVmsList == null)
                return null;

            return TVIHelper.GetAzureDbVm(serverName, dbName, _winService.ServerVmsList.ToList());
        }

        /// <summary>
        /// Returns the first child of a SQL database node whose runtime class name equals vmType
        /// exactly, so callers pass a simple class name. A null sqlVm, an empty vmType or a missing
        /// child collection gives null.
        /// </summary>
        private object GetSqlDbChildVm(SqlDbVM sqlVm, string vmType)
        {
            if (sqlVm == null)
                return null;
            if (string.IsNullOrEmpty(vmType))
                return null;
            if (sqlVm.Children == null)
                return null;
            try
            {
                foreach (var c in sqlVm.Children)
                    if (c.GetType().Name == vmType)
                        return c;
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Chains the server lookup and the database lookup. A missing server is logged here at
        /// Info level, in addition to the Error that GetSqlServerVm has already written for it.
        /// </summary>
        private SqlDbVM GetSqlDbVm(string server, string db)
        {
            SqlDbVM sqlDbVm = null;
            try
            {
                var sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm == null)
                {
                    logger.Info("Couldnt find sql server " + server);
                }
                else
                    sqlDbVm = GetSqlDbVmFromSqlServerVm(sqlServerVm, db);
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
            return sqlDbVm;
        }

        /// <summary>
        /// Databases sit under SqlDbSummaryVM child nodes of the server, not directly under the
        /// server. Names are compared case-insensitively through ToUpper. The scan goes on past a
        /// match so every name can be collected for the diagnostic message, so among duplicates
        /// that differ only in case, the last one wins.
        /// </summary>
        private SqlDbVM GetSqlDbVmFromSqlServerVm(SqlServerVM sqlServerVm, string db)
        {
            try
            {
                if (sqlServerVm == null || string.IsNullOrEmpty(db))
                    return null;

                SqlDbVM sqlDbVm = null;
                var dbsCount = 0;
                var dbs = "";
                var foundSummaryNode = false;
                foreach (var c in sqlServerVm.Children)
                    if (c.GetType().Name == "SqlDbSummaryVM")
                    {
                        foundSummaryNode = true;
                        foreach (var d in ((SqlDbSummaryVM) c).Children)
                        {
                            if (d.GetType().Name == "SqlDbVM")
                            {
                                var childDbVm = (SqlDbVM) d;
                                dbs = dbs + childDbVm.SqlDb.Name + @", ";
                                if (childDbVm.SqlDb.Name.ToUpper() == db.ToUpper())
                                    sqlDbVm = childDbVm;
                            }
                            // The counter includes every child of the summary node, not only
                            // SqlDbVM ones, so the logged count can exceed the number of names
                            // listed.
                            dbsCount++;
                        }
                    }
                // The log lists every name seen, each followed by a comma and a space; two
                // databases, master and model, appear as 'master, model, '.
                if (sqlDbVm == null)
                    logger.Info(string.Format("Couldnt find db {0} on server {1}, found summary node: {2}, looked at {3} databases ({4})", db, sqlServerVm.Name, foundSummaryNode, dbsCount, dbs));
                return sqlDbVm;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Updates one attribute on the first Server element in the servers XML whose Name and Type
        /// attributes both equal the arguments, then saves the whole file through the Windows
        /// service. When no element matches, nothing changes and nothing is saved.
        /// </summary>
        private void WriteServersFileAttribute(string serverName, string serverType, string attributeName, string value)
        {
            try
            {
                var xElement = _winService.ServersXmlFile.Descendants("Server").Where(serverElement => serverElement.Attribute("Name").Value == serverName).Where(serverElement => serverElement.Attribute("Type").Value == serverType).FirstOrDefault();
                if (xElement != null)
                {
                    // XElement.Attribute returns null when the attribute is absent, so the element
                    // must already carry attributeName. Otherwise the exception is logged and the
                    // file is not saved.
                    xElement.Attribute(attributeName).Value = value;
                    _winService.SaveServersXmlFile();
                }
            }
            catch (Exception ex)
            {
                ProcessException(ex);
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Refreshes the statement-analysis data on the MySQL server model, then returns the list
        /// property that the refresh fills. The list is read only after the awaited refresh
        /// completes. Null means no matching server or a logged failure.
        /// </summary>
        public async Task<List<MySqlStatementAnalysis>> GetMySqlServerStatementAnalysis(string server)
        {
            try
            {
                var ssVm = GetMySqlServerVm(server);
                if (ssVm != null)
                {
                    await ssVm.ServerModel.Queries.GetStatementAnalysis();
                    return ssVm.ServerModel.Queries.StatementAnalysisList;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// PostgreSQL version of the statement-analysis call, with the same refresh-then-read
        /// order. It returns null when no server matches or the call fails.
        /// </summary>
        public async Task<List<PgStatStatement>> GetPgServerStatementAnalysis(string server)
        {
            try
            {
                var ssVm = GetPgServerVm(server);
                if (ssVm != null)
                {
                    await ssVm.ServerModel.Queries.GetStatementAnalysis();
                    return ssVm.ServerModel.Queries.StatementAnalysisList;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Refreshes and returns the sys-schema per-file I/O latency rows for a MySQL server;
        /// returns null when no server matches or the call fails.
        /// </summary>
        public async Task<List<io_global_by_file_by_latency>> GetMySqlIoGlobalByFileByLatencies(string server)
        {
            try
            {
                var ssVm = GetMySqlServerVm(server);
                if (ssVm != null)
                {
                    await ssVm.ServerModel.SysViews.GetIoGlobalByFileByLatencies();
                    return ssVm.ServerModel.SysViews.IoGlobalByFileByLatencies;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Refreshes and returns the per-wait I/O latency rows in the same refresh-then-read order,
        /// with null when no server matches or the call fails.
        /// </summary>
        public async Task<List<io_global_by_wait_by_latency>> GetMySqlIoGlobalByWaitByLatencies(string server)
        {
            try
            {
                var ssVm = GetMySqlServerVm(server);
                if (ssVm != null)
                {
                    await ssVm.ServerModel.SysViews.GetIoGlobalByWaitByLatencies();
                    return ssVm.ServerModel.SysViews.IoGlobalByWaitByLatencies;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Refreshes and returns the latest file I/O rows, with null when no server matches or the
        /// call fails.
        /// </summary>
        public async Task<List<latest_file_io>> GetMySqlLatestFileIos(string server)
        {
            try
            {
                var ssVm = GetMySqlServerVm(server);
                if (ssVm != null)
                {
                    await ssVm.ServerModel.SysViews.GetLatestFileIos();
                    return ssVm.ServerModel.SysViews.LatestFileIos;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the InnoDB status text. When the server is not found or the call throws, it
        /// returns an empty string rather than null.
        /// </summary>
        public async Task<string> GetMySqlInnoDbStatus(string server)
        {
            try
            {
                var ssVm = GetMySqlServerVm(server);
                if (ssVm != null)
                    return await ssVm.ServerModel.GetInnoDbStatus();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return "";
        }

        /// <summary>
        /// Memory-by-user rows for a MySQL server. Unlike the I/O methods, a failure or no match
        /// returns an empty list instead of null, so callers can iterate the result directly.
        /// </summary>
        public async Task<List<memory_by_user_by_current_bytes>> GetMySqlServerMemByUserByCurrentBytes(string server)
        {
            try
            {
                var ssVm = GetMySqlServerVm(server);
                if (ssVm != null)
                {
                    await ssVm.ServerModel.SysViews.GetMemoryByUserByCurrentBytes();
                    return ssVm.ServerModel.SysViews.MemByUserByCurrentBytes;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return new List<memory_by_user_by_current_bytes>();
        }

        /// <summary>
        /// Memory-by-host rows, refreshed and then read; a failure or no match gives an empty list.
        /// </summary>
        public async Task<List<memory_by_host_by_current_bytes>> GetMySqlServerMemByHostByCurrentBytes(string server)
        {
            try
            {
                var ssVm = GetMySqlServerVm(server);
                if (ssVm != null)
                {
                    await ssVm.ServerModel.SysViews.GetMemoryByHostByCurrentBytes();
                    return ssVm.ServerModel.SysViews.MemByHostByCurrentBytes;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return new List<memory_by_host_by_current_bytes>();
        }

        /// <summary>
        /// Global memory rows, refreshed and then read; a failure or no match gives an empty list.
        /// </summary>
        public async Task<List<memory_global_by_current_bytes>> GetMySqlServerMemGlobalByCurrentBytes(string server)
        {
            try
            {
                var ssVm = GetMySqlServerVm(server);
                if (ssVm != null)
                {
                    await ssVm.ServerModel.SysViews.GetMemoryGlobalByCurrentBytes();
                    return ssVm.ServerModel.SysViews.MemGlobalByCurrentBytes;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return new List<memory_global_by_current_bytes>();
        }

        /// <summary>
        /// Asks the PostgreSQL server log for all deadlocks; no matching server or a failure gives
        /// an empty list.
        /// </summary>
        public async Task<List<PgDeadlock>> GetPgDeadlocks(string server)
        {
            try
            {
                var ssVm = GetPgServerVm(server);
                if (ssVm != null)
                {
                    var deadlockList = await ssVm.ServerModel.ServerLog.GetAllDeadlocks();
                    return deadlockList;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return new List<PgDeadlock>();

        }

        /// <summary>
        /// Tests the log settings before reading, so ReadLog runs after the settings have just been
        /// checked. previousSeconds is passed through unchanged, with -1 as its default. Returns
        /// null when no server matches or the call fails.
        /// </summary>
        public async Task<List<LogEntry>> GetPgLogEntries(string server, int previousSeconds = -1)
        {
            try
            {
                var ssVm = GetPgServerVm(server);
                if (ssVm != null)
                {
                    var pgServer = ssVm.ServerModel;
                    await pgServer.ServerLog.TestLogSettings();
                    var list = await pgServer.ServerLog.ReadLog(previousSeconds);
                    return list;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;

        }

        /// <summary>
        /// Runs the same settings test as GetPgLogEntries and returns the Settings object it leaves
        /// on the server log.
        /// </summary>
        public async Task<PgLogSettings> GetPgLogSettings(string server)
        {
            try
            {
                var ssVm = GetPgServerVm(server);
                if (ssVm != null)
                {
                    var pgServer = ssVm.ServerModel;
                    await pgServer.ServerLog.TestLogSettings();
                    return pgServer.ServerLog.Settings;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;

        }

        /// <summary>
        /// Loads stored PostgreSQL history through SqlServerHistoryVM and casts the result to
        /// PgHistory; a result of another type throws, which is logged, and the method returns
        /// null. The load is timed, the longest load time and its day count are kept on UseageWcf,
        /// and a feature-use record with result counts is sent.
        /// </summary>
        public async Task<PgHistory> RequestPgHistoryData(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime, DateTime? alertTime)
        {
            try
            {
                // This instance is replaced by the result of GetHistory below; only the returned
                // object is used.
                var history = new PgHistory(instanceName);
                var ssVm = new SqlServerHistoryVM(_LogManager);
                var sw = Stopwatch.StartNew();
                history = (PgHistory)await ssVm.GetHistory(instanceName, InstanceType.PostgreSQL, requiredDates, startTime, endTime, alertTime);
                sw.Stop();

                logger.Info(string.Format("RequestPgHistoryData got {0} data points in ", history.ListAllConnections.Count) + sw.Elapsed.TotalSeconds + @" secs.");

                // Both fields change together only on a new maximum, so LongestHistoryLoadDays
                // always describes the slowest load so far. A null requiredDates counts as zero
                // days.
                if (sw.Elapsed > UseageWcf.LongestHistoryLoadTime)
                {
                    UseageWcf.LongestHistoryLoadTime = sw.Elapsed;
                    UseageWcf.LongestHistoryLoadDays = requiredDates?.Count ?? 0;
                }

                // add features
                var properties = Useage.GetDefaultAIMetrics();
                properties.Add("Dates.Count", requiredDates?.Count ?? 0);
                properties.Add("Elapsed Seconds", sw.Elapsed.TotalSeconds);
                properties.Add("BlockingQueriesList.Count", history.BlockingQueriesList.Count);
                properties.Add("ActiveQueriesList.Count", history.ActiveQueriesList.Count);

                UseageWcf.AddFeatureUse(@"RequestPgHistoryData", null, properties);

                Console.WriteLine("returning RequestPgHistoryData");
                return history;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }


        /// <summary>
        /// Performs the same PostgreSQL history load as RequestPgHistoryData, with
        /// InstanceType.PostgreSQL. Its log line, feature-use record and console output carry the
        /// name RequestMySqlHistoryData, so its usage figures are counted under that name.
        /// </summary>
        public async Task<PgHistory> RequestPostgresHistoryData(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime, DateTime? alertTime)
        {
            try
            {
                var history = new PgHistory(instanceName);
                var ssVm = new SqlServerHistoryVM(_LogManager);
                var sw = Stopwatch.StartNew();
                history = (PgHistory)await ssVm.GetHistory(instanceName, InstanceType.PostgreSQL, requiredDates, startTime, endTime, alertTime);
                sw.Stop();

                logger.Info(string.Format("RequestMySqlHistoryData got {0} data points in ", history.ListAllConnections.Count) + sw.Elapsed.TotalSeconds + @" secs.");

                if (sw.Elapsed > UseageWcf.LongestHistoryLoadTime)
                {
                    UseageWcf.LongestHistoryLoadTime = sw.Elapsed;
                    UseageWcf.LongestHistoryLoadDays = requiredDates?.Count ?? 0;
                }

                // add features
                var properties = Useage.GetDefaultAIMetrics();
                properties.Add("Dates.Count", requiredDates?.Count ?? 0);
                properties.Add("Elapsed Seconds", sw.Elapsed.TotalSeconds);
                properties.Add("BlockingQueriesList.Count", history.BlockingQueriesList.Count);
                properties.Add("ActiveQueriesList.Count", history.ActiveQueriesList.Count);

                UseageWcf.AddFeatureUse(@"RequestMySqlHistoryData", null, properties);

                Console.WriteLine("returning RequestMySqlHistoryData");
                return history;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }


        /// <summary>
        /// MySQL version of the history load, using InstanceType.MySqlMariaDB. Timing, longest-load
        /// tracking and feature reporting match the PostgreSQL methods.
        /// </summary>
        public async Task<MySqlHistory> RequestMySqlHistoryData(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime, DateTime? alertTime)
        {
            try
            {
                var history = new MySqlHistory(instanceName);
                var ssVm = new SqlServerHistoryVM(_LogManager);
                var sw = Stopwatch.StartNew();
                // The result is cast to MySqlHistory; if GetHistory returns another type, the cast
                // throws and the method returns null after logging.
                history = (MySqlHistory)await ssVm.GetHistory(instanceName, InstanceType.MySqlMariaDB, requiredDates, startTime, endTime, alertTime);
                sw.Stop();

                logger.Info(string.Format("RequestMySqlHistoryData got {0} data points in ", history.ListAllConnections.Count) + sw.Elapsed.TotalSeconds + @" secs.");

                if (sw.Elapsed > UseageWcf.LongestHistoryLoadTime)
                {
                    UseageWcf.LongestHistoryLoadTime = sw.Elapsed;
                    UseageWcf.LongestHistoryLoadDays = requiredDates?.Count ?? 0;
                }

                // add features
                var properties = Useage.GetDefaultAIMetrics();
                properties.Add("Dates.Count", requiredDates?.Count ?? 0);
                properties.Add("Elapsed Seconds", sw.Elapsed.TotalSeconds);
                properties.Add("BlockingQueriesList.Count", history.BlockingQueriesList.Count);
                properties.Add("ActiveQueriesList.Count", history.ActiveQueriesList.Count);

                UseageWcf.AddFeatureUse(@"RequestMySqlHistoryData", null, properties);

                Console.WriteLine("returning RequestMySqlHistoryData");
                return history;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

    }
}
