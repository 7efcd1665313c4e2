/*
 * Sends a batch of alerts through every channel the settings turn on, in a fixed order. E-mail
 * goes first (SMTP and SendGrid), then Slack, then, one alert at a time, Teams, PagerDuty and a
 * new Jira issue. Settings are read again from the data folder on each call, and all HTTP calls
 * share one client. A delivery failure is caught, logged and turned into one AlertSendingError per
 * alert it touched, and the errors are collected in a list that is passed down.
 * CompleteJiraIssuesAsync works later on the JiraId that SendAsync wrote onto each alert.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace priteZaCommon
{
    /// <summary>
    /// Tells the recipients of raised alerts, as the service's settings say: e-mail by SMTP and
    /// by SendGrid, Teams web hooks, Slack, PagerDuty events, and Jira issues. Each failure
    /// becomes an AlertSendingError.
    /// </summary>
    public static class AlertSender
    {
        /// <summary>
        /// Written to only by AddError, once for each failure.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One client serves every post and the Jira transition lookup. Authorization is set on
        /// each request rather than on the client, because only the Jira calls carry it.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Raised with "Email", "Slack" or "PagerDuty" for each alert e-mail, Slack message and
        /// PagerDuty event sent.
        /// </summary>
        public static event Action<string> Sent;

        /// <summary>
        /// The service's settings, as last saved in the data folder.
        /// </summary>
        public static KeyValueConfigurationCollection ReadSettings(string appDataFolder)
        {
            // The path is built by plain concatenation, so appDataFolder is expected without a
            // trailing backslash. The file is opened on every call, so settings saved by the
            // service apply to the next send.
            var configFile = new ExeConfigurationFileMap { ExeConfigFilename = appDataFolder + "\\ElbeRia.exe.config" };
            return ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None).AppSettings.Settings;
        }

        private static string Setting(KeyValueConfigurationCollection settings, string key)
        {
            // A missing key or a null value both become "", so callers test Length rather than
            // null. bool.Parse("") throws, so every boolean key that is read must hold true or
            // false.
            return settings[key] == null ? "" : settings[key].Value ?? "";
        }

        /// <summary>
        /// Sends the alerts to their triggers' recipients, web hooks and Slack (minor alerts when
        /// SlackIncludeMinor; one summing message when SlackSendSummary), triggers a PagerDuty
        /// event for each major alert, and opens their Jira issues (setting JiraId and JiraUrl);
        /// returns the failures.
        /// </summary>
        public static async Task<List<AlertSendingError>> SendAsync(string appDataFolder, List<Alert> alerts)
        {
            var errors = new List<AlertSendingError>();
            var settings = ReadSettings(appDataFolder);
            // The groups are fetched once and shared by every alert's recipient lookup.
            var groups = await TriggerManager.Instance.GetRecipientGroups(false);
            // Keyed by alert. ToDictionary throws if the list holds the same alert twice.
            var recipients = alerts.ToDictionary(x => x, x => RecipientsOf(x, groups));

            // Each entry pairs the addresses of one e-mail with the alerts it reports.
            var messages = new List<Tuple<List<string>, List<Alert>>>();
            if (bool.Parse(Setting(settings, "GroupAlertsEmail")))
            {
                // Grouped mode sends one e-mail per address, listing every alert that reaches that
                // address. For example, if A goes to x and y and B goes to y, then x gets [A] and
                // y gets [A, B]. Distinct and Contains compare case-sensitively here, so "Bob@a"
                // and "bob@a" from different alerts get separate mails.
                foreach (string address in recipients.Values.SelectMany(x => x).Distinct())
                    messages.Add(Tuple.Create(new List<string> { address }, alerts.Where(x => recipients[x].Contains(address)).ToList()));
            }
            else
            {
                // Ungrouped mode sends one e-mail per alert, addressed to all of its recipients
                // together. Alerts with nobody to tell are skipped.
                messages.AddRange(alerts.Where(x => recipients[x].Count > 0).Select(x => Tuple.Create(recipients[x], new List<Alert> { x })));
            }
            // Sent one at a time; a failure is recorded and the loop goes on.
            foreach (var message in messages)
            {
                await SendEmailAsync(settings, message.Item1, message.Item2, errors);
            }

            string slackUrl = Setting(settings, "SlackUrl");
            if (slackUrl.Length > 0)
            {
                // SlackIncludeMinor is parsed only when a minor alert is met, because of
                // short-circuiting. With only major alerts it need not be valid.
                var slackAlerts = alerts.Where(x => x.IsHighPriority || bool.Parse(Setting(settings, "SlackIncludeMinor"))).ToList();
                // SlackSendSummary is parsed even when no alert qualifies. With no Slack alerts
                // both branches yield no message, so nothing is posted.
                var slackMessages = bool.Parse(Setting(settings, "SlackSendSummary")) && slackAlerts.Count > 0
                    ? new List<List<Alert>> { slackAlerts }
                    : slackAlerts.Select(x => new List<Alert> { x }).ToList();
                foreach (var message in slackMessages)
                {
                    // The text is the subject, then one description per line. Two alerts give the
                    // title with ": 2 alerts", then d1, then d2.
                    var slack = new JObject { ["text"] = Subject(message) + "\n" + string.Join("\n", message.Select(x => x.Description)) };
                    // Channel and user name are added only when set; otherwise the hook's own
                    // defaults apply.
                    if (Setting(settings, "SlackChannel").Length > 0)
                        slack["channel"] = Setting(settings, "SlackChannel");
                    if (Setting(settings, "SlackUserName").Length > 0)
                        slack["username"] = Setting(settings, "SlackUserName");
                    // Sent is raised only when PostAsync returns non-null, which means success.
                    if (await PostAsync(slackUrl, slack, null, "Slack", message, errors) != null)
                        Sent?.Invoke("Slack");
                }
            }

            // Each alert goes through Teams, then PagerDuty, then Jira, sequentially. A failure in
            // one channel does not skip the others.
            foreach (var alert in alerts)
            {
                // The priority picks the hook. An empty setting skips Teams for that alert, and a
                // Teams success raises no Sent event.
                string webHookUrl = Setting(settings, alert.IsHighPriority ? "TeamsMajorAlertWebHookUrl" : "TeamsMinorAlertWebHookUrl");
                if (webHookUrl.Length > 0)
                {
                    await PostAsync(webHookUrl, new JObject
                    {
                        ["@type"] = "MessageCard",
                        ["@context"] = "http://schema.org/extensions",
                        ["summary"] = Subject(new List<Alert> { alert }),
                        ["title"] = Subject(new List<Alert> { alert }),
                        ["text"] = alert.Description
                    }, null, "Teams", new List<Alert> { alert }, errors);
                }
                // PagerDuty gets only major alerts, and only when an integration key is set.
                if (alert.IsHighPriority && Setting(settings, "PagerDutyIntegrationKey").Length > 0)
                {
                    // Every event is a trigger with severity critical, whatever the alert.
                    var pagerDutyEvent = new JObject
                    {
                        ["routing_key"] = Setting(settings, "PagerDutyIntegrationKey"),
                        ["event_action"] = "trigger",
                        ["payload"] = new JObject
                        {
                            ["summary"] = alert.Description,
                            ["source"] = alert.Instance,
                            ["severity"] = "critical"
                        }
                    };
                    if (await PostAsync(Setting(settings, "PagerDutyEventsUrl"), pagerDutyEvent, null, "PagerDuty", new List<Alert> { alert }, errors) != null)
                        Sent?.Invoke("PagerDuty");
                }
                // Jira issues are opened for minor and major alerts alike whenever a server URL is
                // set.
                if (Setting(settings, "JiraServerUrl").Length > 0)
                {
                    await CreateJiraIssueAsync(settings, alert, errors);
                }
            }
            // An empty list means every configured channel succeeded, or none was configured.
            return errors;
        }

        /// <summary>
        /// The e-mail addresses of the alert's recipients and of its recipient groups' members, of
        /// its level.
        /// </summary>
        private static List<string> RecipientsOf(Alert alert, List<RecipientGroup> groups)
        {
            // Picks the major or minor recipient lists by the alert's priority. A null list counts
            // as empty.
            var trigger = alert.Trigger;
            var direct = (alert.IsHighPriority ? trigger.MajorRecipients : trigger.MinorRecipients) ?? new List<Recipient>();
            // Only the group Ids are taken from the trigger. Members come from the freshly fetched
            // groups, so membership changes apply without editing the trigger.
            var groupIds = ((alert.IsHighPriority ? trigger.MajorRecipientGroups : trigger.MinorRecipientGroups) ?? new List<RecipientGroup>()).Select(x => x.Id).ToList();
            // Empty addresses are dropped, and duplicates differing only in case collapse to the
            // first spelling met.
            return direct.Concat(groups.Where(x => groupIds.Contains(x.Id)).SelectMany(x => x.Recipients))
                .Select(x => x.Email).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string Subject(List<Alert> alerts)
        {
            // One alert with Priority "Major", Name "CPU" and Instance "SQL1" gives the title,
            // then " major alert: CPU on SQL1". Several alerts give the title, then ": 3 alerts".
            return alerts.Count == 1
                ? Helper.AppTitleSingleWord + " " + alerts[0].Priority.ToLower() + " alert: " + alerts[0].Name + " on " + alerts[0].Instance
                : Helper.AppTitleSingleWord + ": " + alerts.Count + " alerts";
        }

        private static async Task SendEmailAsync(KeyValueConfigurationCollection settings, List<string> to, List<Alert> alerts, List<AlertSendingError> errors)
        {
            string subject = Subject(alerts);
            // Time and description are HTML-encoded so markup in a description shows as text.
            // StartedTime uses its default string form.
            string body = "<ul>" + string.Concat(alerts.Select(x => "<li>" + WebUtility.HtmlEncode(x.StartedTime + ": " + x.Description) + "</li>")) + "</ul>";
            // SMTP and SendGrid are tried independently. When both are configured the same mail
            // goes out twice, and each success raises Sent.
            string smtpServer = Setting(settings, "SmtpServer");
            if (smtpServer.Length > 0)
            {
                try
                {
                    using (var smtpClient = new SmtpClient(smtpServer))
                    using (var message = new MailMessage())
                    {
                        // Without SmtpPort the SmtpClient's default port stays. A non-numeric
                        // value throws and is recorded as an Email error.
                        if (Setting(settings, "SmtpPort").Length > 0)
                            smtpClient.Port = int.Parse(Setting(settings, "SmtpPort"));
                        // This parse sits inside the try, so a bad EnableSsl value becomes an
                        // Email error rather than escaping.
                        smtpClient.EnableSsl = bool.Parse(Setting(settings, "EnableSsl"));
                        // Credentials are set only when a user is given; the password may be
                        // empty.
                        if (Setting(settings, "SmtpUser").Length > 0)
                            smtpClient.Credentials = new NetworkCredential(Setting(settings, "SmtpUser"), Setting(settings, "SmtpPassword"));
                        message.From = new MailAddress(Setting(settings, "EmailFrom"));
                        // The joined string adds every address to one message, so each recipient
                        // sees the others.
                        message.To.Add(string.Join(",", to));
                        message.Subject = subject;
                        message.Body = body;
                        message.IsBodyHtml = true;
                        await smtpClient.SendMailAsync(message);
                        Sent?.Invoke("Email");
                    }
                }
                catch (Exception ex)
                {
                    // The inner exception's message is appended when there is one.
                    AddError(errors, alerts, "Email", ex.Message + (ex.InnerException != null ? " " + ex.InnerException.Message : ""));
                }
            }
            string sendGridKey = Setting(settings, "SendGridApiKey");
            if (sendGridKey.Length > 0)
            {
                try
                {
                    var response = await Helper.SendEmailSendGrid(sendGridKey, string.Join(",", to), "", subject, body, Setting(settings, "EmailFrom"));
                    // Helper decides what counts as OK; anything else is recorded with its status
                    // code.
                    if (!Helper.IsSendGridResponseOk(response))
                        AddError(errors, alerts, "SendGrid", "HTTP result = " + response.StatusCode);
                    else
                        Sent?.Invoke("Email");
                }
                catch (Exception ex)
                {
                    AddError(errors, alerts, "SendGrid", ex.Message);
                }
            }
        }

        private static async Task CreateJiraIssueAsync(KeyValueConfigurationCollection settings, Alert alert, List<AlertSendingError> errors)
        {
            string url = Setting(settings, "JiraServerUrl").TrimEnd('/');
            var issue = new JObject
            {
                ["fields"] = new JObject
                {
                    ["project"] = new JObject { ["key"] = Setting(settings, "JiraProject") },
                    ["summary"] = Subject(new List<Alert> { alert }),
                    ["description"] = alert.Description,
                    ["issuetype"] = new JObject { ["name"] = Setting(settings, "JiraIssueType") }
                }
            };
            var created = await PostAsync(url + "/rest/api/2/issue", issue, JiraAuthorization(settings), "Jira", new List<Alert> { alert }, errors);
            // On success the key answered becomes JiraId. An answer without a key leaves JiraId
            // null and JiraUrl ending in "/browse/".
            if (created != null)
            {
                alert.JiraId = (string)created["key"];
                alert.JiraUrl = url + "/browse/" + alert.JiraId;
            }
        }

        /// <summary>
        /// When the settings say JiraAutoComplete, moves the Jira issues of the resolved alerts to
        /// a done status; returns the failures.
        /// </summary>
        public static async Task<List<AlertSendingError>> CompleteJiraIssuesAsync(string appDataFolder, List<Alert> alerts)
        {
            var errors = new List<AlertSendingError>();
            var settings = ReadSettings(appDataFolder);
            // Returns no errors when Jira is not set up. JiraAutoComplete is parsed only when a
            // server URL is present.
            if (Setting(settings, "JiraServerUrl").Length == 0 || !bool.Parse(Setting(settings, "JiraAutoComplete")))
                return errors;
            string url = Setting(settings, "JiraServerUrl").TrimEnd('/');
            foreach (var alert in alerts)
            {
                // Each alert has its own try, so one failure does not stop the rest.
                try
                {
                    // A null JiraId makes EscapeDataString throw, and that is recorded as a Jira
                    // error for the alert.
                    string transitionsUrl = url + "/rest/api/2/issue/" + Uri.EscapeDataString(alert.JiraId) + "/transitions";
                    var request = new HttpRequestMessage(HttpMethod.Get, transitionsUrl);
                    request.Headers.Authorization = JiraAuthorization(settings);
                    var response = await HttpClient.SendAsync(request);
                    // A non-success status throws here and lands in the catch below.
                    response.EnsureSuccessStatusCode();
                    var transitions = JObject.Parse(await response.Content.ReadAsStringAsync())["transitions"];
                    // Takes the first transition whose target status category key is "done". When
                    // the answer has no transitions, the null-conditional yields null and an error
                    // is recorded.
                    var done = transitions?.FirstOrDefault(x => (string)x.SelectToken("to.statusCategory.key") == "done");
                    if (done == null)
                    {
                        AddError(errors, new List<Alert> { alert }, "Jira", "No transition to done for " + alert.JiraId);
                        continue;
                    }
                    // Posts the chosen transition's id. PostAsync records any failure itself.
                    await PostAsync(transitionsUrl, new JObject { ["transition"] = new JObject { ["id"] = done["id"] } }, JiraAuthorization(settings), "Jira", new List<Alert> { alert }, errors);
                }
                catch (Exception ex)
                {
                    AddError(errors, new List<Alert> { alert }, "Jira", ex.Message);
                }
            }
            return errors;
        }

        private static AuthenticationHeaderValue JiraAuthorization(KeyValueConfigurationCollection settings)
        {
            // Basic auth over "user:key" in UTF-8. User "u" and key "k" give "u:k", which encodes
            // to "dTpr".
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Setting(settings, "JiraUser") + ":" + Setting(settings, "JiraKey"))));
        }

        /// <summary>
        /// Posts the JSON and returns the JSON answered (an empty object when the answer has none),
        /// or null after recording the failure.
        /// </summary>
        private static async Task<JObject> PostAsync(string url, JObject content, AuthenticationHeaderValue authorization, string method, List<Alert> alerts, List<AlertSendingError> errors)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(content.ToString(Formatting.None), Encoding.UTF8, "application/json")
                };
                // A null authorization leaves the request without that header, which is the case
                // for Slack, Teams and PagerDuty.
                request.Headers.Authorization = authorization;
                var response = await HttpClient.SendAsync(request);
                // The body is read even on failure so its text can go into the error.
                string answer = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    AddError(errors, alerts, method, "HTTP " + (int)response.StatusCode + " " + answer);
                    return null;
                }
                // A body that is not a JSON object, such as "" or an array, yields an empty
                // JObject. Callers then still tell success (non-null) from failure (null).
                // Malformed JSON starting with "{" throws and is recorded.
                return answer.TrimStart().StartsWith("{") ? JObject.Parse(answer) : new JObject();
            }
            catch (Exception ex)
            {
                AddError(errors, alerts, method, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// One log line per failure, but one error per alert involved. A failed summary Slack post
        /// of 3 alerts gives 1 log line and 3 errors, each stamped with local time.
        /// </summary>
        private static void AddError(List<AlertSendingError> errors, List<Alert> alerts, string method, string error)
        {
            logger.Error(method + " sending failed: " + error);
            foreach (var alert in alerts)
            {
                errors.Add(new AlertSendingError { Time = DateTime.Now, AlertName = alert.Name, Method = method, Error = error });
            }
        }
    }
}
