/*
 * Resolves a server by name to its view model and asks that model for sessions, indexes,
 * permissions, deadlocks or alert settings. Many operations record a feature use, catch and log
 * any exception, and return an empty or default value instead of throwing to the caller.
 * RequestServers returns the stored servers XML, filtered to names found in the service's current
 * server view model list, but only when the license allows connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Data;
using priteZaCommon;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Sql;
using priteZaCommon.Vm.MySql;
using Microsoft.Data.SqlClient;
using priteZaCommon.Vm;
using NLog;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.MySql.Dapper;

namespace quaviRel
{
    public partial class WcfService : IWcfService
    {
       public async Task<string> KillMySqlSession(string server, List<int> connIds)
       {
           var serverVm = GetMySqlServerVm(server);
           string finalResult = "";
           if (serverVm == null) return finalResult;
           // Each kill result is appended in the order of connIds, so two ids give their two
           // results joined into one string. An empty list or an unknown server returns "".
           foreach (int conn in connIds)
           {
               finalResult += await serverVm?.ServerModel.Sessions.KillSession(conn);
           }
           return finalResult;
       }
       public async Task<List<MySqlIndex>> GetMySqlUnusedIndexes(string server)
       {
           var serverVm = GetMySqlServerVm(server);
           if (serverVm == null) return null;
           // GetUnusedIndexes fills UnusedIndexList on the model, so it must be awaited before
           // that property is read. An unknown server returns null, not an empty list.
           await serverVm?.ServerModel.GetUnusedIndexes();
           return serverVm?.ServerModel.UnusedIndexList;
       }
       [OperationBehavior]
       public async Task<PgRoleDto> GetPgServerPerms(string server)
       {
           UseageWcf.AddFeatureUse("GetPgServerPerms");
           var permsDic = new PgRoleDto();
           try
           {
               // Any exception from resolving the server or reading permissions is handled below,
               // so the caller gets the empty PgRoleDto made before the try.
               permsDic = await GetPgServerVm(server).ServerModel.GetPermissions();
           }
           catch (Exception ex)
           {
               ProcessException(ex);
               logger.Error(ex);
           }
           return permsDic;
       }
       [OperationBehavior]
       public async Task<Dictionary<MySqlPermissionType, bool>> GetMySqlServerPerms(string server)
       {
           UseageWcf.AddFeatureUse("GetMySqlServerPerms");

           var permsDic = new Dictionary<MySqlPermissionType, bool>();
           try
           {
               // On failure the empty dictionary made before the try is returned, so the caller
               // sees no permission flags at all rather than an error.
               permsDic = await GetMySqlServerVm(server).ServerModel.GetPermissions();
           }
           catch (Exception ex)
           {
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
               // On failure the caller receives the empty list made before the try.
               permsList = await GetSqlServerVm(server).ServerModel.SqlLogins.GetLogins();
           }
           catch (Exception ex)
           {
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
               var sqlServerVM = GetSqlServerVm(server);
               // The work is passed to _indexManager with the server's model. An unknown server
               // and a caught exception both fall through to an empty list.
               if (sqlServerVM != null) return await _indexManager.GetSqlServerTopMissingIndexSummary(sqlServerVM.ServerModel);
           }
           catch (Exception ex)
           {
               logger.Error(ex);
           }
           return new List<IndexMissing>();
       }
       public async Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(string server)
       {
           UseageWcf.AddFeatureUse("GetSqlServerTopMissingIndexes");

           try
           {
               var sqlServerVM = GetSqlServerVm(server);
               // Same flow as the summary call above, but it asks _indexManager for the missing
               // indexes themselves.
               if (sqlServerVM != null) return await _indexManager.GetSqlServerTopMissingIndexes(sqlServerVM.ServerModel);
           }
           catch (Exception ex)
           {
               logger.Error(ex);
           }
           return new List<IndexMissing>();
       }

       public async Task CopyConfigFromTriggers(string targetInstanceName, List<Trigger> triggers)
       {
           try
           {
               UseageWcf.AddFeatureUse("CopyConfigFromTriggers");
               Console.WriteLine("Starting CopyConfigFromTriggers()");
               foreach (TreeViewItemVM child in GetSqlServerVm(targetInstanceName).Children)
               {
                   // Only children that are SqlAlertsVM receive the triggers, and each such child
                   // gets the same list. Other child types are skipped.
                   if(child is SqlAlertsVM alertsVm)
                   {
                        alertsVm.CopyLocalConfigFromTriggers(triggers);
                   } 
               }
               Console.WriteLine("Finished CopyConfigFromTriggers()");
               
           }
           catch (Exception e)
           {
               logger.Error(e);
           }
       }

       public async Task<List<MySqlDeadlock>> GetMySqlDeadlocks(string server)
       {
           try
           {
               var mySqlServerVm = GetMySqlServerVm(server);
               // Returns the list the model already holds, without refreshing it. An unknown
               // server yields an empty list.
               if (mySqlServerVm != null) return mySqlServerVm.ServerModel.DeadLockList;
           }
           catch (Exception ex)
           {
               logger.Error(ex);
           }
           return new List<MySqlDeadlock>();
       }

       [OperationBehavior]
       public async Task<ServersMeta> RequestServers()
       {
           try
           {
               UseageWcf.AddFeatureUse("RequestServers");
               Console.WriteLine("RequestServers() ServersXmlFile");
               logger.Info("RequestServers()");
               var serversMeta = new ServersMeta();
               string message = "";
               // A license value of zero or less skips the filtering and returns an empty
               // "Servers" element.
               if (UseageWcf.LicenseMaxConnections > 0)
               {
                   var allowedInstanceNames = new List<string>();
                   // Names come from both AbstractServerVm and IControllableServerObjectVm
                   // entries. Any other item in the list adds no name.
                   foreach (TreeViewItemVM item in _winService.ServerVmsList)
                   {
                       if (item is AbstractServerVm serverVm)
                       {
                           allowedInstanceNames.Add(serverVm.Name.ToString());
                       }
                       else if (item is IControllableServerObjectVm controllableVm)
                       {
                           allowedInstanceNames.Add(controllableVm.Name.ToString());
                       }
                   }
                   // Keeps Server elements whose Name attribute is in the collected names, sorted
                   // by that name. For example, collected names {"B","A"} and XML entries A, B and
                   // C give A then B. The query is lazy, so it runs when the XElement is built and
                   // again for Count().
                   var servers = _winService.ServersXmlFile.Descendants("Server")
                       .Where(server => allowedInstanceNames.Contains(server.Attribute("Name").Value))
                       .OrderBy(server => server.Attribute("Name").Value);
                   serversMeta.ServersXMLFile = new XElement("servers", servers);
                   message = "Returning RequestServers. Server count: " + servers.Count().ToString();
               }
               else
               {
                   var emptyServers = new XElement("Servers", "");
                   serversMeta.ServersXMLFile = emptyServers;
                   message = "Returning RequestServers. No Servers as 0 connections available.";
               }
               Console.WriteLine(message);
               logger.Info(message);
               return serversMeta;
           }
           catch (Exception ex)
           {
               logger.Error(ex);
               // Unlike the other operations, a failure here returns null instead of an empty
               // result, so callers must check for null.
               return null;
           }
       }
    }
}
