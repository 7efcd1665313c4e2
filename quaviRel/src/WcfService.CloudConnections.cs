/*
 * Service operations that test Azure and AWS credentials through CloudAccessHelper and read SQL
 * Server deadlock data and PostgreSQL settings from server view models looked up by name. Each
 * method catches exceptions, logs them and returns a fallback instead of throwing: false, an empty
 * list or null.
 */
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


		public async Task<bool> TestAzureConnectionAsync(string azureClientId, string azureClientSecret, string azureTenantId)
		{
			try
			{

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

				// Sets the static AWS service URL from the AWSServiceUrl app setting before every
				// test; a missing setting gives null.
				CloudAccessHelper.AWSServiceUrl = _config.AppSettings.Settings["AWSServiceUrl"]?.Value;
				return await CloudAccessHelper.TestAWSConnectionAsync(awsKey, awsSecret, awsRegion);
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				return false;
			}
		}

		public async Task<List<Deadlock>> GetSqlServerXeLogDeadlocksAsync(string server, int commandTimeoutSeconds)
		{
			try
			{
				var sqlServerVm = GetSqlServerVm(server);
				if (sqlServerVm != null)
				{
					return await sqlServerVm.ServerModel.GetSqlServerXeLogDeadlocksAsync(commandTimeoutSeconds);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			// Reached when the server is unknown or the query threw, so callers get an empty list
			// rather than null.
			return new List<Deadlock>();
		}

		public async Task<List<PgSettings>> GetPgSettingsAsync(string server)
		{
			try
			{
				var pgServerVm = GetPgServerVm(server);
				if (pgServerVm != null)
				{
					// Nothing in this method is awaited, so it completes synchronously.
					return pgServerVm.ServerModel.PgSettingsList;
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			// Unlike the deadlock method, an unknown server or a failure yields null here.
			return null;
		}
	}
}
