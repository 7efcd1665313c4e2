using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// The alerting of one monitored server: its triggers, its current alerts, its alert history
    /// in alerts.db and its snooze. After each sample, CheckTriggersAsync raises an alert for a
    /// trigger whose figure crosses a threshold, and resolves it once the figure no longer does.
    /// </summary>
    public class AlerterVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _instanceName;
        private readonly InstanceType _instanceType;
        private readonly string _appDataFolder;
        private readonly AlertsDbFileLite _alertsDb;
        private readonly TriggerDbFileLite _triggerDb;
        private readonly object _alertsLock = new object();
        private readonly Dictionary<string, DateTime> _lastAlertTimes = new Dictionary<string, DateTime>();

        /// <summary>
        /// Opens alerts.db and trig.db in appDataFolder; when one cannot be opened, the error is
        /// logged and AlertsDb stays null or no trigger is read.
        /// </summary>
        public AlerterVM(string instanceName, InstanceType instanceType, string appDataFolder)
        {
            _instanceName = instanceName;
            _instanceType = instanceType;
            _appDataFolder = appDataFolder;
            Alerts = new Alerts();
            Triggers = new Triggers();
            try
            {
                AlertsDb = _alertsDb = new AlertsDbFileLite(appDataFolder + "\\alerts.db");
                _alertsDb.AlertUpdated += OnAlertUpdated;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not open the alerts file for " + instanceName);
            }
            try
            {
                _triggerDb = new TriggerDbFileLite(appDataFolder + "\\trig.db");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not open the trigger file for " + instanceName);
            }
        }

        public Alerts Alerts { get; private set; }

        public Triggers Triggers { get; private set; }

        public IAlertDbFile AlertsDb { get; private set; }

        /// <summary>
        /// No alert is sent before this time.
        /// </summary>
        public DateTime SnoozeEndDt { get; set; }

        /// <summary>
        /// Reloads Triggers with this server's triggers from trig.db.
        /// </summary>
        public async Task RefreshTriggersFromDb(string instanceName, InstanceType instanceType)
        {
            Triggers.ListTriggers = await _triggerDb.GetTriggers(instanceName, instanceType);
        }

        /// <summary>
        /// Replaces this server's triggers with copies of the source server's.
        /// </summary>
        public async Task CopyLocalConfigFromServer(string sourceInstanceName)
        {
            await ReplaceTriggers(_instanceName, await _triggerDb.GetTriggers(sourceInstanceName, _instanceType));
            await RefreshTriggersFromDb(_instanceName, _instanceType);
        }

        /// <summary>
        /// Replaces the triggers of each target server with copies of this server's.
        /// </summary>
        public async Task CopyLocalConfigToServers(List<string> targetInstanceNames)
        {
            var triggers = await _triggerDb.GetTriggers(_instanceName, _instanceType);
            foreach (string target in targetInstanceNames.Where(x => x != _instanceName))
            {
                await ReplaceTriggers(target, triggers);
            }
        }

        /// <summary>
        /// Saves the given triggers as this server's, each replacing the one of the same name.
        /// </summary>
        public async Task SaveTriggers(List<Trigger> triggers)
        {
            foreach (var trigger in triggers)
            {
                _triggerDb.EnqueueTrigger(_instanceName, _instanceType, trigger);
            }
            _triggerDb.WriteTriggers();
            await RefreshTriggersFromDb(_instanceName, _instanceType);
        }

        private async Task ReplaceTriggers(string instanceName, List<Trigger> triggers)
        {
            foreach (var old in await _triggerDb.GetTriggers(instanceName, _instanceType))
            {
                _triggerDb.DeleteTrigger(instanceName, _instanceType, old.Name);
            }
            foreach (var trigger in triggers)
            {
                _triggerDb.EnqueueTrigger(instanceName, _instanceType, trigger);
            }
            _triggerDb.WriteTriggers();
        }

        /// <summary>
        /// Checks this server's triggers against the figures of its last sample: raises, keeps in
        /// the history and sends (unless snoozed) an alert for each trigger newly crossed, and
        /// resolves each current alert whose figure no longer crosses its trigger. A failure is
        /// logged and does not stop the sampling.
        /// </summary>
        public async Task CheckTriggersAsync(Func<Dictionary<string, double>> getFigures)
        {
            try
            {
                var figures = getFigures();
                await RefreshTriggersFromDb(_instanceName, _instanceType);
                var raised = new List<Alert>();
                var resolved = new List<Alert>();
                DateTime now = DateTime.Now;
                lock (_alertsLock)
                {
                    var displayed = new List<Alert>(Alerts.CurrentDisplayedAlerts);
                    foreach (var trigger in Triggers.ListTriggers)
                    {
                        double value;
                        bool isMajor = false;
                        bool hasValue = figures.TryGetValue(trigger.Name, out value);
                        bool crossed = hasValue && Crosses(trigger, value, out isMajor);
                        var current = displayed.FirstOrDefault(x => x.Name == trigger.Name);
                        if (current != null)
                        {
                            if (hasValue)
                                current.DetectedValue = value.ToString(CultureInfo.InvariantCulture);
                            continue;
                        }
                        DateTime last;
                        if (!crossed || (_lastAlertTimes.TryGetValue(trigger.Name, out last) && now < last.AddMinutes(trigger.ignoreWarningMinutes)))
                            continue;

                        var alert = NewAlert(trigger, value, isMajor, now);
                        _lastAlertTimes[trigger.Name] = now;
                        displayed.Add(alert);
                        raised.Add(alert);
                    }
                    foreach (var alert in displayed.ToList())
                    {
                        var trigger = Triggers.ListTriggers.FirstOrDefault(x => x.Name == alert.Name);
                        double value;
                        bool isMajor;
                        if (trigger != null && figures.TryGetValue(trigger.Name, out value) && Crosses(trigger, value, out isMajor))
                            continue;
                        alert.Status = AlertStatus.Resolved;
                        alert.StoppedTime = now;
                        displayed.Remove(alert);
                        resolved.Add(alert);
                    }
                    Alerts.CurrentDisplayedAlerts = displayed;
                }

                foreach (var alert in raised)
                {
                    _alertsDb.AddAlert(_instanceName, _instanceType, alert);
                }
                foreach (var alert in resolved)
                {
                    _alertsDb.UpdateAlert(_instanceName, _instanceType, alert);
                }
                if (DateTime.Now < SnoozeEndDt)
                    return;

                var errors = new List<AlertSendingError>();
                if (raised.Count > 0)
                {
                    errors.AddRange(await AlertSender.SendAsync(_appDataFolder, raised));
                    foreach (var alert in raised.Where(x => x.JiraId != null))
                    {
                        _alertsDb.UpdateAlert(_instanceName, _instanceType, alert);
                    }
                }
                if (resolved.Any(x => x.JiraId != null))
                {
                    errors.AddRange(await AlertSender.CompleteJiraIssuesAsync(_appDataFolder, resolved.Where(x => x.JiraId != null).ToList()));
                }
                lock (_alertsLock)
                {
                    Alerts.AlertSendingErrors.AddRange(errors);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Checking the triggers of " + _instanceName);
            }
        }

        /// <summary>
        /// Whether the value crosses a threshold of the trigger, and isMajor when it crosses the
        /// major one.
        /// </summary>
        private static bool Crosses(Trigger trigger, double value, out bool isMajor)
        {
            bool below = string.Equals(trigger.DetectionType, "Below", StringComparison.OrdinalIgnoreCase);
            Func<double?, bool> crosses = threshold => threshold.HasValue && (below ? value < threshold.Value : value > threshold.Value);
            isMajor = crosses(trigger.MajorThreshold);
            return isMajor || crosses(trigger.MinorThreshold);
        }

        private Alert NewAlert(Trigger trigger, double value, bool isMajor, DateTime now)
        {
            string priority = isMajor ? "Major" : "Minor";
            double threshold = (isMajor ? trigger.MajorThreshold : trigger.MinorThreshold).Value;
            bool below = string.Equals(trigger.DetectionType, "Below", StringComparison.OrdinalIgnoreCase);
            return new Alert
            {
                UniqueId = Guid.NewGuid().ToString(),
                Instance = _instanceName,
                InstanceType = _instanceType,
                StartedTime = now,
                Name = trigger.Name,
                Priority = priority,
                IsHighPriority = isMajor,
                DetectedValue = value.ToString(CultureInfo.InvariantCulture),
                Threshold = threshold.ToString(CultureInfo.InvariantCulture),
                Status = AlertStatus.New,
                Trigger = trigger,
                Description = string.Format(CultureInfo.InvariantCulture, "{0} on {1} is {2}, {3} the {4} threshold {5}",
                    trigger.Name, _instanceName, value, below ? "below" : "above", priority.ToLower(), threshold)
            };
        }

        /// <summary>
        /// Shows a client's change to a current alert; one it resolved is no longer current.
        /// </summary>
        private void OnAlertUpdated(object sender, Alert alert)
        {
            lock (_alertsLock)
            {
                var displayed = new List<Alert>(Alerts.CurrentDisplayedAlerts);
                int index = displayed.FindIndex(x => x.UniqueId == alert.UniqueId);
                if (index < 0)
                    return;
                if (alert.Status == AlertStatus.Resolved)
                    displayed.RemoveAt(index);
                else
                    displayed[index] = alert;
                Alerts.CurrentDisplayedAlerts = displayed;
            }
        }

        /// <summary>
        /// The numeric public properties of a sample (a server's model or metrics), by name: the
        /// figures that triggers can watch.
        /// </summary>
        public static Dictionary<string, double> FiguresOf(object sample)
        {
            var figures = new Dictionary<string, double>();
            if (sample == null)
                return figures;
            foreach (var property in sample.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (property.GetIndexParameters().Length > 0 || !(type == typeof(decimal) || (type.IsPrimitive && type != typeof(bool) && type != typeof(char))))
                    continue;
                object value = property.GetValue(sample);
                if (value != null)
                    figures[property.Name] = Convert.ToDouble(value);
            }
            return figures;
        }
    }
}
