/*
 * Exposes service operations for health checks and live sessions on SQL Server, Azure SQL, MySQL
 * and PostgreSQL servers. Most operations record a feature use and find the server's view model by
 * name. They then hand the work to that model or to a named child tree item, and catch exceptions
 * so they can log them and return a fallback value. The custom health check calls go straight to
 * the hosting service's TriggerDb without a try block. The OS login tests decode a base64 password
 * and, on success, write the credentials into the shared servers XML document and save it.
 */
namespace quaviRel
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Security.Cryptography;
	using System.ServiceModel;
	using System.Text;
	using System.Threading.Tasks;
	using System.Xml.Linq;
	using Microsoft.Data.SqlClient;
	using priteZaCommon;
	using priteZaCommon.DTO;
	using priteZaCommon.DTO.Sql;
	using priteZaCommon.Helpers;
	using priteZaCommon.Model;
	using priteZaCommon.Model.MySql;
	using priteZaCommon.Model.Sql;
	using priteZaCommon.Vm;
	using priteZaCommon.Vm.Azure;
	using priteZaCommon.Vm.MySql;
	using priteZaCommon.Vm.Pg;
	using priteZaCommon.Vm.Sql;
	using NLog;
	using NLog.Config;
	using NLog.Targets;

	public partial class WcfService : IWcfService, IDisposable
	{
		/// <summary>
		/// Can return three kinds of result: the refreshed checks, an empty list when the server or
		/// its health check child can't be found, or null when an exception was caught.
		/// </summary>
		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<HealthCheck>> RefreshHealthChecks(string server, bool includeBlitzDbObjects)
		{
			UseageWcf.AddFeatureUse("RefreshHealthChecks");

			Console.WriteLine("RefreshHealthChecks()");
			try
			{
				var sqlServerVm = GetSqlServerVm(server);
				if (sqlServerVm == null)
				{
					logger.Error(new Exception(), "RefreshHealthChecks() - sqlServerVm is null");
					return new List<HealthCheck>();
				}

				if (sqlServerVm.SqlServerHealthCheckVM == null)
				{
					logger.Error(new Exception(), "RefreshHealthChecks() - sqlServerVm.SqlServerHealthCheckVM is null");
					return new List<HealthCheck>();
				}

				return await sqlServerVm.SqlServerHealthCheckVM.RefreshHealthChecks(includeBlitzDbObjects);
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			// Reached only through the catch block, so callers must handle null here as well as
			// the empty list returned by the lookup branches.
			return null;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<HealthCheck>> GetCustomHealthChecks()
		{
			UseageWcf.AddFeatureUse("GetCustomHealthChecks");

			Console.WriteLine("GetCustomHealthChecks()");
			try
			{
				// Custom server-level checks come from the hosting service's TriggerDb, not from
				// any particular server, so no server name is needed.
				return await _winService.TriggerDb.GetCustomHealthChecks();
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return null;
		}

		/// <summary>
		/// Has no try block, so any exception from TriggerDb reaches the caller instead of being
		/// logged here.
		/// </summary>
		[OperationBehavior(AutoDisposeParameters = true)]
		public void WriteCustomHealthCheck(HealthCheck hc)
		{
			UseageWcf.AddFeatureUse("WriteCustomHealthCheck");

			Console.WriteLine("WriteCustomHealthCheck()");
			_winService.TriggerDb.WriteCustomHealthCheck(hc);
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public void DeleteCustomHealthCheck(string name)
		{
			UseageWcf.AddFeatureUse("DeleteCustomHealthCheck");

			Console.WriteLine("DeleteCustomHealthCheck()");
			_winService.TriggerDb.DeleteCustomHealthCheck(name);
		}

		/// <summary>
		/// Like the write and delete calls, this passes TriggerDb exceptions through unhandled.
		/// </summary>
		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<HealthCheck>> GetCustomDbHealthChecks()
		{
			UseageWcf.AddFeatureUse("GetCustomDbHealthChecks");

			Console.WriteLine("GetCustomDbHealthChecks()");
			return await _winService.TriggerDb.GetCustomDbHealthChecks();
		}

		/// <summary>
		/// Returns the server's BPA result as an XML string, or null when the server isn't found or
		/// the call throws; failures are only logged and don't go through ProcessException.
		/// </summary>
		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<string> GetBpaChecks(string server)
		{
			UseageWcf.AddFeatureUse("GetBpaChecks");

			Console.WriteLine("GetBpaChecks()");
			try
			{
				var sqlServerVm = GetSqlServerVm(server);
				if (sqlServerVm == null)
				{
					logger.Error(new Exception(), "GetBpaChecks() - sqlServerVm is null");
					return null;
				}

				// GetBPA's result is turned into a string with GetXml so the reply carries plain
				// text rather than an XML object.
				var bpaXml = await sqlServerVm.ServerModel.GetBPA();
				return bpaXml.GetXml();
			}
			catch (Exception e)
			{
				logger.Error(e);
			}

			return null;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public void WriteCustomDbHealthCheck(HealthCheck hc)
		{
			UseageWcf.AddFeatureUse("WriteCustomDbHealthCheck");

			Console.WriteLine("WriteCustomDbHealthCheck()");
			_winService.TriggerDb.WriteCustomDbHealthCheck(hc);
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public void DeleteCustomDbHealthCheck(string name)
		{
			UseageWcf.AddFeatureUse("DeleteCustomDbHealthCheck");

			Console.WriteLine("DeleteCustomDbHealthCheck()");
			_winService.TriggerDb.DeleteCustomDbHealthCheck(name);
		}

		//Tools ---------------------------------------------------------
		public async Task<List<SessionRequest>> RefreshSqlSessions(string server)
		{
			// Has no null check, so the server name must resolve; an unknown name throws before
			// the connection block and the exception isn't caught here.
			var sqlServerVm = GetSqlServerVm(server);
			var sqlServer = sqlServerVm.ServerModel;

			using (var conn = new SqlConnection(sqlServer.ConnectionString))
			{
				try
				{
					// The command runs the server model's own session query text on a new
					// connection built from the model's connection string.
					var cmd = new SqlCommand(sqlServer.QuerySessionsText, conn);
					conn.Open();
					// Set before ExecuteReaderAsync, so the 5-second limit still applies to the
					// query even though it comes after Open.
					cmd.CommandTimeout = 5;

					var reader = await cmd.ExecuteReaderAsync();

					// Loads all rows into memory so PopulateSessionRequests reads from a reader
					// over the DataTable, not over the open connection.
					DataTable dt = new DataTable("");
					dt.Load(reader);
					var idr = dt.CreateDataReader();

					sqlServer.PopulateSessionRequests(idr);
					dt.Dispose();
				}
				catch (SqlException dbEx)
				{
					ProcessException(dbEx);
					logger.Error(dbEx);
				}
			}

			// Runs even after a caught SqlException, so the result is built from whatever main
			// list the model already holds.
			sqlServer.BuildRequestsFromMainList();
			return sqlServer.SessionRequests;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<SessionDetail> GetSessionDetail(string server, string spid, string planHandle)
		{
			UseageWcf.AddFeatureUse("GetSessionDetail");

			// Starts as an empty detail so the value returned after a caught exception is never
			// null.
			SessionDetail session = new SessionDetail();
			try
			{
				session = GetSqlServerVm(server).ServerModel.SqlSessionActivity.GetSessionDetail(spid, planHandle);

				// If serialization test fails session is too big
				Exception serializationEx = Helper.TestSerialization(session);
				// Returning an empty SessionDetail lets the client get a normal reply instead of a
				// failed one when the detail can't be serialized.
				if (serializationEx != null)
				{
					// If serialization test fails session is too big
					logger.Error(serializationEx, "SessionDetail serialization failed");
					return new SessionDetail();
				}
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

            // Runs on every path after the try, including after a caught exception, where SqlText
            // comes from the empty detail.
            Console.WriteLine(session.SqlText);
            logger.Trace("Returning GetSessionDetail");
			return session;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<MySqlSession> GetMySqlSessionDetail(string server, MySqlSession session)
		{
			UseageWcf.AddFeatureUse("GetMySqlSessionDetail");

			try
			{
				var serverVm = GetMySqlServerVm(server);
				// Overwrites the parameter only if GetQueryPlan succeeds; after an exception the
				// caller gets back the session object it sent.
				session = await serverVm.ServerModel.Sessions.GetQueryPlan(session);

				// If serialization test fails session is too big
				Exception serializationEx = Helper.TestSerialization(session);
				if (serializationEx != null)
				{
					// If serialization test fails session is too big
					logger.Error(serializationEx, "MySql SessionDetail serialization failed");
					return new MySqlSession();
				}
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			logger.Trace("Returning GetSessionDetail");
			return session;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<string> TestMySqlOSLogin(string server, string username, string pw)
		{
			UseageWcf.AddFeatureUse("TestMySqlOSLogin");

			// Stays "" when decoding, the lookup or the login test throws, and that empty string
			// is what the caller receives.
			string result = "";
			try
			{
				// The password arrives base64-encoded UTF-8 text; for example "YWJj" decodes to
				// "abc". Input that isn't valid base64 throws FormatException, which the catch
				// block turns into an empty result.
				byte[] base64EncodedBytes = Convert.FromBase64String(pw);
				string decodedPw = Encoding.UTF8.GetString(base64EncodedBytes);

				var serverVm = GetMySqlServerVm(server);
				result = await serverVm.ServerModel.HostOsMetrics.TestLogin(username, decodedPw);

				// Success is judged only by the case-sensitive substring "successful" in the text
				// returned by TestLogin; any other text is passed back unchanged and nothing is
				// stored.
				if (result.Contains("successful"))
				{
					// Matches the XML Server element on both its Name attribute and its Type
					// attribute, the latter compared ordinally with the instance type's name. An
					// element with neither attribute causes a NullReferenceException, which is
					// caught and logged.
					var serverElement = this._winService.ServersXmlFile.Descendants("Server").Where(
						x => x.Attribute("Name").Value.Equals(serverVm.Name) && x.Attribute("Type").Value.Equals(serverVm.InstanceType.ToString(), StringComparison.Ordinal)).FirstOrDefault();
					if (serverElement != null)
					{
						// Only the protected form of the decoded password is written to OSHash,
						// next to the user name in OSUserName.
						var protectedPw = Helper.ProtectPw(decodedPw, this.k1, this.k2);
						serverElement.SetAttributeValue("OSUserName", username);
						serverElement.SetAttributeValue("OSHash", protectedPw);

						// Writes the changed document to disk; without this call the credentials
						// would live only in memory.
						this._winService.SaveServersXmlFile();
					}
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
			}

			logger.Trace("Returning TestMySqlOSLogin");
			return result;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<string> TestPgOSLogin(string server, string username, string pw)
		{
			UseageWcf.AddFeatureUse("TestPgOSLogin");

			string result = "";
			try
			{
				byte[] base64EncodedBytes = Convert.FromBase64String(pw);
				string decodedPw = Encoding.UTF8.GetString(base64EncodedBytes);

				var serverVm = GetPgServerVm(server);
				result = await serverVm.ServerModel.HostOsMetrics.TestLogin(username, decodedPw);

				if (result.Contains("successful"))
				{
					var serverElement = this._winService.ServersXmlFile.Descendants("Server").Where(
						x => x.Attribute("Name").Value.Equals(serverVm.Name) && x.Attribute("Type").Value.Equals(serverVm.InstanceType.ToString(), StringComparison.Ordinal)).FirstOrDefault();
					if (serverElement != null)
					{
						var protectedPw = Helper.ProtectPw(decodedPw, this.k1, this.k2);
						serverElement.SetAttributeValue("OSUserName", username);
						serverElement.SetAttributeValue("OSHash", protectedPw);

						this._winService.SaveServersXmlFile();
					}
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
			}

			logger.Trace("Returning TestPgOSLogin");
			return result;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<PgSessionDetail> GetPgSessionDetail(string server, string query)
		{
			UseageWcf.AddFeatureUse("GetPgSessionDetail");

			PgSessionDetail returnSession = new PgSessionDetail();
			try
			{
				// Gets a plan for the given query text instead of for a session id, unless the
				// call throws, in which case the empty detail created above is returned.
				returnSession = await GetPgServerVm(server).ServerModel.Sessions.GetQueryPlan(query);

				// If serialization test fails session is too big
				Exception serializationEx = Helper.TestSerialization(returnSession);
				if (serializationEx != null)
				{
					// If serialization test fails session is too big
					logger.Error(serializationEx, "GetPgSessionDetail serialization failed");
					return new PgSessionDetail();
				}
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			logger.Trace("Returning GetSessionDetail");
			return returnSession;
		}

		/// <summary>
		/// Contains no await, so it runs synchronously and hands back a finished task.
		/// </summary>
		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<LiveQueryNode>> GetLiveSessionStats(string server, int spid, int request)
		{
			List<LiveQueryNode> returnList = new List<LiveQueryNode>();

			UseageWcf.AddFeatureUse("GetLiveSessionStats");

			Console.WriteLine("GetLiveSessionStats...");
			try
			{
				// After an exception the empty list created above is returned, so callers never
				// see null.
				returnList = GetSqlServerVm(server).ServerModel.SqlSessionActivity.GetLiveSessionStats(spid, request);
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			Console.WriteLine("Returning GetLiveSessionStats");
			logger.Trace("Returning GetLiveSessionStats");
			return returnList;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<string> KillSession(string server, string dbName, List<int> spids)
		{
			try
			{
				UseageWcf.AddFeatureUse("KillSession");

				string returnString = "";
				// A null dbName selects the on-premise server model; any non-null name is treated
				// as an Azure database on that server.
				if (dbName == null)
				{
					// On premise SQL Server. Use server model
					var sqlVm = GetSqlServerVm(server);
					// Kills run one at a time in list order, and the text each one returns is
					// appended to the result; an empty spids list gives "".
					foreach (var spid in spids)
					{
                        returnString += await sqlVm.ServerModel.KillSession(spid);
                    }
				}
				else
				{
					// Azure db. Use database model
					var dbVm = GetAzureDbVm(server, dbName);
					foreach (var spid in spids)
					{
						returnString += await dbVm.AzureDb.KillSession(spid);
					}
				}

				return returnString;
			}
			catch (Exception e)
			{
				logger.Error(e);
				// Kills that finished before the exception are not rolled back, and the caller
				// gets only the exception message, not the text gathered so far.
				return e.Message;
			}
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<SessionDetail> GetAzureSessionDetailAsync(string server, string dbName, string spid, string planHandle)
		{
			UseageWcf.AddFeatureUse("GetAzureSessionDetail");

			SessionDetail returnSession = new SessionDetail();
			try
			{
				// Unlike the on-premise detail call, this result gets no serialization test before
				// it is returned.
				returnSession = await GetAzureDbVm(server, dbName).AzureDb.SqlSessionActivity.GetSessionDetailAsync(spid, planHandle);
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			Console.WriteLine(returnSession.SqlText);

			return returnSession;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<Dictionary<string, bool>> GetAzureDbPerms(string server, string dbName)
		{
			UseageWcf.AddFeatureUse("GetAzureDbPerms");

			Dictionary<string, bool> permsDic = new Dictionary<string, bool>();
			try
			{
				var dbVm = GetAzureDbVm(server, dbName);
				// Gives an empty dictionary when the lookup or GetPermissions throws.
				permsDic = await dbVm.AzureDb.GetPermissions();
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return permsDic;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<string>> GetAzureDbs(string server)
		{
			UseageWcf.AddFeatureUse("GetAzureDbs");

			List<string> dbNames = new List<string>();
			try
			{
				var vm = GetAzureServerVm(server);
				// Loads the server's child databases first, because ChildAzureDbs is read straight
				// afterwards to build the list of names.
				await vm.CallLoadChildren();
				dbNames = vm.AzureServer.ChildAzureDbs.Select(x => x.Name).ToList();
			}
			catch (Exception e)
			{
				logger.Error(e);
			}

			return dbNames;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<HealthCheck>> RequestAzureDbHealthChecks(string server, string db, priteZaCommon.Helper.DbHealthcheckMode mode = priteZaCommon.Helper.DbHealthcheckMode.Blocking)
		{
			UseageWcf.AddFeatureUse("RequestAzureDbHealthChecks");

			List<HealthCheck> ListChecks = new List<HealthCheck>();

			// Printed before the refresh runs, so the message appears even when the checks then
			// fail.
			Console.WriteLine("returning AzureDbhealthcheck for " + server + " - " + db);
			try
			{
				var vm = GetAzureDbVm(server, db);
				// The health check child is found by its name string and cast to its type; a wrong
				// name or type throws inside the try block.
				var childVm = (AzureDbHealthCheckVM)TVIHelper.GetTVIChildVm(vm, "AzureDbHealthCheckVM");
				await childVm.RefreshHealthChecks();

				ListChecks = childVm.ListDbHealthChecks.ToList();
			}
			catch (Exception e)
			{
				// Exceptions here go to ProcessException but are not written to the logger, unlike
				// most other operations.
				ProcessException(e);
			}

			// Sorting happens on every path, so a failure still returns an empty, ordered list.
			return ListChecks.OrderBy(x => x.SortOrder).ToList();
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<HealthCheck>> RequestPgServerHealthChecks(string server)
		{
			UseageWcf.AddFeatureUse("RequestPgServerHealthChecks");

			try
			{
				var vm = GetPgServerVm(server);
				// The refresh must finish before HealthChecksList is read, or the list would hold
				// the previous results.
				var childVm = (PgServerHealthCheckVm)TVIHelper.GetTVIChildVm(vm, "PgServerHealthCheckVm");
				await childVm.RefreshHealthChecks();

				return childVm.HealthChecksList.OrderBy(x => x.SortOrder).ToList();
			}
			catch (Exception e)
			{
				logger.Error(e);
			}

			// Reached only after a caught exception; the success path returns from inside the try.
			return new List<HealthCheck>();
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<HealthCheck>> RequestMySqlServerHealthChecks(string server)
		{
			UseageWcf.AddFeatureUse("RequestMySqlServerHealthChecks");

			try
			{
				var vm = GetMySqlServerVm(server);
				// Same pattern as the PostgreSQL call: find the child by name, cast it, refresh
				// it, then sort by SortOrder.
				var childVm = (MySqlServerHealthCheckVm)TVIHelper.GetTVIChildVm(vm, "MySqlServerHealthCheckVm");
				await childVm.RefreshHealthChecks();

				return childVm.HealthChecksList.OrderBy(x => x.SortOrder).ToList();
			}
			catch (Exception e)
			{
				logger.Error(e);
			}

			return new List<HealthCheck>();
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<LiveQueryNode>> GetAzureLiveSessionStatsAsync(string server, string dbName, int spid, int request)
		{
			List<LiveQueryNode> returnList = new List<LiveQueryNode>();

			UseageWcf.AddFeatureUse("GetAzureLiveSessionStats");

			try
			{
				var dbVm = GetAzureDbVm(server, dbName);
				// Failures are logged without ProcessException, and the empty list created above
				// is returned.
				returnList = await dbVm.AzureDb.SqlSessionActivity.GetLiveSessionStatsAsync(spid, request);
			}
			catch (Exception e)
			{
				logger.Error(e);
			}

			Console.WriteLine("Returning live stats");
			return returnList;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<string> GetAzureDbExePlanAsync(string server, string dbName, string planHandle)
		{
			UseageWcf.AddFeatureUse("GetAzureDbExePlanAsync");

			try
			{
				var vm = GetAzureDbVm(server, dbName);
				var childVm = (AzureDbQueriesVM)TVIHelper.GetTVIChildVm(vm, "AzureDbQueriesVM");
				// Returns the plan text from the Azure database's queries child, or "" after a
				// caught exception.
				return await childVm.GetExePlan(planHandle);
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return "";
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<SqlExecutionPlanOperation>> GetAzureDbExePlanOperatorsAsync(string server, string dbName, string planHandle)
		{
			// The feature name comes from a helper call rather than a string literal like the ones
			// in the earlier operations.
			UseageWcf.AddFeatureUse(priteZaCommon.Helper.GetCurrentMethod());

			List<SqlExecutionPlanOperation> returnList = new List<SqlExecutionPlanOperation>();
			try
			{
				var vm = GetAzureDbVm(server, dbName);
				var childVm = (AzureDbQueriesVM)TVIHelper.GetTVIChildVm(vm, "AzureDbQueriesVM");
				// Uses the same AzureDbQueriesVM child as the plan text call, but returns the plan
				// as a list of operations.
				returnList = await childVm.GetExePlanOperations(planHandle);
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return returnList;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<SqlQuery>> GetAzureDbSlowQueriesAsync(string server, string dbName)
		{
			UseageWcf.AddFeatureUse(priteZaCommon.Helper.GetCurrentMethod());

			List<SqlQuery> returnList = new List<SqlQuery>();
			try
			{
				var vm = GetAzureDbVm(server, dbName);
				var childVm = (AzureDbQueriesVM)TVIHelper.GetTVIChildVm(vm, "AzureDbQueriesVM");
				// The slow, recent, CPU and reads operations all share one pattern: they look up
				// the AzureDbQueriesVM child and return an empty list when anything throws.
				returnList = await childVm.GetSlowQueries();
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return returnList;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<SqlQuery>> GetAzureDbRecentQueriesAsync(string server, string dbName)
		{
			UseageWcf.AddFeatureUse(priteZaCommon.Helper.GetCurrentMethod());

			List<SqlQuery> returnList = new List<SqlQuery>();
			try
			{
				var vm = GetAzureDbVm(server, dbName);
				var childVm = (AzureDbQueriesVM)TVIHelper.GetTVIChildVm(vm, "AzureDbQueriesVM");
				returnList = await childVm.GetRecentQueries();
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return returnList;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<SqlQuery>> GetAzureDbExpensiveCpuAsync(string server, string dbName)
		{
			UseageWcf.AddFeatureUse(priteZaCommon.Helper.GetCurrentMethod());

			List<SqlQuery> returnList = new List<SqlQuery>();
			try
			{
				var vm = GetAzureDbVm(server, dbName);
				var childVm = (AzureDbQueriesVM)TVIHelper.GetTVIChildVm(vm, "AzureDbQueriesVM");
				returnList = await childVm.GetExpensiveCpu();
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return returnList;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<SqlQuery>> GetAzureDbExpensiveReadsAsync(string server, string dbName)
		{
			UseageWcf.AddFeatureUse(priteZaCommon.Helper.GetCurrentMethod());

			List<SqlQuery> returnList = new List<SqlQuery>();
			try
			{
				var vm = GetAzureDbVm(server, dbName);
				var childVm = (AzureDbQueriesVM)TVIHelper.GetTVIChildVm(vm, "AzureDbQueriesVM");
				returnList = await childVm.GetExpensiveReads();
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return returnList;
		}

		[OperationBehavior(AutoDisposeParameters = true)]
		public async Task<List<SqlLock>> GetAzureDbLocksAsync(string server, string dbName)
		{
			UseageWcf.AddFeatureUse(priteZaCommon.Helper.GetCurrentMethod());

			List<SqlLock> returnList = new List<SqlLock>();
			try
			{
				var vm = GetAzureDbVm(server, dbName);
				// The locks come from a separate AzureDbLocksVM child that is looked up by its own
				// name string.
				var childVm = (AzureDbLocksVM)TVIHelper.GetTVIChildVm(vm, "AzureDbLocksVM");
				returnList = await childVm.GetLocks();
			}
			catch (Exception e)
			{
				ProcessException(e);
				logger.Error(e);
			}

			return returnList;
		}
	}
}
