using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Data.SqlClient;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.Dapper;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace quaviRel
{
	public partial class WcfService : IWcfService
	{
		/// <summary>
		/// Any exception, including a failed cast of the history result, is logged, and the client
		/// gets null instead of a fault.
		/// </summary>
		public async Task<priteZaCommon.DTO.Pg.PgHistory> RequestPgHistoryData(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime, DateTime? alertTime)
		{
			try
			{
				var returnObject = new priteZaCommon.DTO.Pg.PgHistory(instanceName);

				var vm = new SqlServerHistoryVM(_LogManager);
				// The timer covers only the history query, not the metrics work after it.
				var timer = Stopwatch.StartNew();
				returnObject = (priteZaCommon.DTO.Pg.PgHistory)await vm.GetHistory(instanceName, InstanceType.Azure, requiredDates, startTime, endTime, alertTime);
				timer.Stop();
				logger.Info($"RequestPgHistoryData got {returnObject.ListAllConnections.Count} data points in " + timer.Elapsed.TotalSeconds + " secs.");
				// Keeps the slowest history load seen so far, paired with the number of dates
				// requested for it.
				if (timer.Elapsed > UseageWcf.LongestHistoryLoadTime)
				{
					UseageWcf.LongestHistoryLoadTime = timer.Elapsed;
					UseageWcf.LongestHistoryLoadDays = requiredDates.Count;
				}

				var metrics = Useage.GetDefaultAIMetrics();
				// A null date list is reported as zero dates.
				metrics.Add("Dates.Count", requiredDates?.Count ?? 0);
				metrics.Add("Elapsed Seconds", timer.Elapsed.TotalSeconds);
				metrics.Add("BlockingQueriesList.Count", returnObject.BlockingQueriesList.Count);
				metrics.Add("ActiveQueriesList.Count", returnObject.ActiveQueriesList.Count);

				UseageWcf.AddFeatureUse("RequestMySqlHistoryData", null, metrics);
				Console.WriteLine($"returning RequestPgHistoryData");
				return returnObject;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				return null;
			}
		}

		public async Task<priteZaCommon.DTO.Pg.PgHistory> RequestPostgresHistoryData(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime, DateTime? alertTime)
		{
			try
			{
				var returnObject = new priteZaCommon.DTO.Pg.PgHistory(instanceName);

				var vm = new SqlServerHistoryVM(_LogManager);
				var timer = Stopwatch.StartNew();
				returnObject = (priteZaCommon.DTO.Pg.PgHistory)await vm.GetHistory(instanceName, InstanceType.Azure, requiredDates, startTime, endTime, alertTime);
				timer.Stop();
				logger.Info($"RequestMySqlHistoryData got {returnObject.ListAllConnections.Count} data points in " + timer.Elapsed.TotalSeconds + " secs.");
				if (timer.Elapsed > UseageWcf.LongestHistoryLoadTime)
				{
					UseageWcf.LongestHistoryLoadTime = timer.Elapsed;
					UseageWcf.LongestHistoryLoadDays = requiredDates.Count;
				}

				var metrics = Useage.GetDefaultAIMetrics();
				metrics.Add("Dates.Count", requiredDates?.Count ?? 0);
				metrics.Add("Elapsed Seconds", timer.Elapsed.TotalSeconds);
				metrics.Add("BlockingQueriesList.Count", returnObject.BlockingQueriesList.Count);
				metrics.Add("ActiveQueriesList.Count", returnObject.ActiveQueriesList.Count);

				UseageWcf.AddFeatureUse("RequestMySqlHistoryData", null, metrics);
				Console.WriteLine($"returning RequestMySqlHistoryData");
				return returnObject;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				return null;
			}
		}

		/// <summary>
		/// Sessions are killed one at a time in list order, and each returned message is appended
		/// to the result with no separator.
		/// </summary>
		public async Task<string> KillMySqlSession(string server, List<int> connIds)
		{
			var serverVm = GetMySqlServerVm(server);
			var res = "";
			foreach (var connId in connIds)
			{
				res += await serverVm?.ServerModel.Sessions.KillSession(connId);
			}
			return res;
		}

		public async Task<List<MySqlIndex>> GetMySqlUnusedIndexes(string server)
		{
			var serverVm = GetMySqlServerVm(server);
			// Refreshes UnusedIndexList on the server model before it is read.
			await serverVm?.ServerModel.GetUnusedIndexes();
			return serverVm?.ServerModel.UnusedIndexList;
		}

		[OperationBehavior]
		public async Task<PgServer.PgRoleDto> GetPgServerPerms(string server)
		{
			// Usage is recorded before the query runs, so failed calls are counted too.
			UseageWcf.AddFeatureUse("GetPgServerPerms");
			var permsDic = new PgServer.PgRoleDto();
			try
			{
				permsDic = await GetPgServerVm(server).ServerModel.GetPermissions();
			}
			catch (Exception ex)
			{
				// On failure the empty PgRoleDto is returned, so a client cannot tell a failed
				// query from a server with no roles.
				ProcessException(ex);
				logger.Error(ex);
			}
			return permsDic;
		}

		[OperationBehavior]
		public async Task<Dictionary<MySqlServer.MySqlPermissionType, bool>> GetMySqlServerPerms(string server)
		{
			UseageWcf.AddFeatureUse("GetMySqlServerPerms");

			var permsDic = new Dictionary<MySqlServer.MySqlPermissionType, bool>();
			try
			{
				permsDic = await GetMySqlServerVm(server).ServerModel.GetPermissions();
			}
			catch (Exception ex)
			{
				// On failure the empty dictionary is returned instead of a fault.
				ProcessException(ex);
				logger.Error(ex);
			}
			return permsDic;
		}

		public async Task<List<SqlRolePerm>> RequestSqlLoginPerms(string server)
		{
			UseageWcf.AddFeatureUse("RequestSqlLoginPerms");
			var permsList = new List<SqlRolePerm>();

			try
			{
				permsList = await GetSqlServerVm(server).ServerModel.SqlLogins.GetLogins();
			}
			catch (Exception ex)
			{
				// On failure the empty list is returned instead of a fault.
				ProcessException(ex);
				logger.Error(ex);
			}
			return permsList;
		}

		public async Task<List<IndexMissing>> GetSqlServerTopMissingIndexSummary(string server)
		{
			UseageWcf.AddFeatureUse("GetSqlServerIndexes");
			try
			{
				var serverVm = GetSqlServerVm(server);
				if (serverVm != null)
				{
					return await _indexManager.GetSqlServerTopMissingIndexSummary(serverVm.ServerModel);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			// An unknown server or any error gives an empty list, never null.
			return new List<IndexMissing>();
		}
		
		public async Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(string server)
		{
			UseageWcf.AddFeatureUse("GetSqlServerTopMissingIndexes");
			try
			{
				var serverVm = GetSqlServerVm(server);
				if (serverVm != null)
				{
					return await _indexManager.GetSqlServerTopMissingIndexes(serverVm.ServerModel);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return new List<IndexMissing>();
		}


		public async Task<bool> TestAzureConnectionAsync(string azureClientId, string azureClientSecret, string azureTenantId)
		{
			try
			{

				// Any exception while testing the credentials is logged and reported as false, the
				// same as a failed test.
				return await CloudAccessHelper.TestAzureConnectionAsync(azureClientId, azureClientSecret, azureTenantId);
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				return false;
			}
		}
		
		public async Task<bool> TestAWSConnectionAsync(string awsKey, string awsSecret, string awsRegion)
		{
			try
			{

				return await CloudAccessHelper.TestAWSConnectionAsync(awsKey, awsSecret, awsRegion);
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				return false;
			}
		}

		public async Task CopyConfigFromTriggers(string targetInstanceName, List<Trigger> triggers)
		{
			try
			{
				UseageWcf.AddFeatureUse("CopyConfigFromTriggers");

				Console.WriteLine("Starting CopyConfigFromTriggers()");
				foreach (var child in (GetSqlServerVm(targetInstanceName)).Children)
				{
					// Only children that are SqlAlertsVM receive the triggers. Other children are
					// skipped.
					if (child is SqlAlertsVM)
						((SqlAlertsVM)child).CopyLocalConfigFromTriggers(triggers);
				}
				Console.WriteLine("Finished CopyConfigFromTriggers()");

			}
			catch (Exception e2e3)
			{
				// Errors are logged and not passed back to the caller.
				logger.Error(e2e3);
			}
		}

		public async Task<List<Deadlock>> GetSqlServerXeLogDeadlocksAsync(string server, int commandTimeoutSeconds)
		{
			try
			{
				var sqlServerVm = GetSqlServerVm(server);
				if (sqlServerVm != null)
				{
					// The timeout is passed through to the deadlock query unchanged.
					return await sqlServerVm.ServerModel.GetSqlServerXeLogDeadlocksAsync(commandTimeoutSeconds);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return new List<Deadlock>();
		}
		public async Task<List<MySqlDeadlock>> GetMySqlDeadlocksAsync(string server)
		{
			try
			{
				var sqlServerVm = GetMySqlServerVm(server);
				if (sqlServerVm != null)
				{
					// Returns the deadlock list the server model already holds. No query is run
					// here.
					return sqlServerVm.ServerModel.DeadLockList;
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return new List<MySqlDeadlock>();
		}

		public async Task<List<PgSettings>> GetPgSettingsAsync(string server)
		{
			try
			{
				var pgServerVm = GetPgServerVm(server);
				if (pgServerVm != null)
				{
					// Returns the settings the server model already holds. An unknown server or an
					// error gives null here, while the deadlock methods give an empty list.
					return pgServerVm.ServerModel.PgSettingsList;
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return null;
		}

		public async Task<ServersMeta> RequestServers()
		{
			try
			{
				UseageWcf.AddFeatureUse("RequestServers");
				Console.WriteLine("RequestServers() ServersXmlFile");

				logger.Info($"RequestServers()");
				var returnData = new ServersMeta();

				string data = "";
				// With a positive licence count, only servers in the XML file whose Name matches a
				// loaded server view model are returned, sorted by name.
				if (UseageWcf.LicenseMaxConnections > 0)
				{
					var allowedInstanceNames = new List<string>();
					foreach (var vm in _winService.ServerVmsList)
					{
						if (vm is AbstractServerVm)
						{
							string name1 = ((AbstractServerVm)vm).Name.ToString();
							allowedInstanceNames.Add(name1);
						}
						else if (vm is IControllableServerObjectVm)
						{
							string name1 = ((IControllableServerObjectVm)vm).Name.ToString();
							allowedInstanceNames.Add(name1);
						}
					}
					// The query is deferred. It runs once when the XElement is built and again for
					// Count().
					var answer = from server in _winService.ServersXmlFile.Descendants("Server") where allowedInstanceNames.Contains(server.Attribute("Name").Value) orderby server.Attribute("Name").Value select server;
					returnData.ServersXMLFile = new XElement("servers", answer);
					data = "Returning RequestServers. Server count: " + answer.Count().ToString();
				}
				else
				{
					// A licence count of zero or less returns an empty Servers element rather than
					// null.
					var noneElement = new XElement("Servers", "");
					returnData.ServersXMLFile = noneElement;
					data = "Returning RequestServers. No Servers as 0 connections available.";
				}
				Console.WriteLine(data);
				logger.Info(data);

				return returnData;
			}
			catch (Exception x)
			{
				logger.Error(x);
				return null;
			}
		}
	}
}
