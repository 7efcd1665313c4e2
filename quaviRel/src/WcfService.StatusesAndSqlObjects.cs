/*
 * Exposes WCF operations that give monitoring clients server-wide and per-database data. Most
 * operations first record a feature use. They then resolve a server or database view model through
 * GetSqlServerVm or GetSqlDbVm, find the child view model they need by its type name, have it
 * reload, and copy its rows or lists into transfer objects. The status operations instead return
 * the values of cached response dictionaries that the class keeps. Most operations that touch view
 * models catch exceptions, log them and return an empty list or default response. RequestTables
 * instead throws inside the delegate it hands to ServiceResponse.CreateServiceResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using priteZaCommon;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Data;
using System.ServiceModel;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using System.Threading.Tasks;
using NLog;
using priteZaCommon.DTO.Sql;
using NLog.Fluent;
using static priteZaCommon.Helper;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.MySql;
using Vm = priteZaCommon.Vm;
using Helpers = priteZaCommon.Helpers;
using ServerProcess = priteZaCommon.DTO.ServerProcess;

namespace quaviRel
{
	public partial class WcfService : IWcfService
	{
		/// <summary>
		/// Return the summary db data for the specified server
		/// </summary>
		[OperationBehavior]
		public Task<ObservableCollection<DbMetaData>> RequestSqlDbSummaries(string serverName)
		{
			UseageWcf.AddFeatureUse("RequestSqlDbSummaries");
			Console.WriteLine("Requesting RequestSqlDbSummaries");

			// Fallback collection. The success path returns from inside the try block, so this
			// empty collection reaches the caller only after an exception.
			var dbList = new ObservableCollection<DbMetaData>();
			try
			{
				var vm      = GetSqlServerVm(serverName);

				// The child databases are flagged before UpdateCollections runs, so the summary
				// view model rebuilds with that flag already set. Its DbMetaDataList is then
				// returned as the same reference the view model holds.
				vm.ServerModel.SetChildDbsRequireSummaryData();

				var summaryVm = vm.SqlDbSummaryVm;
				summaryVm.UpdateCollections();
				
				return Task.FromResult(summaryVm.DbMetaDataList);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}

			// Only reached after an exception was caught and written to the console.
			Console.WriteLine("Returning RequestSqlDbSummaries");
			return Task.FromResult(dbList) ;
		}

        [OperationBehavior]
        public async Task<List<ServerLicenseState>> RequestServerLicenseStates()
        {
            UseageWcf.AddFeatureUse("RequestServerLicenseStates");
            Console.WriteLine("returning RequestServerLicenseStates @ " + DateTime.Now);

            var list = new List<ServerLicenseState>();
            // With no Windows service or no server list, the caller gets an empty list rather than
            // an error.
            if(_winService != null && _winService.ServerVmsList != null)
            {
                // ToList takes a new list, so the loop walks that snapshot rather than
                // ServerVmsList itself.
                foreach(var serverVm in _winService.ServerVmsList.ToList())
                {
                    // Each entry is read through IControllableServerObjectVm to get its name,
                    // license flag and instance type.
                    IControllableServerObjectVm instanceVm = serverVm as IControllableServerObjectVm;

					var state = new ServerLicenseState
					{
						ServerName   = instanceVm.Name,
						IsLicensed   = instanceVm.IsLicensed,
						InstanceType = instanceVm.InstanceType
					};

                    list.Add(state);
                }
            }

            return list;
        }

        [OperationBehavior]
        public SqlServerStatusResponse RequestStatus(SqlServerStatusRequest statusRequest)
        {
            UseageWcf.AddFeatureUse("RequestStatus");
            Console.WriteLine("returning RequestStatus @ " + DateTime.Now);
            // statusRequest must be non-null. Only its ServerName is passed on, and the response
            // is built by GenerateSqlServerStatusResponse.
            return GenerateSqlServerStatusResponse(statusRequest.ServerName);
        }

        [OperationBehavior]
		public async Task<List<SqlServerStatusResponse>> RequestAllCurrentSqlServerStatuses(List<string> winPrincipals = null)
		{
            UseageWcf.AddFeatureUse("RequestAllCurrentStatuses");
            Console.WriteLine("returning RequestAllCurrentStatuses (" + _currentSqlStatusResponses.Count + " @ " + DateTime.Now);

            // A setup that does not require explicit group membership returns every cached status
            // unfiltered.
            if (!RequireExplicitGroupMembership())
            {
                return _currentSqlStatusResponses.Select(response => response.Value).ToList();
            }

            // A null winPrincipals is replaced by an empty list before the group lookup.
            var serverGroups = await priteZaCommon.TriggerManager.Instance.GetServerGroups(winPrincipals ?? new List<string>());
            var validGroupName = serverGroups.Select(group => group.name).ToList();

            // Keeps only statuses whose ServerGroupName exactly equals one of the returned group
            // names. For example, groups A and B with cached statuses in groups A and C return
            // only the A status. No matching group gives an empty list.
            return _currentSqlStatusResponses.Select(response => response.Value).Where(x => validGroupName.Contains(x.ServerGroupName)).ToList();
        }

		[OperationBehavior]
		public async Task<List<AzureServerStatusResponse>> RequestAllCurrentAzureServerStatuses()
		{
			UseageWcf.AddFeatureUse("RequestAllCurrentAzureServerStatuses");
			Console.WriteLine("returning RequestAllCurrentAzureServerStatuses (" + _currentAzureServerStatusResponses.Count + " @ " + DateTime.Now);
			// Unlike the SQL Server statuses, the Azure, Postgres and MySQL status lists are
			// returned without any group filtering.
			return _currentAzureServerStatusResponses.Select(response => response.Value).ToList();
		}

		[OperationBehavior]
		public async Task<List<AzureDbStatusResponse>> RequestAllCurrentAzureDbStatuses()
		{
			UseageWcf.AddFeatureUse("RequestAllCurrentAzureDbStatuses");
			Console.WriteLine("returning RequestAllCurrentAzureDbStatuses (" + _currentAzureDbStatusResponses.Count + " @ " + DateTime.Now);
			return _currentAzureDbStatusResponses.Select(response => response.Value).ToList();
		}

        [OperationBehavior]
        public async Task<List<PgServerStatusResponse>> RequestAllCurrentPgServerStatuses()
        {
            UseageWcf.AddFeatureUse("RequestAllCurrentPgServerStatuses");
            Console.WriteLine("returning RequestAllCurrentPgServerStatuses (" + _currentPgStatusResponses.Count + " @ " + DateTime.Now);
            return _currentPgStatusResponses.Select(response => response.Value).ToList();
        }

        [OperationBehavior]
        public async Task<List<MySqlServerStatusResponse>> RequestAllCurrentMySqlServerStatuses()
        {
            UseageWcf.AddFeatureUse("RequestAllCurrentMySqlStatuses");
            Console.WriteLine("returning RequestAllCurrentMySqlStatuses (" + _currentMySqlStatusResponses.Count + " @ " + DateTime.Now);
            return _currentMySqlStatusResponses.Select(response => response.Value).ToList();
        }

		[OperationBehavior]
		public async Task<ElbeRiaStatus> RequestelbeRiaStatus()
		{
			// The memory figure is refreshed on the shared ElbeRiaStatus object itself, and that
			// same object is returned. No feature use is recorded here.
			ElbeRiaStatus.ServerMemoryMb = Helper.GetCurrentMb();
			return ElbeRiaStatus ;
		}

        [OperationBehavior]
		public List<SqlLock> RequestSqlLocks(string server, string db)
		{
			UseageWcf.AddFeatureUse("RequestSqlLocks");
			Console.WriteLine("returning sqllocks for " +server + " - " + db);
			var listLocks = new List<SqlLock>() ;
			try
			{
				// The locks child view model is looked up by the name string "SqlDbLocksVM" and
				// cast. Refresh must run before LocksDt is read so the table holds current rows.
				var lockVm    = (Vm.Sql.SqlDbLocksVM)Helpers.TVIHelper.GetTVIChildVm(GetSqlDbVm(server, db), "SqlDbLocksVM");
				lockVm.Refresh();
				// Columns are mapped by position, 0 to 15, so the table's column order must match
				// these assignments. Each value goes through ToString, and DBNull becomes an empty
				// string.
				foreach (System.Data.DataRow row in lockVm.LocksDt.Rows)
				{
					var sqlLock = new SqlLock();
					sqlLock.session_id              = row[0].ToString();
					sqlLock.login_name              = row[1].ToString();
					sqlLock.resource_type           = row[2].ToString();
					sqlLock.resource_description    = row[3].ToString();
					sqlLock.request_mode            = row[4].ToString();
					sqlLock.request_type            = row[5].ToString();
					sqlLock.request_status          = row[6].ToString();
					sqlLock.request_owner_type      = row[7].ToString();
					sqlLock.name                    = row[8].ToString();
					sqlLock.blocking_session_id     = row[9].ToString();
					sqlLock.transaction_begin_time  = row[10].ToString();
					sqlLock.trans_duration          = row[11].ToString();
					sqlLock.object_name             = row[12].ToString();
					sqlLock.index                   = row[13].ToString();
					sqlLock.host                    = row[14].ToString();
					sqlLock.program_name            = row[15].ToString();

					listLocks.Add(sqlLock);
				}
			}
			catch (Exception ex)
			{
				// If a row throws part way through, the locks already added are still returned.
				ProcessException(ex);
			}
			Console.WriteLine("returning locks no: " + listLocks.Count );
			return listLocks;
		}

		[OperationBehavior]
		public List<File> RequestDbFiles(string server, string db)
		{
			UseageWcf.AddFeatureUse("RequestDbFiles");
			Console.WriteLine("\n*** starting DbFiles for " + server + " - " + db + "\n");
			// The stopwatch only feeds the completion log line.
			var sw = Stopwatch.StartNew();
			var listFiles = new List<File>() ;
			try
			{
				var filesVm    = (Vm.Sql.FilesVM)Helpers.TVIHelper.GetTVIChildVm(GetSqlDbVm(server, db), "FilesVM");

				filesVm.Files.RefreshData();
				// The list returned is the view model's FileList after RefreshData, not a new
				// list.
				listFiles = filesVm.Files.FileList;
			}
			catch (Exception ex)
			{
				ProcessException(ex);
			}
			Console.WriteLine("*** completed dbfiles no: " + listFiles.Count + "; ms: " + sw.ElapsedMilliseconds.ToString("N0") + "\n");
			return listFiles;
		}


		[OperationBehavior]
		public List<ServerProcess> RequestCpuProcesses(string server)
		{
			UseageWcf.AddFeatureUse("RequestCpuProcesses");
			Console.WriteLine("returning processes for " + server);
			var sw = new Stopwatch();
			sw.Start();
			var listProcesses = new List<ServerProcess>();
			try
			{
				var serverVm       = GetSqlServerVm(server) ;
				// A missing server or a missing CPU child view model both give an empty list.
				if (serverVm != null)
				{
					var processVm     = (Vm.Sql.SqlServerCpuVM)Helpers.TVIHelper.GetTVIChildVm(serverVm, "SqlServerCpuVM");
					if (processVm != null)
					{
						// The CPU data option is set before Refresh so that the refresh runs with
						// it enabled.
						processVm.Processes.SetIncludeCpuData(true);
						processVm.Processes.Refresh();
						foreach (var childProcess in processVm.Processes.ListServerProcesses)
						{
							var proc = new ServerProcess();
							proc.Description         = childProcess.Description;
							// The memory sizes are cast to long for the transfer object.
							proc.PhysicalMemorySize  = (long)childProcess.PhysicalMemorySize;
							proc.ProcessId           = childProcess.ProcessId;
							proc.ProcessName         = childProcess.ProcessName;
							proc.VirtualMemorySize   = (long)childProcess.VirtualMemorySize;
							proc.CpuPc               = childProcess.CpuPc;

							listProcesses.Add(proc);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProcessException(ex, nameof(RequestCpuProcesses));
			}
			Console.WriteLine("Returned cpu processes in (ms):" + sw.ElapsedMilliseconds);
			return listProcesses;
		}

		[OperationBehavior]
		public async Task<ServiceResponse<TablesResponse>> RequestTables(string server, string db)
		{
			UseageWcf.AddFeatureUse("RequestTables");
			Console.WriteLine("returning tables for " + server + " - " + db);

			// Exceptions thrown in this delegate, such as a missing database or a refresh error,
			// go to CreateServiceResponse instead of being caught here.
			return await ServiceResponse<TablesResponse>.CreateServiceResponse(async ()   => 
			{
				var returnValue = new TablesResponse();
				var dbVm        = GetSqlDbVm(server, db);
				// A null database view model is logged and turned into an exception naming the
				// database.
				if (dbVm == null)
				{
					logger.Error("RequestTables dbVm is null: " + server + ", " + db);
					throw new Exception("Db " +  db + " not found!");
				}

				var tablesVm	 = (Vm.Sql.TablesVM)Helpers.TVIHelper.GetTVIChildVm(dbVm, "TablesVM");
				// RefreshData reports failure as a string. Null or empty means success; any other
				// text is thrown as the exception message.
				var refreshError         = await tablesVm.Tables.RefreshData();
				if (!String.IsNullOrEmpty(refreshError))
				{
					throw new Exception(refreshError);
					
				}
				
				// The four collections are copied from the tables view model after the refresh.
				returnValue.Tables      = tablesVm.Tables.TableList ; 
				returnValue.TablesTotalSize  = tablesVm.Tables.TablesTotalSize; 
				returnValue.Partitions  = tablesVm.Tables.TablesPartitionList;
				returnValue.TableSchemas  = tablesVm.Tables.TableSchemas;

				logger.Info(string.Format("RequestTables returning {0} tables for {1} - {2}", returnValue.Tables.Count, server, db));

				return returnValue; 
			});
		}

		[OperationBehavior]
		public async Task<List<File>> RequestFiles(string server)
		{
			UseageWcf.AddFeatureUse("RequestFiles");
			Console.WriteLine("returning files for " + server);
			var files = new List<File>();
			try
			{
                // There is no null check here. If the server view model or its model is null, the
                // resulting exception is caught and the empty list is returned.
                files            = GetSqlServerVm(server).ServerModel.Files;
            }
            catch (Exception ex)
			{
				ProcessException(ex);
			}

			return files;
		}

		[OperationBehavior]
		public List<MemoryCache> RequestMemoryCaches(string server)
		{
            try
            {
				// The feature use is recorded inside the try block here. Any exception is logged
				// through logger and answered with a fresh empty list.
				UseageWcf.AddFeatureUse("RequestMemoryCaches");
				var list = new List<MemoryCache>();
				var serverVm = GetSqlServerVm(server);

				if (serverVm != null)
				{
					foreach (var child in serverVm.Children)
					{
						// Children are matched by their runtime type's simple name, so only an
						// exact SqlServerMemoryVM type name matches. Every matching child adds its
						// rows to the same list.
						if (child.GetType().Name == nameof(Vm.Sql.SqlServerMemoryVM))
						{
							var memoryVm = (Vm.Sql.SqlServerMemoryVM)child;
							// LoadCachesTableFromSql has to run first so MemoryCaches holds the
							// rows that are read by column name below.
							memoryVm.LoadCachesTableFromSql();
							foreach (System.Data.DataRow row in memoryVm.MemoryCaches.Rows)
							{
								var memory        = new MemoryCache();
								memory.name       = row["name"].ToString();
								memory.pages_mb   = row["pages_mb"].ToString();
								memory.pages_used_mb = row["pages_used_mb"].ToString();
								memory.entries    = row["entries"].ToString();

								list.Add(memory);
							}
						}
					}
				}

                return list; 
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                return new List<MemoryCache>();
            }
		}

		[OperationBehavior]
		public List<MemoryClerk> RequestMemoryClerks(string server)
		{
			try
			{
				UseageWcf.AddFeatureUse("RequestMemoryClerks");
				var list	 = new List<MemoryClerk>();
				var serverVm = GetSqlServerVm(server);

				if (serverVm != null)
				{
					foreach (var child in serverVm.Children)
					{
						if (child.GetType().Name == nameof(Vm.Sql.SqlServerMemoryVM))
						{
							var memoryVm = (Vm.Sql.SqlServerMemoryVM)child;
							// The clerks table is loaded from SQL before MemoryClerks is
							// enumerated, just as caches are loaded above.
							memoryVm.LoadClerksTableFromSql();
							foreach (System.Data.DataRow row in memoryVm.MemoryClerks.Rows)
							{
								var memory			= new MemoryClerk();
								memory.type			= row["type"].ToString();
								memory.name			= row["name"].ToString();
								memory.pages_mb	= row["pages_mb"].ToString();
								list.Add(memory);
							}
						}
					}
				}

				return list;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				return new List<MemoryClerk>();
			}
		}

		[OperationBehavior]
		public List<BufferDescriptor> RequestBuffers(string server)
		{
			UseageWcf.AddFeatureUse("RequestBuffers");
			Console.WriteLine("returning buffers for " + server);
			var list = new List<BufferDescriptor>();
			try
			{
                var serverVm = GetSqlServerVm(server);

				// serverVm is not null-checked. An unknown server throws here, is passed to
				// ProcessException, and gives an empty list.
				foreach (var child in serverVm.Children )
				{
					if (child.GetType().Name == nameof(Vm.Sql.SqlServerMemoryVM))
					{
						var memoryVm = (Vm.Sql.SqlServerMemoryVM)child;
						// LoadBuffersTableFromSql returns the table directly, rather than the rows
						// being read from a property afterwards.
						var buffers  = memoryVm.LoadBuffersTableFromSql();
						foreach (System.Data.DataRow row in buffers.Rows)
						{
							var buffer         = new BufferDescriptor();
							buffer.db_name     = row.Field<string>("db_name");
							// The second column is read by position and parsed from its string
							// form as a float.
							buffer.mb          = float.Parse(row[1].ToString());
							// Field<int> needs the c column to hold an int. A different type
							// throws, which ends the loop and returns the buffers already added.
							buffer.c           = row.Field<int>("c");

							list.Add(buffer);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProcessException(ex);
			}
			return list;
		}

		[OperationBehavior]
		public List<Deadlock> RequestExistingRingbufferDeadlocks(string server)
		{
			UseageWcf.AddFeatureUse("RequestExistingRingbufferDeadlocks");
			try
			{
                var serverVm = GetSqlServerVm(server);
				if (serverVm != null)
				{
					// The model's existing deadlock list is returned as is, with no refresh before
					// it.
					return serverVm.ServerModel.Deadlocks.ExistingDeadlocks;
				}
			}
			catch (Exception ex)
			{
				ProcessException(ex);
			}
			// Reached when the server view model is null or an exception was caught.
			return (new List<Deadlock>());
		}

		[OperationBehavior]
		public List<ErrorLog> RequestErrorLogs(string server)
		{
			UseageWcf.AddFeatureUse("RequestErrorLogs");
			Console.WriteLine("returning errorlogs for " + server);
			var list = new List<ErrorLog>();
			try
			{
                var serverVm = GetSqlServerVm(server); 
                foreach (var child in serverVm.Children )
				{
					if (child.GetType().Name == nameof(Vm.Sql.ErrorLogVM))
					{
						var errLogVm   = (Vm.Sql.ErrorLogVM)child;
						// Columns 0, 1 and 2 become the archive, date and size. All three are kept
						// as strings.
						var dt         = errLogVm.GetErrorLogsFromSql();
						foreach (System.Data.DataRow row in dt.Rows)
						{
							var errLog = new ErrorLog();
							errLog.Archive = row[0].ToString();
							errLog.Date = row[1].ToString();
							errLog.SizeBytes = row[2].ToString();

							list.Add(errLog);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProcessException(ex);
			}
			return list;
		}

		[OperationBehavior]
		public ErrorLogResponse RequestErrorLog(ErrorLogRequest request)
		{
			UseageWcf.AddFeatureUse("RequestErrorLog");
			// request must be non-null. Its ServerName is read here, outside the try block.
			Console.WriteLine("Requesting errorlog for " +request.ServerName + "...");
			var response = new ErrorLogResponse();
			try
			{
                var serverVm = GetSqlServerVm(request.ServerName);
                foreach (var child in serverVm.Children )
				{
					if (child.GetType().Name == nameof(Vm.Sql.ErrorLogVM))
					{
						var errLogVm = (Vm.Sql.ErrorLogVM)child;
						// If several ErrorLogVM children exist, the last one's content wins. If
						// none exists, the default empty response is returned.
						response     = errLogVm.GetErrorLogContentFromSql(request.SearchString, request.ArchiveNumber, request.SuppressDlls);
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
			Console.WriteLine("returning sqlserverhealthcheck for " + server );
			try
			{
                var serverVm = GetSqlServerVm(server);

                foreach (var tvi in serverVm.Children)
				{
					if (tvi.GetType().Name == nameof(Vm.Sql.SqlServerHealthCheckVM))
					{
						var hcVm = (Vm.Sql.SqlServerHealthCheckVM)tvi;
						// The health checks are awaited before ListServerHealthChecks is read, so
						// the list reflects that refresh. A later matching child would replace an
						// earlier one's list.
						await hcVm.RefreshHealthChecks(includeBlitzDbObjects);
						ListChecks = hcVm.ListServerHealthChecks;
					}
				}
			}
			catch (Exception ex)
			{
				ProcessException(ex);
			}
			return ListChecks ;
		}

		[OperationBehavior]
		public async Task<List<HealthCheck>> RequestSqlDbHealthChecks(string server, string db, DbHealthcheckMode mode = DbHealthcheckMode.Standard)
		{
			UseageWcf.AddFeatureUse("RequestSqlDbHealthChecks");
			var ListChecks = new List<HealthCheck>();
			Console.WriteLine("returning sqlDbhealthcheck for " + server + " - " + db);
			try
			{
				var dbVm		= GetSqlDbVm(server, db);
				var hcVm		= (Vm.Sql.SqlDbHealthCheckVM)Helpers.TVIHelper.GetTVIChildVm(dbVm, "SqlDbHealthCheckVM");
				// The list comes straight from RefreshHealthChecks for the given mode, which
				// defaults to Standard. Any exception leaves the empty list.
				ListChecks = await hcVm.Healthchecks.RefreshHealthChecks(mode);
                }
			catch (Exception ex)
			{
				ProcessException(ex);
			}
			return ListChecks;
		}
    }
}
