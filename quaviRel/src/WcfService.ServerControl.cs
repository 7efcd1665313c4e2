/*
 * Handles client requests that control monitored database servers: disconnecting one, stopping or
 * starting its refresh, and testing an OS login. Each operation records feature use and looks the
 * server up by name and instance type through GetControllableServerObjectVm. When no server
 * matches, nothing changes beyond a console note. Exceptions are logged, and every operation
 * except the login test also passes them to ProcessException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.ApplicationInsights.DataContracts;
using NLog;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;
using priteZaCommon.Vm.MySql;
using Microsoft.Data.SqlClient;

namespace quaviRel
{
  public partial class WcfService : IWcfService, IDisposable
  {
    #region contracts and ops.

    [OperationBehavior]
    public void RequestDisconnectServer(string serverName, InstanceType instanceType)
    {
      UseageWcf.AddFeatureUse("RequestDisconnectServer");
      Console.WriteLine("Removing server " + serverName);
      try
      {
        // Holding the lock across the lookup and the whole teardown makes the XML, server list and
        // status cache changes one step for any other code taking this lock.
        lock (_currentStatusResponsesLock)
        {
          var server = GetControllableServerObjectVm(serverName, instanceType);
          if (server != null)
          {
            // Matching on both Name and Type leaves a same-named server of another instance type
            // in the saved file.
            _winService.ServersXmlFile.Descendants("Server").Where(x =>
              x.Attribute("Name").Value.Equals(server.Name) &&
              x.Attribute("Type").Value.Equals(server.InstanceType.ToString())).Remove();
            _winService.SaveServersXmlFile();
            // Teardown order: stop refreshing, disconnect, unregister from the service, then
            // dispose.
            server.UserRequestStopRefreshing();
            server.Disconnect();
            _winService.RemoveServerVm(server);
            server.Dispose();
            server = null;
            // The SQL status cache entry is removed for every instance type, while the PostgreSQL
            // and MySQL caches are cleared only for their own type.
            _currentSqlStatusResponses.Remove(serverName);
            if (instanceType == InstanceType.PostgreSql)
              _currentPgStatusResponses.Remove(serverName);
            if (instanceType == InstanceType.MySql)
              _currentMySqlStatusResponses.Remove(serverName);
          }
          else
          {
            Console.WriteLine(serverName + " not found! - check server name!");
          }
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
    }

    [OperationBehavior]
    public async Task<string> TestOsLoginAsync(string serverName, InstanceType instanceType, string osUserName, string osPassword)
    {
      UseageWcf.AddFeatureUse("TestOsLogin");

      Console.WriteLine("TestOsLogin for " + serverName);

      string result = "";
      try
      {
        IControllableServerObjectVm server = GetControllableServerObjectVm(serverName, instanceType);

        if (server != null)
        {
          // Only MySQL servers are tested; any other type leaves the result as an empty string.
          if (server is MySqlServerVm mySqlServerVm)
          {
            result = await mySqlServerVm.ServerModel.HostOsMetrics.TestLogin(osUserName, osPassword);

            if (result.Contains("successful"))
              return result;
          }
        }
        else
        {
          Console.WriteLine(serverName + " not found! - check server name!");
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex);
      }
      // The result is empty when the server is not found, is not MySQL, or the test throws;
      // otherwise it is the text from TestLogin.
      return result;
    }

    [OperationBehavior]
    public void RequestStopServer(string serverName, 
      InstanceType instanceType = InstanceType.Sql)
    {
      UseageWcf.AddFeatureUse("RequestStopSqlServer");
      Console.WriteLine("RequestStopSqlServer() " + serverName);
      logger.Info("RequestStopSqlServer() " + serverName);
      try
      {
        var server = GetControllableServerObjectVm(serverName, instanceType);

        // Stopping only halts refreshing; the server stays registered and saved, so
        // RequestStartServer can resume it.
        if (server != null)
          server.UserRequestStopRefreshing();
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
    }

    [OperationBehavior]
    public void RequestStartServer(string serverName,
      InstanceType instanceType = InstanceType.Sql)
    {
      UseageWcf.AddFeatureUse("RequestStartSqlServer");
      Console.WriteLine("RequestStartSqlServer() " + serverName);
      logger.Info("RequestStartSqlServer() " + serverName);
      try
      {
        // With no instance type given, the lookup defaults to a SQL Server instance.
        var server = GetControllableServerObjectVm(serverName, instanceType);

        if (server != null)
          server.UserRequestStartRefreshing();
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
    }

    #endregion
  }
}
