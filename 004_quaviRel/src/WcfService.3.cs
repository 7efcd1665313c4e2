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
        // All removal steps run under the status-response lock, so status readers never see a
        // server that is half removed.
        lock (_currentStatusResponsesLock)
        {
          var server = GetControllableServerObjectVm(serverName, instanceType);
          if (server != null)
          {
            // Removes only entries whose Name and Type both match, so a server with the same name
            // under another instance type stays in the file.
            _winService.ServersXmlFile.Descendants("Server").Where(x =>
              x.Attribute("Name").Value.Equals(server.Name) &&
              x.Attribute("Type").Value.Equals(server.InstanceType.ToString())).Remove();
            // The file is saved before the vm is torn down. If a later teardown step throws, the
            // server is already gone from the saved list.
            _winService.SaveServersXmlFile();
            server.UserRequestStopRefreshing();
            server.Disconnect();
            _winService.RemoveServerVm(server);
            server.Dispose();
            server = null;
            // Status responses are keyed by name only, not by name and type.
            _currentSqlStatusResponses.Remove(serverName);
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
          // Only MySql servers support an OS login test. For other types the result stays empty.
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
        // On failure the result is returned as it stood, which is empty if TestLogin never
        // completed.
        logger.Error(ex);
      }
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
        // An unknown server name is ignored without logging.
        var server = GetControllableServerObjectVm(serverName, instanceType);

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

    [OperationBehavior]
    public async Task<string> RequestConnectAzureServer(string serverName, string userName, string passWord)
    {
      Console.WriteLine("Attempting to connect to requested azure server ");
      logger.Info("Starting RequestConnectAzureServer()");
      try
      {
        UseageWcf.AddFeatureUse("RequestConnectAzureServer");
        var result = new ConnectionAttemptResult();

        if (String.IsNullOrEmpty(serverName))
          return "Server name required";

        // The licence limit is checked against the current connection count before any
        // verification. At the limit, for example 5 of 5, the request is refused with a message.
        if (_winService.CurrentConnections >= _maxConnections)
        {
          result.Message = "Server License Connection Limit Reached (" + _maxConnections.ToString() + ")";
          return result.Message;
        }

        // A null result means the connection was verified. Any other value is the error text sent
        // back to the client.
        var err = await SqlDataAccess.VerifyAzureConnection(serverName, userName, passWord);

        if (err == null)
        {
          try
          {
            // Each newly added server gets a fresh id, which is stored with its file entry.
            var guid = Guid.NewGuid();
            string guidStr = guid.ToString();
            // The vm keeps the plain password. Only the copy written to the servers file is
            // protected further down.
            var vm = new AzureServerVM(serverName, userName, passWord, DefaultRefreshInterval, _appDataFolder, new priteZaCommon.LogManager(UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWcf.AITelemetry));
            vm.BackgroundSamplingIntervalMinutes = 1;

            // The vm is added to the list and the index manager is synced before Connect runs, so
            // the server shows up while it is still connecting.
            _winService.InsertNewServerIntoList(vm);
            SyncSqlServersToIndexManager();

            // An empty or null password is written to the file unchanged.
            if (!string.IsNullOrEmpty(passWord))
              passWord = Helper.ProtectPw(passWord, k1, k2);

            _winService.AddServerToFile(serverName, guidStr, userName, passWord, InstanceType.Azure, DefaultRefreshInterval);

            // Handlers are attached before Connect so that refresh events raised by the first
            // connection are received.
            vm.DataRefreshed += new EventHandler(_winService.HandleMonitoredAzureServerVmRefresh);
            vm.RefreshStopped += new EventHandler(_winService.HandleMonitoredAzureServerVmRefreshStopped);
            vm.RefreshStarted += new EventHandler(_winService.HandleMonitoredAzureServerVmRefreshStarted);

            await vm.Connect();

            // Database children are subscribed after Connect, once vm.Children has been populated
            // by it.
            Parallel.ForEach(vm.Children, db =>
            {
              if (db is AzureDbVM)
                ((AzureDbVM)db).ExEventRaised += new AzureDbVM.ExEventRaisedEventHandler(ExEvents_ExEventRaised);
            });

            Console.WriteLine("Complete new azure server connection OK");
            logger.Info("Complete new azure server connection OK");
            // An empty string tells the client the connection succeeded. Any non-empty string is a
            // message.
            return "";
          }
          catch (Exception ex)
          {
            string msg = "Error adding new azure server after it was connected to OK\n" + ex;
            logger.Error(msg);
            ProcessException(ex, msg);
            return err;
          }
        }
        else
        {
          string msg = "*COULD NOT CONNECT* to new azure server\n" + err;
          Console.WriteLine(msg);
          logger.Info(msg);
          return msg;
        }
      }
      catch (Exception ex)
      {
        string msg = "Error adding new azure server\n" + ex;
        logger.Error(msg);
        Console.WriteLine(msg);
        return msg;
      }
    }

    [OperationBehavior]
    public string RequestConnectAzureDb(string serverName, string dbName, string userName, string passWord)
    {
      var ret = "todo";
      return ret;
    }

    [OperationBehavior]
    public async Task<string> RequestConnectPgServer(string serverName,                                      string userName, string passWord)
    {
      Console.WriteLine("Attempting to connect to requested Pg server");
      logger.Info("Starting RequestConnectPgServer()");
      try
      {
        UseageWcf.AddFeatureUse("RequestConnectPgServer");
        var result = new ConnectionAttemptResult();

        if (String.IsNullOrEmpty(serverName))
          return "Server name required";

        if (_winService.CurrentConnections >= _maxConnections)
        {
          result.Message = "Server License Connection Limit Reached (" + _maxConnections.ToString() + ")";
          return result.Message;
        }

        var err = await PgDataAccess.VerifyConnectionAsync(serverName, userName, passWord);

        if (err == null)
        {
          try
          {
            var guid = Guid.NewGuid();
            string guidStr = guid.ToString();
            // Same sequence as the Azure path, except that no per-database events are subscribed.
            var vm = new PgServerVm(serverName, userName, passWord, "",  "", DefaultRefreshInterval, _appDataFolder, new priteZaCommon.LogManager(UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWcf.AITelemetry));
            vm.BackgroundSamplingIntervalMinutes = 1;

            _winService.InsertNewServerIntoList(vm);
            SyncSqlServersToIndexManager();

            if (!string.IsNullOrEmpty(passWord))
              passWord = Helper.ProtectPw(passWord, k1, k2);

            _winService.AddServerToFile(serverName, guidStr, userName, passWord, InstanceType.PgSql, DefaultRefreshInterval);

            vm.DataRefreshed += new EventHandler(_winService.HandleMonitoredPgServerVmRefresh);
            vm.RefreshStopped += new EventHandler(_winService.HandleMonitoredPgServerVmRefreshStopped);
            vm.RefreshStarted += new EventHandler(_winService.HandleMonitoredPgServerVmRefreshStarted);

            await vm.Connect();

            Console.WriteLine("Complete new pg server connection OK");
            logger.Info("Complete new pg server connection OK");
            return "";
          }
          catch (Exception ex)
          {
            string msg = "Error adding new pg server after it was connected to OK\n" + ex;
            logger.Error(msg);
            ProcessException(ex, msg);
            return err;
          }
        }
        else
        {
          string msg = "*COULD NOT CONNECT* to new pg server\n" + err;
          Console.WriteLine(msg);
          logger.Info(msg);
          return msg;
        }
      }
      catch (Exception ex)
      {
        string msg = "Error adding new pg server\n" + ex;
        logger.Error(msg);
        Console.WriteLine(msg);
        return msg;
      }
    }

    [OperationBehavior]
    public async Task<string> RequestConnectMySqlServer(string serverName, string userName, string passWord)
    {
      Console.WriteLine("Attempting to connect to requested MySql server");
      logger.Info("Starting RequestConnectMySqlServer()");
      try
      {
        UseageWcf.AddFeatureUse("RequestConnectMySqlServer");
        var result = new ConnectionAttemptResult();

        if (String.IsNullOrEmpty(serverName))
          return "Server name required";

        if (_winService.CurrentConnections >= _maxConnections)
        {
          result.Message = "Server License Connection Limit Reached (" + _maxConnections.ToString() + ")";
          return result.Message;
        }

        var err = await MySqlDataAccess.VerifyConnectionAsync(serverName, userName, passWord);

        if (err == null)
        {
          try
          {
            var guid = Guid.NewGuid();
            string guidStr = guid.ToString();
            // Same sequence as the Azure path, with the MySql refresh handlers.
            var vm = new MySqlServerVm(serverName, userName, passWord, "", "", DefaultRefreshInterval, _appDataFolder, new priteZaCommon.LogManager(UseageWcf.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), 10000, 100, 5, UseageWcf.AITelemetry));
            vm.BackgroundSamplingIntervalMinutes = 1;

            _winService.InsertNewServerIntoList(vm);
            SyncSqlServersToIndexManager();

            if (!string.IsNullOrEmpty(passWord))
              passWord = Helper.ProtectPw(passWord, k1, k2);

            _winService.AddServerToFile(serverName, guidStr, userName, passWord, InstanceType.MySql, DefaultRefreshInterval);

            vm.DataRefreshed += new EventHandler(_winService.HandleMonitoredMySqlServerVmRefresh);
            vm.RefreshStopped += new EventHandler(_winService.HandleMonitoredMySqlServerVmRefreshStopped);
            vm.RefreshStarted += new EventHandler(_winService.HandleMonitoredMySqlServerVmRefreshStarted);

            await vm.Connect();

            Console.WriteLine("Complete new MySql server connection OK");
            logger.Info("Complete new MySql server connection OK");
            return "";
          }
          catch (Exception ex)
          {
            string msg = "Error adding new MySql server after it was connected to OK\n" + ex;
            logger.Error(msg);
            ProcessException(ex, msg);
            return err;
          }
        }
        else
        {
          string msg = "*COULD NOT CONNECT* to new MySql server\n" + err;
          Console.WriteLine(msg);
          logger.Info(msg);
          return msg;
        }
      }
      catch (Exception ex)
      {
        string msg = "Error adding new MySql server\n" + ex;
        logger.Error(msg);
        Console.WriteLine(msg);
        return msg;
      }
    }

    [OperationBehavior]
    public void SetFlagUserInterest(string serverName, InstanceType instanceType = InstanceType.Sql)
    {
      try
      {
        // An unknown server name is a no-op.
        var server = GetControllableServerObjectVm(serverName, instanceType);

        server?.SetUserInterest();
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
    }

    public void SetServerWaitRequest(string server, bool enable, InstanceType instanceType)
    {
      UseageWcf.AddFeatureUse("SetServerWaitRequest");
      // For AzureDb, the instance string holds both the server and database names, which TVIHelper
      // splits. Other instance types besides Sql are ignored.
      if (instanceType == InstanceType.AzureDb)
      {
        string name = TVIHelper.GetAzServerNameFromInstance(server);
        string dbName = TVIHelper.GetAzDbNameFromInstance(server);
        var azureDbVm = GetAzureDbVm(name, dbName);
        // Enabling stamps the current time, and disabling resets the stamp to DateTime.MinValue.
        azureDbVm.LastTimeWaitsRequested = enable ? DateTime.Now : DateTime.MinValue;
      }
      else if (instanceType == InstanceType.Sql)
      {
        var sqlServerVm = GetSqlServerVm(server);
        sqlServerVm.LastTimeWaitsRequested = enable ? DateTime.Now : DateTime.MinValue;
      }
    }

    public List<WaitTotal> GetTotalWaits(string serverName, InstanceType instanceType = InstanceType.Sql)
    {
      try
      {
        if (instanceType == InstanceType.Sql)
        {
          var sqlServerVm = GetSqlServerVm(serverName);
          return sqlServerVm.ServerModel.ListTotalWaits;
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex);
      }
      // Returns null for any type other than Sql, and when the lookup throws.
      return null;
    }

    public void SetServerFullTextRequest(string serverName, bool enable)
    {
      _winService.SetServerFullTextRequest(serverName, enable);
    }

    [OperationBehavior]
    public void SetFlagIncludeQueryFullQueryText(string serverName, bool isEnabling, InstanceType instanceType = InstanceType.Sql)
    {
      Console.WriteLine("SetFlagIncludeQueryFullQueryText() for " + serverName);
      try
      {
        if (instanceType == InstanceType.Sql)
        {
          var sqlServerVm = GetSqlServerVm(serverName);
          if (sqlServerVm != null)
            sqlServerVm.SetIncludeQueryFullQueryText(isEnabling);
          // Enabling full query text also registers interest in user session details. Disabling
          // leaves that interest unchanged.
          if (isEnabling)
            sqlServerVm.SetUserSessionDetailInterest();
        }
        if (instanceType == InstanceType.AzureDb)
        {
          string name = TVIHelper.GetAzServerNameFromInstance(serverName);
          string dbName = TVIHelper.GetAzDbNameFromInstance(serverName);
          var azureDbVm = GetAzureDbVm(name, dbName);
          azureDbVm?.SetIncludeQueryFullQueryText(isEnabling);
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Server Name: " + serverName);
      }
      Console.WriteLine("Complete SetFlagIncludeQueryFullQueryText() for " + serverName);
    }

    [OperationBehavior]
    public void SetFlagIncludeDriveCounters(string serverName, bool flag)
    {
      Console.WriteLine("SetFlagIncludeDriveCounters() for " + serverName);
      try
      {
        var sqlServerVm = GetSqlServerVm(serverName);
        sqlServerVm.SetIncludeDriveCounters(flag);
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
    }

    [OperationBehavior]
    public Dictionary<string, List<DriveCounters>> RequestDriveCounters(string serverName)
    {
      UseageWcf.AddFeatureUse("RequestDriveCounters");

      Console.WriteLine("RequestDriveCounters() for " + serverName);
      var retval = new Dictionary<string, List<DriveCounters>>();
      try
      {
        var sqlServerVm = GetSqlServerVm(serverName);
        // Drive counters are switched on and stay on after this call. Refreshing right away makes
        // the returned figures current.
        sqlServerVm.SetIncludeDriveCounters(true);
        if (sqlServerVm.ServerModel.PerfmonCounters != null)
          sqlServerVm.ServerModel.PerfmonCounters.Refresh();
        // The result is keyed "logical" and "physical". After an error it holds only the entries
        // added before the failure, possibly none.
        retval.Add("logical", GetLogicalDriveCounters(sqlServerVm.ServerModel));
        retval.Add("physical", GetPhysicalDriveCounters(sqlServerVm.ServerModel));
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
      return retval;
    }

    [OperationBehavior]
    public void SetFlagIncludeCpuData(string serverName, bool flag)
    {
      Console.WriteLine("SetFlagIncludeCpuData() for " + serverName);
      try
      {
        var server = GetSqlServerVm(serverName);
        // The CPU child vm is looked up by its type name as a string. If it isn't found, the flag
        // is not applied.
        var sqlServerCpuVm = (SqlServerCpuVM)TVIHelper.GetTVIChildVm(server, "SqlServerCpuVM");
        if (sqlServerCpuVm != null)
          sqlServerCpuVm.Processes.SetIncludeCpuData(flag);
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
    }

    [OperationBehavior]
    public void SetFlagIncludeDatabaseMetrics(string serverName, string databaseName, bool flag)
    {
      Console.WriteLine("SetFlagIncludeDatabaseMetrics() for " + serverName + ", " + databaseName);
      try
      {
        var sqlDbVm = GetSqlDbVm(serverName, databaseName);
        if (sqlDbVm != null)
        {
          sqlDbVm.SetIncludeDatabaseMetrics(flag);
        }
        else
        {
          // When no SQL database matches, the same names are tried as an Azure server and
          // database. For Azure the flag value isn't used; the database is only marked for
          // refresh.
          var azureDbVm = GetAzureDbVm(serverName, databaseName);
          azureDbVm?.AzureDb.MarkAsNeedsRefreshing();
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
    }

    [OperationBehavior]
    public async Task<ServersMeta> RequestServers()
    {
      UseageWcf.AddFeatureUse("RequestServers");

      Console.WriteLine("RequestServers() sending ServersXMLFile");
      logger.Info("RequestServers() sending ServersXMLFile");
      var sTemp = _winService.ServersXmlFile.ToString(SaveOptions.None);
      // The servers XML is passed through the strict HTML filter before it is sent to the client.
      sTemp = FortifyHtmlStringStrict(sTemp);

      var currentNotices = new List<SqlNoticeEvent>();
      try
      {
        WhatsNewDataAccess whatsNewData = default(WhatsNewDataAccess);
        NoticeRoot whatsNew = default(NoticeRoot);
        // The notice document is fetched on the thread pool so the WCF call isn't blocked on it.
        await Task.Run(() =>
     {
       whatsNewData = new WhatsNewDataAccess();
       whatsNew = whatsNewData.FetchXmlWhatsNewDocument();
     });
        try
        {
          // A failure while fetching or reading notices leaves the list partial or empty. The
          // server XML and statuses are still returned.
          foreach (var noticeItem in whatsNew.NoticeItems)
          {
            var sqlNoticeEvent = new SqlNoticeEvent();
            sqlNoticeEvent.ServerName = "Server";
            // The short date and the message are joined with no separator between them.
            sqlNoticeEvent.Message = noticeItem.When.Date.ToShortDateString() + noticeItem.Message;
            sqlNoticeEvent.Url = noticeItem.URL;
            currentNotices.Add(sqlNoticeEvent);
          }
        }
        catch (Exception ex)
        {
          logger.Error(ex);
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex);
        ProcessException(ex);
      }
      var s = new ServersMeta();
      s.ServersXMLFile = sTemp;
      s.CurrentNotices = currentNotices;
      s.AllServerStatuses = FullServerListing();
      logger.Info("Done RequestServers() sending ServersXMLFile");
      return s;
    }

    [OperationBehavior]
    public void SaveServers(ServersMeta servers)
    {
      UseageWcf.AddFeatureUse("SaveServers");

      Console.WriteLine("SaveServers() ServersXmlFile");
      logger.Info("SaveServers() ServersXmlFile");
      _winService.ServersXmlFile = servers.ServersXMLFile;
      _winService.SaveServersXmlFile();
      try
      {
        // Replaces the whole in-memory servers document with the client's copy and saves it before
        // any live vm is touched. If applying settings below throws, the file already holds the
        // new values.
        var sqlServerNodes = _winService.ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == "sql" || server.Attribute("Type").Value == InstanceType.Sql.ToString()).OrderBy(server => (string)server.Attribute("Name").Value).ToList();
        foreach (var server in sqlServerNodes)
        {
          var sqlServerVm = GetSqlServerVm(server.Attribute("Name").Value);
          if (sqlServerVm != null)
          {
            // int.Parse and bool.Parse throw when a required attribute is missing or malformed.
            // The outer catch then stops the loop, so later SQL servers and all Azure and MySql
            // servers keep their old live settings.
            int iInterval = int.Parse(server.Attribute("RefreshInterval").Value);
            // The refresh interval has a floor of 2 seconds: "0" or "1" becomes 2, and "5" stays
            // 5. The same value goes to both the model and the vm so they agree.
            if (iInterval < 2)
            {
              iInterval = 2;
            }
            sqlServerVm.ServerModel.RefreshIntervalSecs = iInterval;
            sqlServerVm.RefreshIntervalSecs = iInterval;
            sqlServerVm.ServerModel.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
            sqlServerVm.ServerModel.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);

            // Optional attributes are read with defaults, so files without them still load. The
            // two flags default to true and are compared case-insensitively through ToUpper.
            sqlServerVm.ServerModel.PerfmonInstanceOveride = Helper.TryReadServerAttribute(server, "PerfmonInstanceOveride", "");

            sqlServerVm.ServerModel.DetectDeadlockDetails = Helper.TryReadServerAttribute(server, "DetectDeadlockDetails", "true").ToUpper() == "TRUE";
            
            sqlServerVm.AllowClientHeavyServiceQueries = Helper.TryReadServerAttribute(server, "AllowClientHeavyQueries", "true").ToUpper() == "TRUE";
            sqlServerVm.WriteToLog = bool.Parse(server.Attribute("WriteToLog").Value);
            sqlServerVm.ServerModel.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);
            sqlServerVm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);
            sqlServerVm.MaintWindowDailyStartTime = server.Attribute("MaintWindowDailyStartTime").Value;
            sqlServerVm.MaintWindowDailyDurationHours = int.Parse(server.Attribute("MaintWindowDailyDurationHours").Value);
            sqlServerVm.MaintWindowWeeklyDay = server.Attribute("MaintWindowWeeklyDay").Value;
            sqlServerVm.MaintWindowWeeklyStartTime = server.Attribute("MaintWindowWeeklyStartTime").Value;
            sqlServerVm.MaintWindowWeeklyDurationHours = int.Parse(server.Attribute("MaintWindowWeeklyDurationHours").Value);
            sqlServerVm.MasterEnableAlerts = bool.Parse(server.Attribute("EnableAlerts").Value);
            try
            {
              if (sqlServerVm.AlerterVm != null)
              {
                // The snooze is reset to now first, so an entry without AlertsSnoozeTime ends any
                // snooze. A stored value is a 14-digit yyyyMMddHHmmss string parsed with the
                // invariant culture.
                sqlServerVm.AlerterVm.SnoozeEndDt = DateTime.Now;
                if (server.Attribute("AlertsSnoozeTime") != null)
                  sqlServerVm.AlerterVm.SnoozeEndDt = DateTime.ParseExact(server.Attribute("AlertsSnoozeTime").Value, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture); //moved to string to prevent xml parse errors
              }
            }
            catch (Exception ex)
            {
              // A bad snooze value only affects that server's snooze, which stays at now.
              // Processing continues with the next attribute set and server.
              logger.Error(ex, "Snooze format error: " + server.Attribute("AlertsSnoozeTime").Value);
            }
          } else
            Console.WriteLine("Cant find SqlServerVm: " + server.Attribute("Name").Value);
        }
        // Azure entries are matched on the literal lowercase "azure" type.
        var azureServerNodes = _winService.ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == "azure").OrderBy(server => (string)server.Attribute("Name").Value).ToList();
        foreach (var server in azureServerNodes)
        {
          var sqlServerVm = GetAzureServerVm(server.Attribute("Name").Value);
          if (sqlServerVm != null)
            sqlServerVm.UpdatePropsFromXml(server);
          else
            Console.WriteLine("Cant find SqlServerVm: " + server.Attribute("Name").Value);
        }
        var mySqlServerNodes = _winService.ServersXmlFile.Descendants("Server").Where(server => server.Attribute("Type").Value == InstanceType.MySql.ToString()).OrderBy(server => (string)server.Attribute("Name").Value).ToList();
        foreach (var server in mySqlServerNodes)
        {
          var mySqlServerVm = GetMySqlServerVm(server.Attribute("Name").Value);
          if (mySqlServerVm != null)
            ConfHelper.SetMySqlServerVmFromXElement(mySqlServerVm, server);
          else
            Console.WriteLine("Cant find MySqlServerVm: " + server.Attribute("Name").Value);
        }
      }
      catch (Exception ex)
      {
        string sMsg = "SaveServers() ServersXmlFile";
        logger.Error(ex);
        ProcessException(ex, sMsg);
      }
      logger.Info("Done SaveServers() ServersXmlFile");
    }

    #endregion
  }
}
