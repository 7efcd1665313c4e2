/*
 * Drives the service's alerting operations end to end on a fresh data folder. StartWith writes
 * conf.xml and the settings, builds a WcfService and waits for one licence state per server. Most
 * tests then feed an AlerterVM on the same folder with fixed figure dictionaries through
 * CheckTriggersAsync, so triggers fire without any database being sampled; only the PostgreSQL
 * alert test relies on a live refresh. A local SMTP receiver and an HttpReceiver record the mail
 * and web posts. Until awaits effects that land later, and every test disposes or stops its
 * service in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using netDumbster.smtp;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;
using quaviRel;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// Triggers, alerts and their history, their sending, recipients, server groups and
    /// custom health checks, through the service's operations.
    /// </summary>
    public class AlertsTests
    {
        /// <summary>
        /// Two different names for the same local PostgreSQL port, so the service holds them as two
        /// servers with their own triggers and alerts.
        /// </summary>
        private const string Pg = "127.0.0.1:5432";
        private const string PgOther = "localhost:5432";

        [Fact]
        public async Task A_trigger_saved_through_SaveTrigger_survives_a_restart_and_DeleteTrigger_removes_it()
        {
            // The server is stopped and never sampled, so only the saved trigger is under test.
            var service = StartWith(new[] { Server(Pg, InstanceType.PostgreSql) });
            service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "i11_cpu", MajorThreshold = 90, MinorThreshold = 70, ignoreWarningMinutes = 5, MajorRecipients = new List<Recipient> { new Recipient { Email = "dba@example.com" } } });
            service.Dispose();

            // A new WcfService is built without StartWith, which keeps the data folder, so the
            // trigger can only come back from what the first service persisted.
            service = new WcfService(10);
            try
            {
                // The read is polled because the restarted service may not have loaded its
                // triggers yet; Single also shows the trigger was not duplicated on reload.
                var trigger = (await Until(() => service.RequestTriggers(Pg, InstanceType.PostgreSql), x => x.Count > 0)).Single();
                Assert.Equal("i11_cpu", trigger.Name);
                Assert.Equal(90, trigger.MajorThreshold);
                Assert.Equal(70, trigger.MinorThreshold);
                Assert.Equal("dba@example.com", trigger.MajorRecipients.Single().Email);

                service.DeleteTrigger(Pg, InstanceType.PostgreSql, "i11_cpu");
                // This is read right after the delete without polling, so DeleteTrigger must take
                // effect at once.
                Assert.Empty(await service.RequestTriggers(Pg, InstanceType.PostgreSql));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public async Task Triggers_are_copied_between_SQL_Servers()
        {
            // Three stopped SQL Servers; only their stored trigger configuration is exercised.
            var service = StartWith(new[] { Server("i11-a", InstanceType.SqlServer), Server("i11-b", InstanceType.SqlServer), Server("i11-c", InstanceType.SqlServer) });
            try
            {
                service.SaveTrigger("i11-a", InstanceType.SqlServer, new Trigger { Name = "SessionsBlocked", MajorThreshold = 5 });

                await service.CopyConfigToServers("i11-a", new List<string> { "i11-b" }, InstanceType.SqlServer);
                Assert.Equal(5, (await service.RequestTriggers("i11-b", InstanceType.SqlServer)).Single().MajorThreshold);

                // i11-c gets only DeadLocks. Copying it onto i11-a then leaves i11-a with
                // DeadLocks alone, so copying replaces the target's triggers instead of merging
                // SessionsBlocked in.
                await service.CopyConfigFromTriggers("i11-c", new List<Trigger> { new Trigger { Name = "DeadLocks", MajorThreshold = 0 } });
                await service.CopyConfigFromServer("i11-c", "i11-a", InstanceType.SqlServer);
                Assert.Equal(new[] { "DeadLocks" }, (await service.RequestTriggers("i11-a", InstanceType.SqlServer)).Select(x => x.Name));
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Needs the PostgreSQL refresh to fill the server's metrics: it watches the
        /// first two figures that the refresh fills, one for a major alert, one for a minor. The
        /// receiver refuses the second Slack post; the usage report on stop counts what was sent.
        /// </summary>
        [Fact]
        public async Task A_PostgreSQL_sample_crossing_a_trigger_raises_an_alert_shown_kept_and_sent()
        {
            using (var smtp = SimpleSmtpServer.Start())
            using (var web = new HttpReceiver())
            {
                // Everything gets 202 except Slack posts after the first, which get 400. The test
                // expects one refusal out of two Slack posts, which holds only if Requests already
                // counts the current post when Answer runs.
                web.Answer = path => { web.Status = path == "/slack" && web.Requests.Count(x => x.Path == "/slack") > 1 ? 400 : 202; return ""; };
                // This is the only running server and it has credentials, so the refresh samples
                // it. The settings send mail to the local SMTP receiver, and Teams, Slack,
                // PagerDuty and the usage report to paths on the HttpReceiver.
                var service = StartWith(new[] { Server(Pg, InstanceType.PostgreSql, false, "priteza", "priteza") },
                    "SmtpServer", "127.0.0.1", "SmtpPort", smtp.Configuration.Port.ToString(), "EmailFrom", "service@example.com",
                    "TeamsMajorAlertWebHookUrl", web.Url + "teams", "SlackUrl", web.Url + "slack", "SlackChannel", "#dba", "SlackUserName", "priteza",
                    "SlackIncludeMinor", "True", "PagerDutyIntegrationKey", "i20-key", "PagerDutyEventsUrl", web.Url + "pagerduty", "UsageReportUrl", web.Url + "usage");
                try
                {
                    // Waits until the live refresh has filled at least two figures, since one
                    // figure is needed for each trigger level.
                    var sampled = await Until(() => service.RequestAllCurrentPgServerStatuses(), x => x.Any(r => r.Metrics != null && AlerterVM.FiguresOf(r.Metrics).Count > 1));
                    string figure = AlerterVM.FiguresOf(sampled.Single().Metrics).Keys.First(), minor = AlerterVM.FiguresOf(sampled.Single().Metrics).Keys.ElementAt(1);
                    // A threshold of -1e12 is crossed by any ordinary figure, so both triggers
                    // fire on the next sample whatever the server reports.
                    service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = figure, MajorThreshold = -1e12, MajorRecipients = new List<Recipient> { new Recipient { Email = "alice@example.com" } } });
                    service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = minor, MinorThreshold = -1e12 });

                    // Two current alerts mean both triggers fired; only the major one has
                    // IsHighPriority.
                    var status = await Until(() => service.RequestAllCurrentPgServerStatuses(), x => x.Single().CurrentAlerts.Count == 2);
                    var alert = status.Single().CurrentAlerts.Single(x => x.IsHighPriority);
                    Assert.Equal(figure, alert.Name);
                    Assert.Contains(await service.RequestAlertsHistory(Pg, null, null, InstanceType.PostgreSql), x => x.UniqueId == alert.UniqueId);
                    // The receiver's count is polled because mail arrives later; only the major
                    // trigger has a recipient.
                    await Until(() => Task.FromResult(smtp.ReceivedEmailCount), x => x > 0);
                    Assert.Contains(smtp.ReceivedEmail, x => x.ToAddresses.Single().Address == "alice@example.com");
                    // Exactly one sending error is expected: the refused second Slack post.
                    var refused = Assert.Single(await Until(() => Task.FromResult(service.RequestAlertsSendErrors(Pg, InstanceType.PostgreSql)), x => x.Count > 0));
                    Assert.Equal("Slack", refused.Method);
                    Assert.Contains(web.Requests, x => x.Path == "/teams" && x.Body.Contains(figure));
                    Assert.Contains(web.Requests, x => x.Path == "/slack" && x.Body.Contains("\"channel\":\"#dba\"") && x.Body.Contains("\"username\":\"priteza\""));
                    // There are two Slack posts, one per alert, with SlackIncludeMinor set; the
                    // first is accepted and the second refused.
                    Assert.Equal(2, web.Requests.Count(x => x.Path == "/slack"));
                    // There is one PagerDuty event for the two alerts, and it carries the major
                    // figure.
                    var pagerDuty = web.Requests.Single(x => x.Path == "/pagerduty").Body;
                    Assert.Contains("\"routing_key\":\"i20-key\",\"event_action\":\"trigger\"", pagerDuty);
                    Assert.Contains(figure, pagerDuty);
                }
                finally
                {
                    // Stopping is what sends the usage report checked below, so the report is read
                    // only after this.
                    PgTestServer.Stop(service, Pg);
                }
                var report = (await Until(() => Task.FromResult(web.Requests.FirstOrDefault(x => x.Path == "/usage").Body), x => x != null));
                string message = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(report)["message"];
                // The counts hold only successful sends: one mail, one of the two Slack posts and
                // one PagerDuty event.
                Assert.Contains("AlertsEmailsSent:1;", message);
                Assert.Contains("Slacks Sent:1;", message);
                Assert.Contains("PagerDutiesSent Sent:1", message);
            }
        }

        [Fact]
        public async Task Triggers_raise_alerts_of_their_level_which_resolve_when_their_figure_no_longer_crosses()
        {
            var service = StartWith(new[] { Server(Pg, InstanceType.PostgreSql) });
            try
            {
                // Default detection fires above a threshold: cpu is Major over 90 and Minor over
                // 70.
                service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "cpu", MajorThreshold = 90, MinorThreshold = 70 });
                // Below inverts this: free is Minor under 20 and Major under 10.
                service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "free", DetectionType = "Below", MajorThreshold = 10, MinorThreshold = 20 });
                // Only a minor level is set: conns alerts above 50.
                service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "conns", MinorThreshold = 50 });
                // The alerter is built on the same data folder, so it reads the triggers the
                // service saved.
                var alerter = new AlerterVM(Pg, InstanceType.PostgreSql, TestPaths.DataFolder);

                await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "cpu", 95 }, { "free", 15 }, { "conns", 40 } });
                // cpu 95 is over 90, so Major; free 15 is under 20 but not under 10, so Minor;
                // conns 40 is not over 50, so no alert.
                Assert.Equal(new[] { "cpu:Major", "free:Minor" }, alerter.Alerts.CurrentDisplayedAlerts.Select(x => x.Name + ":" + x.Priority).OrderBy(x => x));

                await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "cpu", 70 }, { "free", 5 }, { "conns", 40 } });
                // cpu 70 is not over 70, since the comparison is strict, so its alert resolves.
                // free 5 is now under 10 and is the only alert left displayed.
                var free = alerter.Alerts.CurrentDisplayedAlerts.Single();
                Assert.Equal("free", free.Name);
                Assert.Equal("5", free.DetectedValue);

                var history = await service.RequestAlertsHistory(Pg, null, null, InstanceType.PostgreSql);
                var cpu = history.Single(x => x.Name == "cpu");
                Assert.Equal(AlertStatus.Resolved, cpu.Status);
                Assert.True(cpu.StoppedTime >= cpu.StartedTime);
                // Single shows that moving from Minor to Major kept free's history entry instead
                // of adding a second one.
                Assert.Equal(AlertStatus.New, history.Single(x => x.Name == "free").Status);

                service.DeleteTrigger(Pg, InstanceType.PostgreSql, "free");
                // With its trigger deleted, a free value of 5 raises nothing.
                await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "free", 5 } });
                Assert.Empty(alerter.Alerts.CurrentDisplayedAlerts);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public async Task A_trigger_raises_no_new_alert_within_its_ignore_minutes_and_snoozed_alerts_are_not_sent()
        {
            using (var smtp = SimpleSmtpServer.Start())
            {
                var service = StartWith(new[] { Server(Pg, InstanceType.PostgreSql) }, "SmtpServer", "127.0.0.1", "SmtpPort", smtp.Configuration.Port.ToString(), "EmailFrom", "service@example.com");
                try
                {
                    var to = new List<Recipient> { new Recipient { Email = "alice@example.com" } };
                    // Both triggers share the threshold and the values; only the ignore minutes
                    // differ: 60 for quiet and 0 for loud.
                    service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "quiet", MajorThreshold = 1, ignoreWarningMinutes = 60, MajorRecipients = to });
                    service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "loud", MajorThreshold = 1, ignoreWarningMinutes = 0, MajorRecipients = to });
                    // Snoozed for an hour, so alerts are recorded but not mailed.
                    var alerter = new AlerterVM(Pg, InstanceType.PostgreSql, TestPaths.DataFolder) { SnoozeEndDt = DateTime.Now.AddHours(1) };
                    // 2 crosses, 0 resolves, and 2 crosses again.
                    foreach (double value in new[] { 2, 0, 2 })
                        await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "quiet", value }, { "loud", value } });

                    var history = await service.RequestAlertsHistory(Pg, null, null, InstanceType.PostgreSql);
                    // quiet's second crossing falls within its 60 ignore minutes and adds no
                    // alert, while loud gets a second one.
                    Assert.Single(history, x => x.Name == "quiet");
                    Assert.Equal(2, history.Count(x => x.Name == "loud"));
                    Assert.Equal(0, smtp.ReceivedEmailCount);

                    // Ending the snooze now means the next new alert must be mailed.
                    alerter.SnoozeEndDt = DateTime.Now;
                    // loud resolves and then crosses again; with ignore minutes 0 that is a new
                    // alert, and the single mail checked below is its.
                    await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "loud", 0 } });
                    await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "loud", 2 } });
                    // One mail: nothing raised during the snooze was sent afterwards.
                    Assert.Equal(1, smtp.ReceivedEmailCount);
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public async Task Alerts_go_to_their_level_s_recipients_and_groups_Teams_web_hooks_and_Jira()
        {
            using (var smtp = SimpleSmtpServer.Start())
            using (var web = new HttpReceiver())
            {
                // Transition requests get two choices: 7 leads to an in-progress category and 31
                // to done. Every other Jira request gets the created issue key OPS-1.
                web.Answer = path => path.EndsWith("/transitions") ? "{\"transitions\":[{\"id\":\"7\",\"to\":{\"statusCategory\":{\"key\":\"indeterminate\"}}},{\"id\":\"31\",\"to\":{\"statusCategory\":{\"key\":\"done\"}}}]}" : "{\"id\":\"1\",\"key\":\"OPS-1\"}";
                var service = StartWith(new[] { Server(Pg, InstanceType.PostgreSql) },
                    "SmtpServer", "127.0.0.1", "SmtpPort", smtp.Configuration.Port.ToString(), "EmailFrom", "service@example.com",
                    "TeamsMajorAlertWebHookUrl", web.Url + "major", "TeamsMinorAlertWebHookUrl", web.Url + "minor",
                    "JiraServerUrl", web.Url + "jira", "JiraProject", "OPS", "JiraUser", "bot", "JiraKey", "k");
                try
                {
                    // The group member is a stored recipient, added first and read back so that it
                    // has its stored identity.
                    service.AddRecipient(new Recipient { Email = "bob@example.com" });
                    var bob = (await service.GetRecipients()).Single();
                    var dba = new RecipientGroup { Name = "dba" };
                    // The group's Id comes back from the service and must be set before members
                    // are added.
                    dba.Id = await service.AddRecipientGroupAsync(dba);
                    service.AddRecipientGroupMember(dba, bob);
                    var alice = new List<Recipient> { new Recipient { Email = "alice@example.com" } };
                    // cpu's major level goes to one recipient plus the dba group; conns's minor
                    // level goes to the same recipient.
                    service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "cpu", MajorThreshold = 90, MinorThreshold = 70, MajorRecipients = alice, MajorRecipientGroups = new List<RecipientGroup> { dba }, MinorRecipients = new List<Recipient>() });
                    service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "conns", MajorThreshold = 90, MinorThreshold = 70, MajorRecipients = new List<Recipient>(), MinorRecipients = alice });
                    var alerter = new AlerterVM(Pg, InstanceType.PostgreSql, TestPaths.DataFolder);

                    // cpu 95 is Major, and conns 80 is Minor, being above 70 but not 90.
                    await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "cpu", 95 }, { "conns", 80 } });

                    var mails = smtp.ReceivedEmail;
                    // Two mails, not three: the recipient named on both triggers gets one mail
                    // covering both alerts, and the group member gets one for cpu.
                    Assert.Equal(2, mails.Length);
                    var toAlice = mails.Single(x => x.ToAddresses.Single().Address == "alice@example.com");
                    Assert.Contains("2 alerts", toAlice.Subject);
                    Assert.Contains("cpu", mails.Single(x => x.ToAddresses.Single().Address == "bob@example.com").Subject);
                    // Teams gets each alert at its own level's web hook.
                    Assert.Contains("cpu", web.Requests.Single(x => x.Path == "/major").Body);
                    Assert.Contains("conns", web.Requests.Single(x => x.Path == "/minor").Body);
                    // One Jira issue is created per alert; the receiver answers both with OPS-1,
                    // so every history entry carries that key.
                    Assert.Equal(2, web.Requests.Count(x => x.Path == "/jira/rest/api/2/issue"));
                    Assert.All(await service.RequestAlertsHistory(Pg, null, null, InstanceType.PostgreSql), x => Assert.Equal("OPS-1", x.JiraId));

                    await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "cpu", 0 }, { "conns", 80 } });
                    // Only cpu resolved, so one transition is posted, and it uses 31, the
                    // transition whose target category is done.
                    Assert.Contains("\"31\"", web.Requests.Single(x => x.Method == "POST" && x.Path.EndsWith("/transitions")).Body);
                    Assert.Empty(alerter.Alerts.AlertSendingErrors);
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public async Task A_failure_to_send_is_kept_as_a_sending_error()
        {
            // The port from FreePort has no listener, so connecting to the SMTP server fails.
            var service = StartWith(new[] { Server(Pg, InstanceType.PostgreSql) }, "SmtpServer", "127.0.0.1", "SmtpPort", FreePort().ToString(), "EmailFrom", "service@example.com");
            try
            {
                service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "cpu", MajorThreshold = 90, MajorRecipients = new List<Recipient> { new Recipient { Email = "alice@example.com" } } });
                var alerter = new AlerterVM(Pg, InstanceType.PostgreSql, TestPaths.DataFolder);
                await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "cpu", 95 } });

                var error = alerter.Alerts.AlertSendingErrors.Single();
                Assert.Equal("cpu", error.AlertName);
                Assert.Equal("Email", error.Method);
                Assert.NotEmpty(error.Error);
                // The failed send is kept as an error while the alert itself stays displayed.
                Assert.Single(alerter.Alerts.CurrentDisplayedAlerts);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public async Task Updating_and_clearing_alerts_persist()
        {
            // Both servers get the same trigger, to check that reads and clearing stay per server.
            var service = StartWith(new[] { Server(Pg, InstanceType.PostgreSql), Server(PgOther, InstanceType.PostgreSql) });
            try
            {
                service.SaveTrigger(Pg, InstanceType.PostgreSql, new Trigger { Name = "cpu", MajorThreshold = 90 });
                service.SaveTrigger(PgOther, InstanceType.PostgreSql, new Trigger { Name = "cpu", MajorThreshold = 90 });
                var alerter = new AlerterVM(Pg, InstanceType.PostgreSql, TestPaths.DataFolder);
                await alerter.CheckTriggersAsync(() => new Dictionary<string, double> { { "cpu", 95 } });
                await new AlerterVM(PgOther, InstanceType.PostgreSql, TestPaths.DataFolder).CheckTriggersAsync(() => new Dictionary<string, double> { { "cpu", 95 } });
                // Polled until the Pg alert is visible in the history.
                await Until(() => service.RequestAlertsHistory(Pg, null, null, InstanceType.PostgreSql), x => x.Count == 1);

                var alert = (await service.RequestAlertsHistory(Pg, null, null, InstanceType.PostgreSql)).Single();
                alert.Comment = "looking into it";
                alert.Status = AlertStatus.Acknowledged;
                service.SaveUpdatedAlerts(Pg, InstanceType.PostgreSql, new List<Alert> { alert });
                // A window from one hour before now to one hour after includes the alert; one
                // starting an hour ahead, checked next, excludes it.
                var saved = (await service.RequestAlertsHistory(Pg, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), InstanceType.PostgreSql)).Single();
                Assert.Equal("looking into it", saved.Comment);
                Assert.Equal(AlertStatus.Acknowledged, saved.Status);
                Assert.Empty(await service.RequestAlertsHistory(Pg, DateTime.Now.AddHours(1), null, InstanceType.PostgreSql));
                // The enterprise history spans all servers: one alert each.
                Assert.Equal(2, (await service.RequestEnterpriseAlertsHistory()).Count);

                alert.Status = AlertStatus.Resolved;
                // Resolving through the alerter's AlertsDb also drops the alert from the current
                // display.
                alerter.AlertsDb.UpdateAlert(Pg, InstanceType.PostgreSql, alert);
                Assert.Empty(alerter.Alerts.CurrentDisplayedAlerts);

                service.ClearAllAlerts(Pg, InstanceType.PostgreSql);
                Assert.Empty(await service.RequestAlertsHistory(Pg, null, null, InstanceType.PostgreSql));
                // ClearAllAlerts cleared only Pg; PgOther keeps its alert until
                // ClearAllEnterpriseAlerts.
                Assert.Single(await service.RequestAlertsHistory(PgOther, null, null, InstanceType.PostgreSql));
                service.ClearAllEnterpriseAlerts();
                Assert.Empty(await service.RequestEnterpriseAlertsHistory());
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public async Task Recipients_and_recipient_groups_round_trip()
        {
            var service = StartWith(new XElement[0]);
            try
            {
                service.AddRecipient(new Recipient { Email = "alice@example.com" });
                service.AddRecipient(new Recipient { Email = "bob@example.com" });
                var alice = (await service.GetRecipients()).Single(x => x.Email == "alice@example.com");
                alice.Email = "alice@example.org";
                service.UpdateRecipient(alice);
                var group = new RecipientGroup { Name = "dba" };
                group.Id = await service.AddRecipientGroupAsync(group);
                foreach (var recipient in await service.GetRecipients())
                    service.AddRecipientGroupMember(group, recipient);
                group.Name = "dbas";
                service.UpdateRecipientGroup(group);

                var read = (await service.GetRecipientGroups()).Single();
                Assert.Equal("dbas", read.Name);
                // Both recipients are members, and the first is read back with its updated
                // address.
                Assert.Equal(new[] { "alice@example.org", "bob@example.com" }, read.Recipients.Select(x => x.Email));

                service.DeleteRecipientGroupMember(group.Id, alice.Id);
                // Deleting a recipient by address also removes it from the group, which is why the
                // group ends empty after only one member was removed explicitly.
                service.DeleteRecipient("bob@example.com");
                Assert.Empty((await service.GetRecipientGroups()).Single().Recipients);
                Assert.Equal(new[] { "alice@example.org" }, (await service.GetRecipients()).Select(x => x.Email));
                // The group is deleted by its new name.
                service.DeleteRecipientGroup("dbas");
                Assert.Empty(await service.GetRecipientGroups());
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public async Task Server_groups_hold_servers_and_users_and_decide_what_a_subscriber_sees()
        {
            var service = StartWith(new[] { Server(Pg, InstanceType.PostgreSql), Server(PgOther, InstanceType.PostgreSql) }, "RequireExplicitGroupMembership", "True");
            try
            {
                Assert.Equal(new[] { Pg, PgOther }, (await service.GetServerInstances()).Select(x => x.instancename));
                var sales = new ServerGroup { name = "sales" };
                sales.id = await service.UpsertServerGroup(sales);
                var ops = new ServerGroup { name = "ops" };
                ops.id = await service.UpsertServerGroup(ops);
                // Adding an instance to a group also writes the group name into that server's
                // ServerGroup attribute in conf.xml, checked below.
                await service.AddServerGroupInstance(new ServerGroupInstance { groupname = "sales", instancename = Pg });
                await service.AddServerGroupInstance(new ServerGroupInstance { groupname = "ops", instancename = PgOther });
                await service.AddServerGroupUser(sales, "CORP\\bob");
                var carol = await service.AddServerGroupUser(ops, "CORP\\carol");

                // User names match without regard to case: the differently cased name still finds
                // sales.
                Assert.Equal(new[] { "sales" }, (await service.GetServerGroups(new List<string> { "corp\\BOB" })).Select(x => x.name));
                // With no user list every group comes back, sorted by name rather than in the
                // order they were added.
                Assert.Equal(new[] { "ops", "sales" }, (await service.GetServerGroups()).Select(x => x.name));
                Assert.Equal("sales", ServerGroupInConf(Pg));

                sales.name = "emea sales";
                // Renaming the group renames it for its server, both in the service and in
                // conf.xml.
                await service.UpsertServerGroup(sales);
                Assert.Equal("emea sales", await service.GetServerGroupName(Pg));
                Assert.Equal("emea sales", ServerGroupInConf(Pg));
                Assert.Equal(new[] { "emea sales" }, (await service.GetServerGroups(new List<string> { "CORP\\bob" })).Select(x => x.name));

                await service.DeleteServerGroupUser(carol);
                await service.DeleteServerGroupInstance(new ServerGroupInstance { groupname = "ops", instancename = PgOther });
                // Deleting sales also removed its instance and its remaining user, so no
                // memberships and no users are left.
                await service.DeleteServerGroup(sales);
                Assert.Equal(new[] { "ops" }, (await service.GetServerGroups()).Select(x => x.name));
                Assert.Empty(await service.GetServerGroupsInstances());
                Assert.Empty(await service.GetServerGroupUsers());
                // Pg's ServerGroup attribute is emptied when its group goes.
                Assert.Equal("", ServerGroupInConf(Pg));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void RequestTestEmail_sends_to_the_local_receiver_and_reports_a_wrong_host()
        {
            using (var smtp = SimpleSmtpServer.Start())
            {
                var service = TestService.Start(0);
                try
                {
                    var options = new ServiceOptions { SmtpServer = "127.0.0.1", SmtpPort = smtp.Configuration.Port.ToString(), SmtpTo = "alice@example.com", SmtpCc = "", EmailFrom = "service@example.com" };
                    // An empty string means the test mail was sent.
                    Assert.Equal("", service.RequestTestEmail(options));
                    Assert.Contains(smtp.ReceivedEmail, x => x.ToAddresses.Single().Address == "alice@example.com");

                    // The .invalid top-level domain is reserved and never resolves, so the send
                    // must fail.
                    options.SmtpServer = "i11-no-such-host.invalid";
                    Assert.StartsWith("Email sending failed", service.RequestTestEmail(options));
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public void RequestTestEmail_sends_through_SendGrid_at_the_host_of_the_settings()
        {
            using (var sendGrid = new HttpReceiver())
            {
                // SendGridHost points the service's SendGrid calls at the receiver.
                var service = TestService.Start(0, "SendGridHost", sendGrid.Url.TrimEnd('/'));
                try
                {
                    // There is no SMTP server but there is a SendGrid key, so the test mail goes
                    // through SendGrid.
                    var options = new ServiceOptions { SmtpServer = "", SmtpPort = "", SmtpTo = "alice@example.com", SmtpCc = "", EmailFrom = "service@example.com", SendGridKey = "SG.i11" };
                    Assert.Equal("", service.RequestTestEmail(options));
                    var request = sendGrid.Requests.Single();
                    Assert.Equal("/v3/mail/send", request.Path);
                    Assert.Contains("alice@example.com", request.Body);

                    sendGrid.Status = 401;
                    // Unauthorized is the name of status 401, shown in the error text.
                    Assert.Contains("SendGrid error, HTTP result = Unauthorized", service.RequestTestEmail(options));
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public async Task Custom_health_checks_and_the_ignore_list_round_trip_and_a_check_runs_on_its_server()
        {
            // A SQL Server name in host,port form with port 1, where the test check below cannot
            // connect.
            var service = StartWith(new[] { Server("127.0.0.1,1", InstanceType.SqlServer) });
            try
            {
                service.WriteCustomHealthCheck(new HealthCheck { Name = "b", SortOrder = 1, Query = "SELECT 1" });
                service.WriteCustomHealthCheck(new HealthCheck { Name = "a", SortOrder = 2, Query = "SELECT 2" });
                // A second write with the name b replaces its query rather than adding an entry.
                service.WriteCustomHealthCheck(new HealthCheck { Name = "b", SortOrder = 1, Query = "SELECT 3" });
                service.WriteCustomDbHealthCheck(new HealthCheck { Name = "db", Query = "SELECT 4" });
                // The list is not ordered by name: b, with SortOrder 1, comes before a, with 2.
                Assert.Equal(new[] { "b:SELECT 3", "a:SELECT 2" }, (await service.GetCustomHealthChecks()).Select(x => x.Name + ":" + x.Query));
                service.DeleteCustomHealthCheck("b");
                Assert.Equal("a", (await service.GetCustomHealthChecks()).Single().Name);
                // Database health checks are kept in a list of their own.
                Assert.Equal("db", (await service.GetCustomDbHealthChecks()).Single().Name);
                service.DeleteCustomDbHealthCheck("db");
                Assert.Empty(await service.GetCustomDbHealthChecks());

                service.SaveSqlIgnoreList("<ignore><sql>WAITFOR</sql></ignore>");
                Assert.Contains("WAITFOR", service.RequestSqlIgnoreList());

                // The run reports failure with details, since the server cannot be reached.
                var tested = await service.TestCustomHealthCheck("127.0.0.1,1", new HealthCheck { Name = "a", Query = "SELECT 2" });
                Assert.False(string.IsNullOrEmpty(tested.Details));
                Assert.False(tested.Passed);
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Starts the service on these servers and waits until it has loaded them.
        /// </summary>
        private static WcfService StartWith(XElement[] servers, params string[] settings)
        {
            // The settings are name and value pairs, written as the folder is reset and before
            // conf.xml and the service exist.
            TestService.ResetDataFolder(settings);
            // conf.xml is written before the service is built, so the service reads these servers
            // when it starts.
            new XElement("Servers", servers).Save(Path.Combine(TestPaths.DataFolder, "conf.xml"));
            var service = new WcfService(10);
            // One licence state per configured server is taken as the sign that all servers are
            // loaded; the helper is synchronous, so it blocks here.
            Until(() => service.RequestServerLicenseStates(), x => x.Count == servers.Length).Wait();
            return service;
        }

        /// <summary>
        /// A server element as the service writes it; a stopped server is never sampled.
        /// </summary>
        private static XElement Server(string name, InstanceType type, bool stopped = true, string user = "", string password = "")
        {
            return new XElement("Server",
                new XAttribute("Name", name), new XAttribute("Type", type.ToString()), new XAttribute("Guid", Guid.NewGuid().ToString()),
                new XAttribute("RefreshInterval", "5"), new XAttribute("Username", user),
                new XAttribute("Hash", password.Length > 0 ? priteZaCommon.Helper.ProtectPw(password, "12345678", "12345678") : ""),
                new XAttribute("QueryTimeoutSeconds", "10"), new XAttribute("RetryConnectionMinutes", "1"), new XAttribute("WriteToLog", "TRUE"),
                new XAttribute("BackgroundSamplingIntervalMinutes", "1"), new XAttribute("StoppedByUser", stopped.ToString().ToLower()),
                new XAttribute("ServerGroup", ""), new XAttribute("OSUserName", ""), new XAttribute("OSHash", ""));
        }

        private static string ServerGroupInConf(string name)
        {
            // The file is read from disk, so this shows what the service wrote to conf.xml; Single
            // throws if the name is missing or repeated.
            return XElement.Load(Path.Combine(TestPaths.DataFolder, "conf.xml")).Descendants("Server").Single(x => (string)x.Attribute("Name") == name).Attribute("ServerGroup").Value;
        }

        private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 30)
        {
            // The deadline is checked only after done fails, so a value read after the deadline
            // that meets done is still returned; 30 s with 200 ms pauses allows about 150 reads.
            var until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T value = await read();
                if (done(value))
                    return value;
                if (DateTime.Now > until)
                    throw new TimeoutException("Not reached in " + seconds + " s");
                await Task.Delay(200);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped at once so nothing listens there; connections to the
            // returned port are refused unless another process takes it in the meantime.
            listener.Stop();
            return port;
        }
    }
}
