/*
 * Collects runtime usage and error data for a monitoring service and reports it two ways: as
 * Application Insights events and exceptions through a TelemetryClient, and as one JSON usage
 * report posted over HTTP. The constructor records the start time, builds the client and sends a
 * start event. Exceptions from the unhandled-exception handler and from the emitted-exceptions
 * event both go through EnqueueException, which sends them to telemetry and keeps a capped,
 * de-duplicated static queue. UploadUsage runs GenerateUsageStats and then GenerateUsageMessage,
 * which both walk Service.ServerVmsList, adds the tail of the current NLog error file and posts
 * everything. UpdateAi sends an hourly running event; Licensee, InstallationId, the telemetry flag
 * and the exception queue are static and shared by every instance.
 */
using ApplicationInsights = Microsoft.ApplicationInsights.TelemetryClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Newtonsoft.Json;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Sql;
using Helper = priteZaCommon.Helper;

namespace quaviRel
{
    public class Useage
    {
        /// <summary>
        /// Set when the instance is created; UpdateAi uses it for the reported uptime and for its
        /// 20-second warm-up check.
        /// </summary>
        private DateTime _timeStarted = DateTime.Now;
        /// <summary>
        /// Starts as DateTime.MinValue, so the first UpdateAi call after the warm-up always sees
        /// far more than 60 minutes elapsed and sends its event.
        /// </summary>
        private DateTime _lastAiMetricsReportTime;
        /// <summary>
        /// Static and reset by every constructor call; UploadUsage measures the reported running
        /// period from it, not from _timeStarted.
        /// </summary>
        private static DateTime _startTime;
        public string AppDataFolder;
        public string LogFolder;
        public string TemplateFilePath;
        public int IndividualLogMaxSizeMb;
        public int LogExePlanThresholdSeconds;
        public int TotalLogsMaxSizeMb;
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Licensee and InstallationId are never assigned in this class; they are read by
        /// GetDefaultAIProperties, UpdateAi and the upload payload.
        /// </summary>
        public static string Licensee;
        public static string InstallationId;
        /// <summary>
        /// Proxy settings for UploadUsage: an empty proxy address means a direct connection, and
        /// credentials are used only when a user name is set.
        /// </summary>
        public string ValidationServiceProxy;
        public string ValidationServiceProxyUserName;
        public string ValidationServiceProxyPassword;
        public string UsageReportUrl;
        /// <summary>
        /// Shown in the usage report as the denominator of "Connections: n of max".
        /// </summary>
        public int LicenseMaxConnections { get; set; }
        public bool Demo;
        public bool DemoExpired;
        /// <summary>
        /// Formatted into the report's LicGen line; the default DateTime value is replaced with a
        /// fixed date there.
        /// </summary>
        public DateTime LicGenDate;
        /// <summary>
        /// Reported only when positive; the time is written as Hour:Minute without zero padding, so
        /// 09:05 appears as "9:5".
        /// </summary>
        public TimeSpan LongestLogWrite;
        public DateTime LongestLogWriteTime;
        /// <summary>
        /// The history line appears in the report only when this is above zero;
        /// LongestHistoryLoadTime is reported in whole seconds.
        /// </summary>
        public int LongestHistoryLoadDays = 0;
        public TimeSpan LongestHistoryLoadTime = TimeSpan.MinValue;
        /// <summary>
        /// Maps feature name to use count; AddFeatureUse and GenerateUsageMessage both lock this
        /// same dictionary object while touching it.
        /// </summary>
        public Dictionary<string, int> FeatureUses = new Dictionary<string, int>();
        /// <summary>
        /// Error-log read statistics and alert counters, all copied into the usage message; the
        /// failed and timeout counts go through ConditionallyColourHtmlRed with "is zero" as the
        /// flag.
        /// </summary>
        public TimeSpan LongestPrevMinuteErrorLogRead;
        public long MostRowsInPrevMinErrorLog = 0;
        public long SuccessfulPrevMinErrorLogReads = 0;
        public long FailedPrevMinErrorLogReads = 0;
        public long PrevMinErrorLogTimeouts = 0;
        public long AlertsEventLogged = 0;
        public long AlertsEmailsSent = 0;
        public long SlacksSent = 0;
        public long PagerDutiesSent = 0;
        /// <summary>
        /// Static, so each new instance overwrites the key and switch used by all TrackEvent and
        /// TrackException calls.
        /// </summary>
        public static string AiTelemetryKey;
        public static bool AiTelemetryEnabled;
        /// <summary>
        /// Created by the constructor even when telemetry is disabled; FlushAiTelemetry uses it
        /// without checking AiTelemetryEnabled.
        /// </summary>
        public TelemetryClient AITelemetry;
        /// <summary>
        /// Cap on ExceptionQueue; once 100 entries are held, EnqueueException still sends telemetry
        /// but queues and logs nothing more.
        /// </summary>
        private static int ExceptionQueueSize = 100;

        /// <summary>
        /// Replaced with a fresh list at the start of each GenerateUsageStats run and serialized
        /// into the upload payload.
        /// </summary>
        private static List<SharedSqlServerUsageStats> _usageStats =
            new List<SharedSqlServerUsageStats>();

        /// <summary>
        /// Nothing in this class removes entries, so the queue only grows until the cap is reached.
        /// </summary>
        public static Queue<ExceptionInfo> ExceptionQueue = new Queue<ExceptionInfo>();
        /// <summary>
        /// Counts only exceptions that passed the cap and duplicate checks, not every exception
        /// reported; sent as "exceptions" in the upload.
        /// </summary>
        public static int ExceptionCount = 0;

        /// <summary>
        /// Must be set before GenerateUsageMessage, GenerateUsageStats or UpdateAi run, since each
        /// reads Service.ServerVmsList; in all three a failure there is caught and logged.
        /// </summary>
        public WindowsService Service { get; set; }

        /// <summary>
        /// The statics are set before GetAppInsightsClient because it reads AiTelemetryKey; the
        /// start event goes through TrackEvent, so it is sent only when telemetry is enabled.
        /// </summary>
        public Useage(string aiTelemetryKey, bool aiTelemetryEnabled)
        {
            _startTime = DateTime.Now;
            AiTelemetryEnabled = aiTelemetryEnabled;
            AiTelemetryKey = aiTelemetryKey;
            AITelemetry = GetAppInsightsClient();
            TrackEvent("Application Started (Mini DBA Server)");
        }

        /// <summary>
        /// Builds a TelemetryClient over a ServerTelemetryChannel with the static key, then fills
        /// context with the entry assembly version, a new session GUID per client, a user id and
        /// the OS version.
        /// </summary>
        private static TelemetryClient GetAppInsightsClient()
        {
            var channel = new Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel.ServerTelemetryChannel();
            var configuration = new TelemetryConfiguration
            {
                InstrumentationKey = AiTelemetryKey,
                TelemetryChannel = channel,
            };

            // The channel is initialized with the same configuration it was attached to before the
            // client is created on top of it.
            channel.Initialize(configuration);
            channel.DeveloperMode = false;

            var appInsights = new TelemetryClient(configuration);

            appInsights.Context.Component.Version = System.Reflection.Assembly.GetEntryAssembly().GetName()
                .Version.ToString();
            appInsights.Context.Session.Id = Guid.NewGuid().ToString();
            // The user id is the string hash of user name plus machine name, written as a decimal
            // number rather than the names themselves.
            appInsights.Context.User.Id = (Environment.UserName + Environment.MachineName).GetHashCode().ToString();
            // set the Device context, which is used to store device/client-specific fields
            appInsights.Context.Device.OperatingSystem = Environment.OSVersion.ToString();

            return appInsights;
        }

        /// <summary>
        /// Every event is flushed at once instead of batched, so each call pays for a send; when
        /// telemetry is disabled nothing is tracked or flushed.
        /// </summary>
        public void TrackEvent(string key, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            if (AiTelemetryEnabled)
            {
                AITelemetry.TrackEvent(key, properties, metrics);
                FlushAiTelemetry();
            }
        }

        /// <summary>
        /// A null exception is ignored; otherwise it is sent with the default licensee, build and
        /// installation properties and the current memory metric, then flushed.
        /// </summary>
        public void TrackException(Exception ex)
        {
            if (ex == null) return;
            if (AiTelemetryEnabled)
            {
                AITelemetry.TrackException(ex, GetDefaultAIProperties(), GetDefaultAIMetrics());
                FlushAiTelemetry();
            }
        }


        internal void FlushAiTelemetry()
        {
            AITelemetry.Flush();
        }

        /// <summary>
        /// Missing properties or metrics get the defaults; the telemetry event is sent before the
        /// count changes, so a throw from TrackEvent skips the count, and any failure is swallowed.
        /// </summary>
        public void AddFeatureUse(string featureName, Dictionary<string, string> props = null, Dictionary<string, double> metrics = null)
        {
            if (props == null)
            {
                props = GetDefaultAIProperties();
            }

            if (metrics == null)
            {
                metrics = GetDefaultAIMetrics();
            }

            try
            {
                TrackEvent(featureName, props, metrics);

                // Counting happens even with telemetry disabled; for example, a second call with
                // "Export" raises FeatureUses["Export"] from 1 to 2.
                lock (FeatureUses)
                {
                    if (FeatureUses.ContainsKey(featureName))
                    {
                        FeatureUses[featureName] = FeatureUses[featureName] + 1;
                    }
                    else
                    {
                        FeatureUses.Add(featureName, 1);
                    }
                }
            }
            catch (Exception)
            {
                // Recording of feature use crashed, continue regardless
            }
        }

        /// <summary>
        /// Returns a new dictionary on every call, so callers such as AddFeatureUse can add to it
        /// without affecting other calls.
        /// </summary>
        public static Dictionary<string, string> GetDefaultAIProperties()
        {
            return new Dictionary<string, string>
            {
                {"Licensee", Licensee},
                {"Build",
                    Assembly.GetEntryAssembly().GetName().Version.ToString()},
                {"InstallationId", InstallationId },
            };
        }

        public static Dictionary<string, double> GetDefaultAIMetrics()
        {
            // double.Parse uses the current culture, so the string from Helper.GetCurrentMb must
            // parse under it or the call throws to the caller.
            return new Dictionary<string, double> { { "MemoryMb", double.Parse(Helper.GetCurrentMb()) } };
        }

        /// <summary>
        /// Routes the unhandled-exception event's object into HandleException as an Exception.
        /// </summary>
        public void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Recurses down the InnerException chain and queues and logs only the innermost exception;
        /// for A wrapping B wrapping C, only C is recorded.
        /// </summary>
        private void HandleException(Exception e)
        {
            if (e.InnerException != null)
            {
                HandleException(e.InnerException);
                return;
            }

            EnqueueException(e);

            logger.Error(e);
        }

        /// <summary>
        /// Unlike HandleException, the emitted exception is not unwrapped, and the event's message
        /// travels along as extraMessage.
        /// </summary>
        public void HandleExceptionsEmitted(object sender, ExceptionEmittedEventArgs exceptionEmittedEventArgs)
        {
            EnqueueException(exceptionEmittedEventArgs.Exception, exceptionEmittedEventArgs.Message);
        }

        /// <summary>
        /// Telemetry is sent before the cap and duplicate checks, so every exception reaches
        /// Application Insights even when it is not queued or logged here.
        /// </summary>
        public void EnqueueException(Exception e, string extraMessage = "")
        {
            try
            {
                TrackException(e);

                if (ExceptionQueue.Count >= ExceptionQueueSize) return;

                // Don't repeat already logged exceptions.
                var alreadyQueued = ExceptionQueue.FirstOrDefault(x => x.Exception.StackTrace == e.StackTrace);
                if (alreadyQueued != null) return;

                ExceptionCount++;
                Console.WriteLine(e?.ToString() + "\n" + extraMessage);

                // Only null is skipped; the default empty string is still stored under Data key
                // "a".
                if (extraMessage != null)
                    e.Data["a"] = extraMessage;
                if (ExceptionQueue.Count <= ExceptionQueueSize)
                {
                    var exceptionInfo = new ExceptionInfo
                    {
                        Exception = e,
                        Time = DateTime.UtcNow
                    };
                    ExceptionQueue.Enqueue(exceptionInfo);
                }

                // Each queued exception is logged with the queue length and current memory, and
                // the message line is added only when extraMessage is non-empty.
                logger.Error("ExceptionQueue length: " + ExceptionQueue.Count + "\nMemory MB: " + Helper.GetCurrentMb() + "\n" + "Exception: " + e?.ToString() + (!string.IsNullOrEmpty(extraMessage) ? "\nMessage: " + extraMessage : string.Empty));
            }
            catch (Exception ex2)
            {
                logger.Error(ex2);
            }
        }

        /// <summary>
        /// Builds the report text, mixing "\n" and "&lt;br/&gt;" breaks; UploadUsage later turns
        /// "&lt;br/&gt;" into newlines. An error part-way through returns what was built so far.
        /// </summary>
        private string GenerateUsageMessage()
        {
            var culture = CultureInfo.InvariantCulture;
            string s = "Service Stop \n";

            try
            {
                // "hh" is the 12-hour clock, so the default DateTime (midnight, year 1) formats as
                // "0001-01-01 12:00:00", which the next check catches.
                var name = LicGenDate.ToString("yyyy-MM-dd hh:mm:ss", culture);

                if (name == "0001-01-01 12:00:00")
                    name = "2000-01-01 12:00:00"; // If for some reason we get to the min time we use a default value.


                // Private bytes divided by 1024 twice gives whole megabytes, e.g. 157,286,400
                // bytes gives 150; any failure leaves 0 in the report.
                int mbUsage = 0;
                try
                {
                    var currentProcess = Process.GetCurrentProcess();
                    currentProcess.Refresh();
                    mbUsage = (int)(currentProcess.PrivateMemorySize64 / 1024.0f / 1024.0f);
                }
                catch (Exception)
                {
                }

                // Placeholders 0 and 2 both take the server count, so the line reads e.g.
                // "Servers: 3" and "Connections: 3 of 10".
                s += string.Format("Servers: {0} " +
                                   "\nLicensee: {1} " +
                                   "\nLicGen: {6} " +
                                   "\nConnections: {2} of {3}, " +
                                   "\nMb: {7} " +
                                   "\nOS: {4}, Lang: {5}\n",
                    Service.ServerVmsList.Count, Licensee, Service.ServerVmsList.Count,
                    LicenseMaxConnections,
                    Helper.GetOSFriendlyName(),
                    CultureInfo.CurrentCulture.EnglishName,
                    name, mbUsage);
                s += "\n\n";

                // Totals across all SqlServerVM items, used by the closing summary; authFails is
                // counted but never written to the message.
                int authFails = 0;
                int authSuccess = 0;
                int svrCountersSuccess = 0;
                int sqlCountersSuccess = 0;
                int connected = 0;
                double longBasicTsMs = 0;
                double longOptionalTsMs = 0;
                double longMinTsMs = 0;
                double longPropsTsMs = 0;
                string svrStats = "\n";

                try
                {
                    // The exact runtime type name is compared, so only items whose class is named
                    // SqlServerVM count; "connected" counts each such item whatever its connection
                    // state.
                    foreach (TreeViewItemVM vm in Service.ServerVmsList)
                    {
                        if (vm.GetType().Name == "SqlServerVM")
                        {
                            SqlServerVM ssvm = (SqlServerVM)vm;
                            SqlServer server = ssvm.ServerModel;
                            connected++;
                            // A non-empty UserName counts as an SQL logon ("SS Logons" in the
                            // summary), an empty one as a Windows logon.
                            if (!string.IsNullOrEmpty(ssvm.UserName))
                            {
                                authSuccess++;
                            }
                            else
                            {
                                authFails++;
                            }
                            if (server.PerfmonServerCountersConnected)
                            {
                                svrCountersSuccess++;
                            }
                            if (server.PerfmonSqlCountersConnected)
                            {
                                sqlCountersSuccess++;
                            }

                            // Per server: ProductYear, then seven flags each shown as 0 or 1 via
                            // Convert.ToInt32 and passed to ConditionallyColourHtmlRed with the
                            // flag itself.
                            svrStats += string.Format("<br/>{7}[{0}, {1}, {2}, {3}, {4}, {5}, {6}]",
                                Helper.ConditionallyColourHtmlRed("VSS: " + Convert.ToInt32(server.HasViewServerState),
                                    server.HasViewServerState),
                                Helper.ConditionallyColourHtmlRed("VADB: " + Convert.ToInt32(server.HasViewAnyDatabase),
                                    server.HasViewAnyDatabase),
                                Helper.ConditionallyColourHtmlRed("XPRE: " + Convert.ToInt32(server.HasReadErrorLog),
                                    server.HasReadErrorLog),
                                Helper.ConditionallyColourHtmlRed("PERFS: " + Convert.ToInt32(server.PerfmonServerCountersConnected),
                                    server.PerfmonServerCountersConnected),
                                Helper.ConditionallyColourHtmlRed("TF1222: " + Convert.ToInt32(server.HasTraceFlag1222),
                                    server.HasTraceFlag1222),
                                Helper.ConditionallyColourHtmlRed("ALTRA: " + Convert.ToInt32(server.HasAlterTrace),
                                    server.HasAlterTrace),
                                Helper.ConditionallyColourHtmlRed("DETRA: " + Convert.ToInt32(server.DefaultTraceRunning),
                                    server.DefaultTraceRunning),
                                server.ProductYear);

                            svrStats += string.Format("<br/>Longest[Basic: {0}, Optional: {1}, Minute: {2}, Props: {3}, DbCou: {4}]",
                                    (int)server.LongestBasicQueriesTs.TotalMilliseconds,
                                    (int)server.LongestOptionalQueriesTs.TotalMilliseconds,
                                    (int)server.LongestMinuteQueriesTs.TotalMilliseconds,
                                    (int)server.LongestPropertiesQueriesTs.TotalMilliseconds,
                                    server.ChildSqlDbs.Count);

                            // Zero attempt counts are raised to 1 on the server model itself
                            // before dividing, so a server with no attempts shows 0% rather than
                            // NaN and later reads see 1.
                            if (server.AttemptedBasicQueries == 0)
                                server.AttemptedBasicQueries = 1;

                            if (server.AttemptedMinuteQueries == 0)
                                server.AttemptedMinuteQueries = 1;

                            if (server.AttemptedOptionalQueries == 0)
                                server.AttemptedOptionalQueries = 1;

                            if (server.AttemptedPropertiesQueries == 0)
                                server.AttemptedPropertiesQueries = 1;

                            // Float percentage of timed-out attempts; e.g. 3 timeouts in 40 basic
                            // attempts gives 3 / 40 * 100 = 7.5.
                            float basicPc = (float)server.BasicQueriesTimeouts / server.AttemptedBasicQueries * 100;
                            float minPc = (float)server.MinuteQueriesTimeouts / server.AttemptedMinuteQueries * 100;
                            float optPc = (float)server.OptionalQueriesTimeouts / server.AttemptedOptionalQueries * 100;
                            float propPc = (float)server.PropertiesQueriesTimeouts / server.AttemptedPropertiesQueries * 100;

                            // Placeholders 0 to 11 give, per category, the timeout count, the
                            // attempts and the percentage.
                            svrStats += string.Format(
                                "<br/>Timeouts[Basic: {0}/{1} ({2}%), Optional: {3}/{4} ({5}%), Minute: {6}/{7} ({8}%), Props: {9}/{10} ({11}%)]",
                                Helper.ConditionallyColourHtmlRed(server.BasicQueriesTimeouts.ToString(),
                                    server.BasicQueriesTimeouts == 0), server.AttemptedBasicQueries, basicPc,
                                Helper.ConditionallyColourHtmlRed(server.OptionalQueriesTimeouts.ToString(),
                                    server.OptionalQueriesTimeouts == 0), server.AttemptedOptionalQueries, optPc,
                                Helper.ConditionallyColourHtmlRed(server.MinuteQueriesTimeouts.ToString(),
                                    server.MinuteQueriesTimeouts == 0), server.AttemptedMinuteQueries, minPc,
                                Helper.ConditionallyColourHtmlRed(server.PropertiesQueriesTimeouts.ToString(),
                                    server.PropertiesQueriesTimeouts == 0), server.AttemptedPropertiesQueries, propPc,
                                Helper.ConditionallyColourHtmlRed(server.OptionalQueriesTimeouts.ToString(),
                                    server.OptionalQueriesTimeouts == 0), server.MinuteQueriesTimeouts,
                                server.PropertiesQueriesTimeouts,
                                server.RefreshCounter);

                            // Keeps the largest of each query-time category across all servers for
                            // the "Server Longest" line.
                            if (server.LongestBasicQueriesTs.TotalMilliseconds > longBasicTsMs)
                                longBasicTsMs = server.LongestBasicQueriesTs.TotalMilliseconds;

                            if (server.LongestOptionalQueriesTs.TotalMilliseconds > longOptionalTsMs)
                                longOptionalTsMs = server.LongestOptionalQueriesTs.TotalMilliseconds;

                            if (server.LongestMinuteQueriesTs.TotalMilliseconds > longMinTsMs)
                                longMinTsMs = server.LongestMinuteQueriesTs.TotalMilliseconds;

                            if (server.LongestPropertiesQueriesTs.TotalMilliseconds > longPropsTsMs)
                                longPropsTsMs = server.LongestPropertiesQueriesTs.TotalMilliseconds;
                            svrStats += "\n--";
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Feature counts are read under the lock AddFeatureUse takes.
                lock (FeatureUses)
                foreach (var feature in FeatureUses)
                {
                    // Each feature is added as "Name: count, ", so the list ends with a trailing
                    // comma.
                    s += feature.Key + ": " + feature.Value + ", ";
                }

                s += string.Format("<br/><br/>Server Longest; Basic: {0}, Optional: {1}, Minute: {2}, Properties: {3}<br/>",
                    (int)longBasicTsMs, (int)longOptionalTsMs, (int)longMinTsMs, (int)longPropsTsMs);
                s += svrStats;

                if (LongestLogWrite.TotalMilliseconds > 0)
                    s += "<br/><br/>Longest Log Write: " + ((int)LongestLogWrite.TotalMilliseconds).ToString() +
                                    " ms, at " + LongestLogWriteTime.Hour + ":" + LongestLogWriteTime.Minute;
                // The error-log read line is always written, even when every figure is zero.
                s += "; <br/><br/>PrevMinErrorLogRead; Longest :" + ((int)LongestPrevMinuteErrorLogRead.TotalMilliseconds).ToString() + " ms";
                s += "; MostRows:" + MostRowsInPrevMinErrorLog;
                s += "; Successful:" + SuccessfulPrevMinErrorLogReads;
                s += "; " + Helper.ConditionallyColourHtmlRed("Failed: " + FailedPrevMinErrorLogReads, FailedPrevMinErrorLogReads == 0);
                s += "; " + Helper.ConditionallyColourHtmlRed("Timeouts: " + PrevMinErrorLogTimeouts, PrevMinErrorLogTimeouts == 0) + "<br/>";

                if (LongestHistoryLoadDays > 0)
                {
                    s += "; <br/><br/>LongestHistLoadTimeSecs:" + ((int)LongestHistoryLoadTime.TotalSeconds).ToString();
                    s += "; LongestHistLoadTimeDays:" + LongestHistoryLoadDays;
                }

                // Alert and notification counters are added only when above zero.
                if (AlertsEventLogged > 0)
                    s += "; <br/>AlertsEventLogged:" + AlertsEventLogged;
                if (AlertsEmailsSent > 0)
                    s += "; <br/>AlertsEmailsSent:" + AlertsEmailsSent;
                if (SlacksSent > 0)
                    s += "; <br/>Slacks Sent:" + SlacksSent;
                if (PagerDutiesSent > 0)
                    s += "; <br/>PagerDutiesSent Sent:" + PagerDutiesSent;

                // The summary appears only when at least one SqlServerVM was seen; e.g. 3
                // connected with 2 server counters OK gives "1 Server Perfmons NOT connected".
                if (connected > 0)
                {
                    s += "<br/><br/>";

                    // No SQL logons at all is reported as "All Win Logons"; otherwise only the SQL
                    // logon count is shown.
                    if (authSuccess == 0) s += "; All Win Logons";
                    else s += "; " + authSuccess + " SS Logons";

                    if (svrCountersSuccess == connected) s += "; All Server Perfmons OK";
                    else s += "; " + (connected - svrCountersSuccess) + " Server Perfmons NOT connected";

                    if (sqlCountersSuccess == connected) s += "; All SQL Perfmons OK";
                    else s += "; " + (connected - sqlCountersSuccess) + " SQL Perfmons NOT connected";
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return s ?? "Service Stop";
        }

        /// <summary>
        /// Order matters: stats are rebuilt first so the serialized _usageStats is current, then
        /// the message, the error-log tail and the post; every failure is logged, never thrown.
        /// </summary>
        public void UploadUsage()
        {
            logger.Info("Uploading useage");
            try
            {
                TimeSpan runningTime = DateTime.Now - _startTime;

                // Custom TimeSpan format "dd hh:mm:ss"; 1 day 2 h 3 min 4 s gives "01 02:03:04".
                string formattedPeriod = string.Format(@"{0:dd\ hh\:mm\:ss}", runningTime);

                // A new GUID per upload, so each report carries its own session id.
                var sessionGuid = Guid.NewGuid();

                GenerateUsageStats();
                string message = GenerateUsageMessage();

                // The NLog target is looked up by name and cast to FileTarget; its FileName layout
                // is rendered to a path, and single quotes are removed before use.
                FileTarget t = (FileTarget)NLog.LogManager.Configuration.FindTargetByName("ErrorLogCurrentExecution");
                Console.WriteLine(t.ToString());
                string fileName = SimpleLayout.Evaluate(t.FileName.ToString()).Replace("'", "");
                string text = "";
                try
                {
                    if (File.Exists(fileName))
                    {
                        using (StreamReader reader = new StreamReader(fileName.Replace("'", "")))
                        {
                            // Files larger than 102,400 bytes (100 KB) are read from 100 KB before
                            // the end, so the text may begin mid-line; read errors leave text
                            // empty.
                            if (reader.BaseStream.Length > 102400)
                                reader.BaseStream.Seek(-102400, SeekOrigin.End);//read last 100kb only, seek backwards from end
                            text = reader.ReadToEnd();
                            reader.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Error reading error file on exit!");
                }

                // A plain client is used unless a proxy is set; in that case it is replaced by one
                // on a handler that the new client disposes with itself.
                var client = new HttpClient();

                if (!string.IsNullOrEmpty(ValidationServiceProxy))
                {
                    WebProxy proxy;
                    if (!string.IsNullOrEmpty(ValidationServiceProxyUserName))
                    {
                        ICredentials credentials = new NetworkCredential(ValidationServiceProxyUserName, ValidationServiceProxyPassword);
                        // The true argument makes local addresses bypass the proxy.
                        proxy = new WebProxy(ValidationServiceProxy, true, null, credentials);
                    }
                    else
                    {
                        proxy = new WebProxy(ValidationServiceProxy, true);
                    }

                    var httpClientHandler = new HttpClientHandler
                    {
                        Proxy = proxy,
                    };
                    client = new HttpClient(httpClientHandler, true);

                }

                // Ten-second timeout for the post.
                client.Timeout = new TimeSpan(0, 0, 10);

                try
                {
                    // The usage stats are serialized to a JSON string and then stored as a value
                    // inside the outer JSON object, so they arrive double-encoded.
                    var dict = new Dictionary<string, string>
                    {
                        {"sessionId", sessionGuid.ToString()},
                        {"version", Assembly.GetEntryAssembly().GetName().Version.ToString()},
                        {"message", message.Replace("<br/>", "\n")},
                        {"exceptions", ExceptionCount.ToString()},
                        {"runningPeriod", formattedPeriod},
                        {"sqlUsageStats", JsonConvert.SerializeObject(_usageStats)},
                        {"installationId", InstallationId},
                        {"errorLog", text}
                    };
                    var json = JsonConvert.SerializeObject(dict);
                    var data = new StringContent(json, Encoding.UTF8, "application/json");

                    var stopWatch = new Stopwatch();
                    stopWatch.Start();
                    // ServicePointManager.SecurityProtocol is process-wide, so this sets TLS 1.2
                    // for every later connection in the process, not just this post.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // .Result blocks the calling thread until the response arrives or the
                    // ten-second timeout fails it; failures are caught and logged below.
                    client
                        .PostAsync(UsageReportUrl, data)
                        .Result
                        .Content
                        .ReadAsStringAsync();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Error sending exit info to SubmitAppStop!");
                }

                Licensee.Replace(" ", "");
                InstallationId.Substring(0, 6);
            }
            catch (Exception e)
            {
                logger.Error("Error sending usage!: " + e);
            }
        }

        /// <summary>
        /// The list is replaced before the loop, so a failure on one server leaves only the servers
        /// handled before it in the report.
        /// </summary>
        private void GenerateUsageStats()
        {
            _usageStats = new List<SharedSqlServerUsageStats>();

            try
            {
                foreach (TreeViewItemVM vm in Service.ServerVmsList)
                {
                    if (vm.GetType().Name == "SqlServerVM")
                    {
                        SqlServerVM ssvm = (SqlServerVM)vm;
                        SqlServerUsageStats stats = ssvm.UsageStats;

                        var shared = new SharedSqlServerUsageStats();
                        shared.UniqueId = ssvm.UniqueReportingGuid;
                        // Cores keeps its default when CpuCores is null; a null PhysicalCpus is
                        // reported as 1, otherwise int.Parse throws on non-numeric text.
                        if (ssvm.ServerModel.CpuCores != null)
                        {
                            shared.Cores = ssvm.ServerModel.CpuCores.Count;
                        }
                        shared.DrivesUsed = ssvm.ServerModel.DrivesUsedBySql.Count;
                        if (ssvm.PhysicalCpus == null)
                        {
                            shared.PhysicalCpus = 1;
                        }
                        else
                        {
                            shared.PhysicalCpus = int.Parse(ssvm.PhysicalCpus);
                        }

                        // int.Parse throws on a null or non-numeric LogicalCpus, which ends
                        // collection for this and all later servers.
                        shared.LogicalCpus = int.Parse(ssvm.ServerModel.LogicalCpus);
                        shared.ProductLevel = ssvm.ProductLevel;
                        shared.ProductName = ssvm.ProductName;
                        shared.ProductYear = ssvm.ServerModel.ProductYear;
                        // Memory values are truncated to int by the casts.
                        shared.ServerMb = (int)ssvm.ServerModel.ServerPhysicalMb;
                        shared.MaxMb = (int)ssvm.ServerModel.MaxServerMb;
                        shared.MinMb = (int)ssvm.ServerModel.MinServerMb;

                        shared.AvgCounters = new Dictionary<string, double>();
                        // The indexer throws KeyNotFoundException if any named counter is missing
                        // from RACountersDic, stopping the whole collection.
                        var avgCounters = ssvm.RACountersDic;
                        shared.AvgCounters.Add("AvgCpuMs", avgCounters["TotalCpuMs"].Avg);
                        shared.AvgCounters.Add("AvgReads", avgCounters["TotalReads"].Avg);
                        shared.AvgCounters.Add("AvgWrites", avgCounters["TotalWrites"].Avg);
                        shared.AvgCounters.Add("AvgTransactionsSec", avgCounters["TransactionsSec"].Avg);
                        shared.AvgCounters.Add("AvgSessionsTotal", avgCounters["SessionsTotal"].Avg);
                        shared.AvgCounters.Add("AvgSessionsActive", avgCounters["SessionsActive"].Avg);
                        shared.AvgCounters.Add("AvgSessionsBlocking", avgCounters["SessionsBlocking"].Avg);
                        shared.AvgCounters.Add("AvgSessionsBlocked", avgCounters["SessionsBlocked"].Avg);
                        shared.AvgCounters.Add("AvgBufferLazyWrites", avgCounters["BufferLazyWrites"].Avg);
                        shared.AvgCounters.Add("AvgBufferPageLookups", avgCounters["BufferPageLookups"].Avg);
                        shared.AvgCounters.Add("AvgBufferReadaheadPages", avgCounters["BufferReadaheadPages"].Avg);
                        shared.AvgCounters.Add("AvgPacketErrors", avgCounters["PacketErrors"].Avg);
                        shared.AvgCounters.Add("AvgPacketsReceived", avgCounters["PacketsReceived"].Avg);
                        shared.AvgCounters.Add("AvgPacketsSent", avgCounters["PacketsSent"].Avg);
                        shared.AvgCounters.Add("AvgIndexLookups", avgCounters["IndexLookups"].Avg);
                        shared.AvgCounters.Add("AvgIndexScans", avgCounters["IndexScans"].Avg);
                        shared.AvgCounters.Add("AvgIndexSeeks", avgCounters["IndexSeeks"].Avg);
                        shared.AvgCounters.Add("AvgIndexUpdates", avgCounters["IndexUpdates"].Avg);
                        shared.AvgCounters.Add("AvgBatchRequests", avgCounters["BatchRequests"].Avg);
                        shared.AvgCounters.Add("AvgReCompilations", avgCounters["ReCompilations"].Avg);
                        shared.AvgCounters.Add("AvgCompilations", avgCounters["Compilations"].Avg);
                        shared.AvgCounters.Add("AvgBulkCopyThroughput", avgCounters["BulkCopyThroughput"].Avg);
                        shared.AvgCounters.Add("AvgBackupRestoreThroughput", avgCounters["BackupRestoreThroughput"].Avg);
                        shared.AvgCounters.Add("AvgShrinkDataMovementMBytes", avgCounters["ShrinkDataMovementMBytes"].Avg);
                        shared.AvgCounters.Add("AvgDeadLocks", avgCounters["DeadLocks"].Avg);
                        shared.AvgCounters.Add("AvgOsAvailableMb", avgCounters["OsAvailableMb"].Avg);
                        shared.AvgCounters.Add("AvgPhysicalMemoryInUseMb", avgCounters["PhysicalMemoryInUseMb"].Avg);
                        // A NaN average for BufferRatio or PlanRatio is replaced with 75; the
                        // other averages are passed through as they are.
                        double bufferRatio = avgCounters["BufferRatio"].Avg;
                        if (double.IsNaN(bufferRatio))
                        {
                            bufferRatio = 75;
                        }
                        shared.AvgCounters.Add("AvgBufferRatio", bufferRatio);
                        double planRatio = avgCounters["PlanRatio"].Avg;
                        if (double.IsNaN(planRatio))
                        {
                            planRatio = 75;
                        }
                        shared.AvgCounters.Add("AvgPlanRatio", planRatio);
                        shared.AvgCounters.Add("AvgBufferTotalMb", avgCounters["BufferTotalMb"].Avg);
                        shared.AvgCounters.Add("AvgTempDbLogTotal", avgCounters["TempDbLogTotal"].Avg);
                        shared.AvgCounters.Add("AvgTempDbLogUsed", avgCounters["TempDbLogUsed"].Avg);

                        // Peak values come from the server's UsageStats object, while the averages
                        // above come from RACountersDic.
                        shared.MaxCounters = new Dictionary<string, double>();
                        shared.MaxCounters.Add("MaxTransSec", stats.MaxTransSec);
                        shared.MaxCounters.Add("MaxActiveTrans", stats.MaxActiveTrans);
                        shared.MaxCounters.Add("MaxCpuMsSec", stats.MaxCpuMsSec);
                        shared.MaxCounters.Add("MaxDiskReadsSec", stats.MaxDiskReadsSec);
                        shared.MaxCounters.Add("MaxDiskWritesSec", stats.MaxDiskWritesSec);
                        shared.MaxCounters.Add("MaxNetworkSentSec", stats.MaxNetworkSentSec);
                        shared.MaxCounters.Add("MaxNetworkReceivedSec", stats.MaxNetworkReceivedSec);
                        shared.MaxCounters.Add("MaxIndexSeeksSec", stats.MaxIndexSeeksSec);
                        shared.MaxCounters.Add("MaxIndexScansSec", stats.MaxIndexScansSec);
                        shared.MaxCounters.Add("MaxIndexLookupsSec", stats.MaxIndexLookupsSec);
                        shared.MaxCounters.Add("MaxIndexUpdatesSec", stats.MaxIndexUpdatesSec);
                        shared.MaxCounters.Add("MaxBufferMb", stats.MaxBufferMb);
                        shared.MaxCounters.Add("MaxTotalMb", stats.MaxTotalMb);
                        shared.MaxCounters.Add("MaxTempDbTotal", stats.MaxTempDbTotal);
                        shared.MaxCounters.Add("MaxTempDbUsed", stats.MaxTempDbUsed);
                        shared.MaxCounters.Add("MaxPlanCache", stats.MaxPlanCache);
                        shared.MaxCounters.Add("MaxGrantedWorspaceMb", stats.MaxGrantedWorspaceMb);
                        shared.MaxCounters.Add("MaxBufferPhysicalReadsSec", stats.MaxBufferPhysicalReadsSec);
                        shared.MaxCounters.Add("MaxBufferPhysicalWritesSec", stats.MaxBufferPhysicalWritesSec);

                        var waits = new List<WaitTotal>();
                        // Each wait is copied field by field into a new WaitTotal, so the report
                        // holds separate objects instead of the server model's own list entries.
                        foreach (WaitTotal wait in ssvm.ServerModel.ListTotalWaits)
                        {
                            var tw = new WaitTotal();
                            tw.AvgResourceWaitTime = wait.AvgResourceWaitTime;
                            tw.AvgSignalWaitTime = wait.AvgSignalWaitTime;
                            tw.AvgWaitTime = wait.AvgWaitTime;
                            tw.MaxWaitTime = wait.MaxWaitTime;
                            tw.PcOfAllWaitTypes = wait.PcOfAllWaitTypes;
                            tw.PcOfMonitoredWaitTypes = wait.PcOfMonitoredWaitTypes;
                            tw.ResourceWaitTime = wait.ResourceWaitTime;
                            tw.SignalWaitTime = wait.SignalWaitTime;
                            tw.WaitingTasksCount = wait.WaitingTasksCount;
                            tw.WaitTime = wait.WaitTime;
                            tw.WaitType = wait.WaitType;
                            waits.Add(tw);
                        }
                        shared.TotalWaits = waits;
                        _usageStats.Add(shared);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "UsageStatsSubmit data collection error");
            }
        }

        /// <summary>
        /// Sends nothing until 20 seconds after construction and then at most once per 60 minutes;
        /// e.g. started 10:00, sent 10:00:30, skipped 10:45, sent 11:00:30.
        /// </summary>
        public void UpdateAi()
        {
            if ((DateTime.Now - _lastAiMetricsReportTime).TotalMinutes < 60 ||
                (DateTime.Now - _timeStarted).TotalSeconds < 20) return;
            try
            {
                // The timestamp is updated before the event is built, so a failure or disabled
                // telemetry still waits a full hour before the next try.
                _lastAiMetricsReportTime = DateTime.Now;
                TimeSpan runningTime = DateTime.Now - _timeStarted;
                var dict = new Dictionary<string, string>();
                // Licensee is sent under both "Licensee" and "License", alongside build, uptime,
                // connection count and memory.
                dict.Add("Licensee", Licensee);
                dict.Add("License", Licensee);
                dict.Add("Build",
                    Assembly.GetEntryAssembly().GetName().Version.ToString());
                dict.Add("Uptime", runningTime.ToString(@"dd\ hh\:mm\:ss"));
                var dict2 = new Dictionary<string, double>();
                dict2.Add("Connections", Service.ServerVmsList.Count);
                dict2.Add("MemoryMb", double.Parse(Helper.GetCurrentMb()));
                TrackEvent("Server Running", dict, dict2);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
    }
}
