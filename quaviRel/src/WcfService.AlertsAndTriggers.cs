/*
 * Service operations for alerts, triggers, alert settings, service details, test email, ad-hoc
 * queries and SQL Agent jobs. Each operation first resolves the instance's view model through the
 * private Get helpers, which switch on InstanceType and return null for an unknown instance or
 * type. It then acts on that model's alerter, trigger list or agent child. Operations catch and
 * log their own exceptions, so a client gets an empty list, "?", the exception message or its
 * unchanged input rather than a fault. Most also record the feature use through UseageWcf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using priteZaCommon.Vm.Sql;
using Newtonsoft.Json;
using NLog;
using NLog.LayoutRenderers;
using Formatting = Newtonsoft.Json.Formatting;

namespace quaviRel
{
    public partial class WcfService : IWcfService, IDisposable
    {
        /// <summary>
        /// Reads the instance's alerts between the optional start and end times from its alert
        /// store. It keeps only those that pass Helper.TestSerialization, logs the rest, and
        /// returns them sorted by StartedTime. When no alerter is found, reading AlertsDb throws
        /// inside the try, the error is logged, and whatever was gathered so far is returned,
        /// usually an empty list.
        /// </summary>
        [OperationBehavior]
        public async  Task<List<Alert>> RequestAlertsHistory(string server, DateTime? startTime, DateTime? endTime, InstanceType instanceType = InstanceType.Sql)
        {

            Console.WriteLine("returning RequestAlertsHistory() for " + server);


            var returnAlerts = new List<Alert>();
            try
            {
                AlerterVM alerterVm =  GetAlerterVmFromInstance(server, instanceType);
                var alertsDb = alerterVm.AlertsDb;
                foreach (Alert alert in await alertsDb.GetAlertsHistory(server, instanceType, startTime, endTime))
                {
                    Exception err = Helper.TestSerialization(alert, false);

                    if (err != null)
                    {
                        logger.Error(err, "Alert failed serialization test");
                    }
                    else
                    {
                        returnAlerts.Add(alert);
                    }
                }
            }
            catch (Exception e)
            {
                ProcessException(e);

                logger.Error(e);
            }

            Console.WriteLine("Completed RequestAlertsHistory() for " + server);
            Dictionary<string, string> properties = Useage.GetDefaultAIProperties();
            // A null start or end time becomes an empty string here. The usage record is sent even
            // after an error, with the count actually returned.
            properties.Add("Start", startTime.ToString());
            properties.Add("End", endTime.ToString());
            Dictionary<string, double> metrics = Useage.GetDefaultAIMetrics();
            metrics.Add("alerts.Count", returnAlerts.Count);
            UseageWcf.AddFeatureUse("RequestAlertsHistory", properties, metrics);

            return returnAlerts.OrderBy(x => x.StartedTime).ToList();
        }

        /// <summary>
        /// Returns the alerter's AlertSendingErrors list itself; an unknown instance or any error
        /// gives a new empty list.
        /// </summary>
        [OperationBehavior]
        public List<AlertSendingError> RequestAlertsSendErrors(string server, InstanceType instanceType = InstanceType.Sql)
        {
            try
            {
                AlerterVM alerterVm = GetAlerterVmFromInstance(server, instanceType);

                if (alerterVm != null)
                {
                    return alerterVm.Alerts.AlertSendingErrors;
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return new List<AlertSendingError>();
        }

        /// <summary>
        /// Finds the subscriber whose callback channel matches the current call's, under the lock
        /// that guards _subscribers. It needs a current operation context with a callback channel,
        /// so it works only inside a duplex service call. A caller that never subscribed gets null.
        /// </summary>
        private SecureSubscriber GetSecureSubscriber()
        {
            var currentCallback = OperationContext.Current.GetCallbackChannel<IServerRefreshCallBack>();
            lock (_subscribers)
            {
                var foundSubscriber = _subscribers.FirstOrDefault(x => x.ServerRefreshCallBack == currentCallback);
                if (foundSubscriber != null) return foundSubscriber;
            }

            return null;

        }

        /// <summary>
        /// Returns every instance's alerts, oldest start first. Admin subscribers get all of them.
        /// For other callers, when RequireExplicitGroupMembership holds, only alerts whose Instance
        /// text contains the name of an instance in one of the caller's allowed server groups are
        /// kept; when it does not hold, they also get all alerts. A caller with no subscriber
        /// record counts as non-admin and matches no group, so under explicit membership it gets an
        /// empty list.
        /// </summary>
        [OperationBehavior]
        public async Task<List<Alert>> RequestEnterpriseAlertsHistory()
        {
            UseageWcf.AddFeatureUse("RequestEnterpriseAlertsHistory", null, null);
            Console.WriteLine("returning RequestEnterpriseAlertsHistory()");
            var alerts = new List<Alert>();
            try
            {
                alerts = await _winService.AlertsDb.GetAllAlertsHistory();

                SecureSubscriber subscriber = GetSecureSubscriber();
                if (subscriber == null || !subscriber.IsInAdminRole)
                {
                    if (RequireExplicitGroupMembership())
                    {
                        // This query is lazy: the Where and Select run again over the fetched
                        // group list for each alert, and the break below stops at the first match.
                        // For example, an allowed group holding instance SQL01 keeps an alert
                        // whose Instance is SQL01\Sales, since a substring match is enough.
                        IEnumerable<string> instanceNames =
                            (await _TriggerManager.GetServerGroupsInstances()).Where(x => subscriber != null && subscriber.AllowedServerGroups.Contains(x.groupname))
                                .Select(x => x.instancename);
                        var selectedAlerts = new List<Alert>();
                        // Filter the selected Alerts
                        foreach (Alert alert in alerts)
                        {
                            foreach (var instanceName in instanceNames)
                            {
                                if (alert.Instance.Contains(instanceName))
                                {
                                    selectedAlerts.Add(alert);
                                    break;
                                }
                            }
                        }

                        alerts = selectedAlerts;
                    }
                }
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            Console.WriteLine("Completed RequestEnterpriseAlertsHistory(): " + alerts.Count);

            return alerts.OrderBy(x => x.StartedTime).ToList();
        }

        /// <summary>
        /// Writes the trigger to the trigger store first, by queuing and then writing, and only
        /// then updates the instance's live trigger list, so running monitoring uses it without a
        /// reload. If the store write throws, the live list stays unchanged; if the live update
        /// fails, the stored trigger remains.
        /// </summary>
        [OperationBehavior]
        public void SaveTrigger(string instanceName, InstanceType instanceType, Trigger trigger)
        {
            UseageWcf.AddFeatureUse("SaveTrigger", null, null);
            Console.WriteLine("saving trigger for " + instanceName);
            try
            {
                _winService.TriggerDb.EnqueueTrigger(instanceName, instanceType, trigger);
                _winService.TriggerDb.WriteTriggers();
                Triggers triggers = GetTriggersFromInstance(instanceName, instanceType);
                UpdateTrigger(triggers, trigger);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }

            Console.WriteLine("Completed saving trigger for " + instanceName);
        }

        private Triggers GetTriggersFromInstance(string instanceName, InstanceType instanceType)
        {
            return GetAlerterVmFromInstance(instanceName, instanceType).Triggers;
        }

        /// <summary>
        /// Triggers are matched by exact Name. An existing trigger is updated in place, which keeps
        /// the object that other code refers to. CopyProperties copies onto it, and the recipient
        /// lists, recipient groups, detection type, ignore lists and ignoreWarningMinutes are then
        /// also assigned directly. A name that is not found is added as a new trigger. Errors are
        /// only logged, so the caller carries on.
        /// </summary>
        private void UpdateTrigger(Triggers triggers, Trigger trigger)
        {
            try
            {
                Trigger foundTrigger = triggers.ListTriggers.FirstOrDefault(x => x.Name == trigger.Name);
                if (foundTrigger != null)
                {
                    Reflection.CopyProperties(trigger, foundTrigger);
                    foundTrigger.MajorRecipients = trigger.MajorRecipients;
                    foundTrigger.MinorRecipients = trigger.MinorRecipients;
                    foundTrigger.MajorRecipientGroups = trigger.MajorRecipientGroups;
                    foundTrigger.MinorRecipientGroups = trigger.MinorRecipientGroups;
                    foundTrigger.DetectionType = trigger.DetectionType;
                    foundTrigger.IgnoreDbList = trigger.IgnoreDbList;
                    foundTrigger.IgnoreTextList = trigger.IgnoreTextList;
                    foundTrigger.ignoreWarningMinutes = trigger.ignoreWarningMinutes;

                    if (foundTrigger.Name.Contains("Instance Cpu %"))
                    {
                    }

                }
                else
                {
                    triggers.ListTriggers.Add(trigger);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Removes the named trigger from the live list when it is there, then deletes it from the
        /// trigger store in every case. A failure in the first step skips the store delete.
        /// </summary>
        [OperationBehavior]
        public void DeleteTrigger(string instanceName, InstanceType instanceType, string name)
        {

            UseageWcf.AddFeatureUse("DeleteTrigger", null, null);
            Console.WriteLine("deleting trigger " + name);
            try
            {
                Triggers triggers = GetTriggersFromInstance(instanceName, instanceType);
                Trigger trigger = triggers.ListTriggers.FirstOrDefault(x => x.Name == name);
                if (trigger != null)
                {
                    triggers.ListTriggers.Remove(trigger);
                }


                _winService.TriggerDb.DeleteTrigger(instanceName, instanceType, name);
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
            Console.WriteLine("Completed deleting trigger");
        }

        /// <summary>
        /// Adds the given alerts to the alerter's AlertsToUpdateInDb queue, writes every queued
        /// alert to the alert store (including any queued earlier), and then empties the queue. If
        /// one write throws, Clear is skipped and all queued alerts stay for the next call, which
        /// writes them again.
        /// </summary>
        [OperationBehavior]
        public void SaveUpdatedAlerts(string instanceName, InstanceType instanceType, List<Alert> alerts)
        {
            UseageWcf.AddFeatureUse("SaveUpdatedAlerts", null, null);
            Console.WriteLine("saving updated alerts for " + instanceName);
            try
            {
                AlerterVM alerterVm = GetAlerterVmFromInstance(instanceName, instanceType);

                foreach (Alert alert in alerts)
                {
                    alerterVm.Alerts.AlertsToUpdateInDb.Add(alert);
                }

                foreach (Alert alert in alerterVm.Alerts.AlertsToUpdateInDb)
                {
                    alerterVm.AlertsDb.UpdateAlert(instanceName, instanceType, alert);
                }

                alerterVm.Alerts.AlertsToUpdateInDb.Clear();
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
            }
            Console.WriteLine("Completed Updating Alerts");
        }

        /// <summary>
        /// Clears the stored alerts of the named instance. An unknown instance gives a null store,
        /// so the call throws and the error is only logged.
        /// </summary>
        [OperationBehavior]
        public void ClearAllAlerts(string instanceName, InstanceType instanceType)
        {
            try
            {
                Console.WriteLine("Starting ClearAllAlerts()");
                IAlertDbFile alerts = GetAlertsDbFromInstance(instanceName, instanceType);
                alerts.ClearAllAlerts(instanceName);
                Console.WriteLine("Finished ClearAllAlerts()");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Maps Sql, AzureServer and PostgreSql to their server view models; any other type, or any
        /// lookup error, gives null.
        /// </summary>
        private AbstractServerVm GetServerVm(string instanceName, InstanceType instanceType)
        {
            try
            {
                switch (instanceType)
                {
                    case InstanceType.Sql:
                        {

                            return GetSqlServerVm(instanceName);
                        }
                    case InstanceType.AzureServer:
                        {
                            return GetAzureServerVm(instanceName);
                        }

                    case InstanceType.PostgreSql:
                        {
                            return GetPgServerVm(instanceName);
                        }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// An Azure SQL database uses its own database view model's alerter, while SQL Server,
        /// PostgreSQL and MySQL use the server's. Other types and lookup errors return null, and
        /// callers that then read a member of the result throw inside their own try blocks.
        /// </summary>
        private AlerterVM GetAlerterVmFromInstance(string instanceName, InstanceType instanceType)
        {
            try
            {
                switch (instanceType)
                {
                    case InstanceType.AzureSqlDatabase:
                        {
                            AzureDbVM azureVm = GetAzureDbVm(instanceName);
                            return azureVm.GetAlerterVm();
                        }
                    case InstanceType.Sql:
                        {

                            return GetSqlServerVm(instanceName).GetAlerterVm();
                        }
                    case InstanceType.PostgreSql:
                        {

                            return GetPgServerVm(instanceName).GetAlerterVm();
                        }
                    case InstanceType.MySql:
                        {

                            return GetMySqlServerVm(instanceName).GetAlerterVm();
                        }
                    default:
                        logger.Error("Could not get alerter for instanceName");
                        return null;
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return null;
        }


        private IAlertDbFile GetAlertsDbFromInstance(string instanceName, InstanceType instanceType)
        {
            try
            {
                // A null alerter makes this line throw; the catch logs the error and null is
                // returned.
                return GetAlerterVmFromInstance(instanceName, instanceType).AlertsDb;
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            return null;
        }
        /// <summary>
        /// Clears the alerts of every server in the service's list. Each item must implement
        /// IControllableServerObjectVm. The first cast or clear that fails ends the loop, so later
        /// servers keep their alerts, and the error is only logged.
        /// </summary>
        [OperationBehavior]
        public void ClearAllEnterpriseAlerts()
        {
            try
            {
                Console.WriteLine("Starting ClearAllEnterpriseAlerts()");
                if (_winService != null && _winService.ServerVmsList != null)
                {
                    foreach (TreeViewItemVM treeViewItemVm in _winService.ServerVmsList)
                    {
                        var controlled = ((IControllableServerObjectVm)treeViewItemVm);
                        IAlertDbFile alerts = controlled.GetAlerterVm().AlertsDb;
                        alerts.ClearAllAlerts();
                    }
                }
                Console.WriteLine("Finished ClearAllEnterpriseAlerts()");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

     
        /// <summary>
        /// Makes the target instance take on the alert settings of the source. Only SQL Server and
        /// Azure SQL database are handled; for the latter, TVIHelper splits the target name into
        /// server and database names. Other types do nothing, and errors are only logged.
        /// </summary>
        [OperationBehavior]
        public async Task CopyConfigFromServer(string sourceInstanceName, string targetInstanceName, InstanceType instanceType)
        {
            try
            {
                UseageWcf.AddFeatureUse("AlertConfigCopys", null, null);
                Console.WriteLine("Starting CopyConfigFromServer()");
                if (instanceType == InstanceType.Sql)
                {
                    await GetSqlServerVm(targetInstanceName).AlerterVm.CopyLocalConfigFromServer(sourceInstanceName);
                }
                if (instanceType == InstanceType.AzureSqlDatabase)
                {
                    await GetAzureDbVm(TVIHelper.GetAzServerNameFromInstance(targetInstanceName), TVIHelper.GetAzDbNameFromInstance(targetInstanceName)).GetAlerterVm().CopyLocalConfigFromServer(sourceInstanceName);
                }

                Console.WriteLine("Finished CopyConfigFromServer()");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }


        /// <summary>
        /// Pushes the source instance's alert settings to each named target, with the same instance
        /// types and name split as CopyConfigFromServer.
        /// </summary>
        [OperationBehavior]
        public async Task CopyConfigToServers(string sourceInstanceName, List<string> targetInstanceNames, InstanceType instanceType)
        {
            try
            {
                UseageWcf.AddFeatureUse("CopyConfigToServers", null, null);
                Console.WriteLine("Starting CopyConfigToServers()");
                if (instanceType == InstanceType.Sql)
                {
                    await GetSqlServerVm(sourceInstanceName).AlerterVm.CopyLocalConfigToServers(targetInstanceNames);
                }
                if (instanceType == InstanceType.AzureSqlDatabase)
                {
                    await GetAzureDbVm(TVIHelper.GetAzServerNameFromInstance(sourceInstanceName), TVIHelper.GetAzDbNameFromInstance(sourceInstanceName)).GetAlerterVm().CopyLocalConfigToServers(targetInstanceNames);
                }
                Console.WriteLine("Finished CopyConfigToServers()");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Nothing is awaited, so the task completes at once with ServiceLogonAccount.
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestServiceAccount()
        {
            UseageWcf.AddFeatureUse("RequestServiceAccount", null, null);
            Console.WriteLine("returning RequestServiceAccount()");
            return ServiceLogonAccount;
        }


        [OperationBehavior]
        public async Task<string> RequestServerAssemblyVersion()
        {
            UseageWcf.AddFeatureUse("RequestServerAssemblyVersion", null, null);
            Console.WriteLine("RequestServerAssemblyVersion()");
            try
            {
                // The version of the process's entry assembly; any failure in reading it yields
                // "?".
                string assemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                Console.WriteLine("RequestServerAssemblyVersion got value: " + assemblyVersion);
                return assemblyVersion;
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
                return "?";
            }

        }

        [OperationBehavior]
        public async Task<string> RequestServerLicensee()
        {
            UseageWcf.AddFeatureUse("RequestServerLicensee", null, null);
            try
            {
                return Useage.Licensee;
            }
            catch (Exception e)
            {
                ProcessException(e);
                logger.Error(e);
                return "?";
            }

        }
        /// <summary>
        /// Validates the mail settings, sends a test message by SMTP, by SendGrid or by both, and
        /// returns the collected error text; an empty string means every configured route worked.
        /// Validation needs an SMTP server or a SendGrid key, a numeric port when both server and
        /// port are given, and a To address, and any problem found skips sending. SmtpServer,
        /// SmtpPort, SmtpTo and SmtpCc are read with .Length, so they must be non-null strings; a
        /// null one throws, and the outer catch returns its message.
        /// </summary>
        [OperationBehavior]
        public  string RequestTestEmail(ServiceOptions options)
        {
            try
            {
                UseageWcf.AddFeatureUse("RequestTestEmail", null, null);
                Console.WriteLine("RequestTestEmail()\n\n");
                var result = string.Empty;

                if (string.IsNullOrEmpty(options.SmtpServer) && string.IsNullOrEmpty(options.SendGridKey))
                {
                    result = result + "SMTP server or SendGrid Key required to send email" + Environment.NewLine;
                }
                else
                {
                    if (options.SmtpServer.Length > 0 && options.SmtpPort.Length > 0)
                    {
                        Int32 smtpPort = 25;
                        // For example, a port of "25a" adds "Port is non numeric", which leaves
                        // the result non-empty, so nothing is sent.
                        if (Int32.TryParse(options.SmtpPort, out smtpPort) == false)
                        {
                            result = result + "Port is non numeric" + Environment.NewLine;
                        }
                    }
                }
                if (options.SmtpTo.Length == 0)
                {
                    result = result + "ToField has no value" + Environment.NewLine;
                }

                if (result == string.Empty)
                {
                    if (options.SmtpServer.Length > 0)
                    {
                        // The SMTP route runs whenever a server is set, even when a SendGrid key
                        // is also set. The timeout is 100000 ms, that is 100 seconds.
                        using (var SmtpClient = new SmtpClient())
                        {
                            SmtpClient.Timeout = 100000;
                            try
                            {
                                using (var message = new MailMessage())
                                {
                                    message.From = new MailAddress(options.EmailFrom);
                                    SmtpClient.Host = options.SmtpServer;
                                    // With no port given, the client keeps its own default port.
                                    if (options.SmtpPort.Length > 0)
                                    {
                                        SmtpClient.Port = Int32.Parse(options.SmtpPort);
                                    }

                                    SmtpClient.EnableSsl = options.EnableSsl;
                                    SmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                                    SmtpClient.UseDefaultCredentials = false;
                                    SmtpClient.Credentials = new NetworkCredential(options.SmtpUser == null ? "" : options.SmtpUser, options.SmtpPassword == null ? "" : options.SmtpPassword);
                                    // MailAddress takes a single address, so SmtpTo and SmtpCc
                                    // must each hold exactly one. A list fails to parse and ends
                                    // in the general catch below as "Email sending failed!".
                                    message.To.Add(new MailAddress(options.SmtpTo));
                                    if (options.SmtpCc.Length > 0)
                                    {
                                        message.CC.Add(new MailAddress(options.SmtpCc));
                                    }
                                    message.IsBodyHtml = true;
                                    message.Body = "Testing " + priteZaCommon.Helper.AppTitleSingleWord +
                                                   " email setup";
                                    message.Subject = "Testing " + priteZaCommon.Helper.AppTitleSingleWord +
                                                      " email setup";
                                    Console.WriteLine($"Sending test email NOW:\r\n Host: {options.SmtpServer}\r\n SmtpPort: {options.SmtpPort}\r\n EnableSsl: {options.EnableSsl}\r\n SmtpUser: {options.SmtpUser}\r\n SmtpTo: {options.SmtpTo}\r\n Timeout: {SmtpClient.Timeout}");
                                    SmtpClient.Send(message);
                                }
                            }
                            catch (SmtpException s)

                            {
                                result = result + "Email sending failed" + Environment.NewLine + s.Message;
                                result = result + Environment.NewLine + "Timeout Set As : " + SmtpClient.Timeout.ToString();
                                if (s.InnerException != null)
                                {
                                    result = result + "\n\n" + s.InnerException.Message;
                                }
                            }
                            catch (Exception mailException)
                            {
                                result = result + "Email sending failed!" + Environment.NewLine + mailException.Message;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(options.SendGridKey))
                    {
                        try
                        {
                            // Reading Result blocks until the SendGrid call completes, and a
                            // failed call surfaces as an exception here. A response that
                            // IsSendGridResponseOk rejects adds its HTTP status code to the
                            // result.
                            Task<SendGrid.Response> tasks = priteZaCommon.Helper.SendEmailSendGrid(options.SendGridKey, options.SmtpTo, options.SmtpCc,
                                "Testing " + priteZaCommon.Helper.AppTitleSingleWord + " email setup",
                                "Testing " + priteZaCommon.Helper.AppTitleSingleWord + " email setup",
                                options.EmailFrom);
                            if (!priteZaCommon.Helper.IsSendGridResponseOk(tasks.Result))
                            {
                                result = result + "\nSendGrid error, HTTP result = " +
                                         tasks.Result.StatusCode;
                            }
                        }
                        catch (Exception e)
                        {
                            // This assignment replaces the whole result, including any SMTP error
                            // gathered above, with the exception type and message.
                            result = e.GetType() + "\n\n" + e.Message;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(result))
                {
                    Console.WriteLine(result);
                    logger.Info(result);
                }

                return result;
            }
            catch (Exception e)
            {
                logger.Error(e);
                return e.Message;
            }
        }

        /// <summary>
        /// Runs the given SQL on the named SQL Server through its view model's ExecuteQuery with
        /// the given timeout, and returns the text that call produces. An unknown server gives an
        /// empty string, and after an exception its message is returned in place of a result.
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestExecuteSqlServerQuery(string server, string sql, int timeoutSecs)
        {
           try
            { 
                 UseageWcf.AddFeatureUse("RequestExecuteQuery", null, null);
                Console.WriteLine("RequestExecuteQuery()");
                string result = string.Empty;
                // Find SqlServerVm
                SqlServerVM sqlServerVm = GetSqlServerVm(server);
                if (sqlServerVm != null)
                {
                    result = await sqlServerVm.ExecuteQuery(sql, timeoutSecs); 
                }
                Console.WriteLine("Complete RequestExecuteQuery()");
                return result;
            }
            catch (Exception e)
            {
                logger.Error(e);
                return e.Message;
            }
        }

        /// <summary>
        /// Follows the same pattern for one Azure SQL database, found by server and database name,
        /// and returns ExecuteScalarQuery's text.
        /// </summary>
        [OperationBehavior]
        public async Task<string> RequestExecuteAzDbScalarQuery(string server, string db, string sql, int timeoutSecs)
        {
            try
            { 
                 UseageWcf.AddFeatureUse("RequestExecuteAzDbQuery", null, null);
                Console.WriteLine("RequestExecuteAzDbQuery()");
                string result = string.Empty;
                // Find AzureDbVm
                AzureDbVM azDbVm = GetAzureDbVm(server, db);
                if (azDbVm != null)
                {
                    result =  await azDbVm.AzureDb.ExecuteScalarQuery(sql, timeoutSecs);
                }
                Console.WriteLine("Complete RequestExecuteAzDbQuery()");
                return result;
            }
            catch (Exception e)
            {
                logger.Error(e);
                return e.Message;
            }
        }

        /// <summary>
        /// Refreshes the SQL Agent job history of the named server and returns the executions that
        /// pass Helper.TestSerialization, logging the others. On any error, the exception is also
        /// queued through UseageWcf and the list gathered so far is returned.
        /// </summary>
        [OperationBehavior]
        public async Task<List<AgentJobExecution>> RequestAgentJobExecutionHistory(string server)
        {
            UseageWcf.AddFeatureUse("RequestAgentJobExecutionHistory", null, null);
            Console.WriteLine("RequestAgentJobExecutionHistory()");
            logger.Info("RequestAgentJobExecutionHistory...");

            var returnList = new List<AgentJobExecution>();
            try
            {
                SqlServerVM sqlServerVm =  GetSqlServerVm(server);
                // The agent view model is the child found under the name AgentVM. If it is absent
                // or of another type, the lines below throw and the catch returns the empty list.
                AgentVM agentVm = (AgentVM)TVIHelper.GetTVIChildVm(sqlServerVm, nameof(AgentVM));
                await agentVm.RefreshJobHistory();
                if (agentVm.Agent.AgentJobExecutionList != null)
                {
                    logger.Info($"Returning {agentVm.Agent.AgentJobExecutionList.Count} executions from RequestAgentJobExecutionHistory");
                }
                else
                {
                    logger.Info("Returning NULL from RequestAgentJobExecutionHistory...");
                }

                // When the list is null, the message above is logged, then this loop throws and
                // the catch returns an empty list.
                foreach (AgentJobExecution job in agentVm.Agent.AgentJobExecutionList)
                {
                    Exception err = Helper.TestSerialization(job, false);

                    if (err != null)
                    {
                        logger.Error(err, "AgentJobExecution failed serialization test");
                    }
                    else
                    {
                        returnList.Add(job);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                UseageWcf.EnqueueException(e, "RequestAgentJobExecutionHistory()");
                Console.WriteLine ("RequestAgentJobExecutionHistory() error: " + e.Message);
            }

            logger.Info("Complete RequestAgentJobExecutionHistory()");
            Console.WriteLine ("Complete RequestAgentJobExecutionHistory()");
            return returnList;
        }






        /// <summary>
        /// Passes the execution to the Agent model's PopulateJobSteps and returns that same object.
        /// After an error, it is returned as it stands, and the error is logged and queued.
        /// </summary>
        [OperationBehavior]
        public async Task<AgentJobExecution> PopulateAgentJobSteps(string server, AgentJobExecution job)
        {
            UseageWcf.AddFeatureUse("PopulateAgentJobSteps", null, null);
            Console.WriteLine("PopulateAgentJobSteps()");
            try
            {
                SqlServerVM sqlServerVm =  GetSqlServerVm(server);
                AgentVM agentVm = (AgentVM)TVIHelper.GetTVIChildVm(sqlServerVm, nameof(AgentVM));
                agentVm.Agent.PopulateJobSteps(job); 
            }
            catch (Exception e)
            {
                logger.Error(e);
                UseageWcf.EnqueueException(e, "PopulateAgentJobSteps()");
                Console.WriteLine ("PopulateAgentJobSteps() error: " + e.Message);
            }
            Console.WriteLine ("Complete PopulateAgentJobSteps()");
            return job;
        }

        /// <summary>
        /// Refreshes the agent's schedule and returns the Agent model's
        /// AgentJobScheduledExecutionList, or the empty list after an error.
        /// </summary>
        [OperationBehavior]
        public async Task<List<AgentJobScheduledExecution>> RequestAgentJobSchedules(string server)
        {
            UseageWcf.AddFeatureUse("RequestAgentJobSchedules", null, null);
            Console.WriteLine("RequestAgentJobSchedules()");
            List<AgentJobScheduledExecution> returnList =  new List<AgentJobScheduledExecution>();
            try
            {
                SqlServerVM sqlServerVm = GetSqlServerVm(server);
                AgentVM agentVm = (AgentVM)TVIHelper.GetTVIChildVm(sqlServerVm, nameof(AgentVM));
                await agentVm.RefreshJobSchedule();
                returnList = agentVm.Agent.AgentJobScheduledExecutionList;
            }
            catch (Exception e)
            {

                ProcessException(e); 
                logger.Error(e);
            }

            Console.WriteLine("Complete RequestAgentJobSchedules()");
            return returnList;
        }



        [OperationBehavior]
        public async Task<List<ActiveAgentJob>> RequestAgentActiveJobs(string server)
        {
            UseageWcf.AddFeatureUse("RequestAgentActiveJobs", null, null);
            Console.WriteLine("RequestAgentActiveJobs()");
            try
            { 
                SqlServerVM sqlServerVm = GetSqlServerVm(server);
                await sqlServerVm.ServerModel.GetActiveJobs(true); 
                return sqlServerVm.ServerModel.ActiveJobs;
               
            }
            catch (Exception e)
            {

                ProcessException(e);
                logger.Error(e);
            }

            // On success, the early return skips this line, so it is written only after an error,
            // when an empty list is returned.
            Console.WriteLine("Complete RequestAgentActiveJobs()");
            return new List<ActiveAgentJob>();
        }

        /// <summary>
        /// Runs the custom check through the server's health-check view model and returns the same
        /// hc object the client sent; after an error, this method returns it without further
        /// change.
        /// </summary>
        [OperationBehavior]
        public async Task<HealthCheck> TestCustomHealthCheck(string server, HealthCheck hc)
        { 
            try
            { 
                SqlServerVM sqlServerVm = GetSqlServerVm(server); 
                await sqlServerVm.SqlServerHealthCheckVM.TestCustomHealthCheckAsync(hc);

            }
            catch (Exception e)
            {

                ProcessException(e);
                logger.Error(e);
            } 

            return hc;
        }



    }
}
