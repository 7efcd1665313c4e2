using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// Base of the view-models of the monitored servers. It holds one server's settings and runs
    /// its refresh loop: once connected, the server is sampled every RefreshIntervalSecs (every
    /// BackgroundSamplingIntervalMinutes while the service samples in the background and no
    /// client has shown interest), every RetryConnectionMinutes after a failed sample, and
    /// DataRefreshed is raised after each sample. An unlicensed server is never sampled.
    /// </summary>
    public abstract class AbstractServerVm : TreeViewItemVM, IControllableServerObjectVm, IDisposable
    {
        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// How long a client's interest keeps a background-sampled server at full rate.
        /// </summary>
        public static readonly TimeSpan UserInterestSpan = TimeSpan.FromMinutes(2);

        private readonly object _loopLock = new object();
        private CancellationTokenSource _refreshCts;
        private DateTime _userInterestedUntil = DateTime.MinValue;

        protected AbstractServerVm(string name, string userName, string password, int refreshIntervalSecs,
            string appDataFolder, LogManager logManager, XElement serverElement, bool isLicensed)
        {
            Name = name;
            UserName = userName;
            Password = password;
            RefreshIntervalSecs = refreshIntervalSecs;
            AppDataFolder = appDataFolder;
            LogManager = logManager;
            ServerElement = serverElement;
            IsLicensed = isLicensed;
            ServerGroupName = serverElement?.Attribute("ServerGroup")?.Value ?? "";
        }

        public string Name { get; protected set; }
        public string UserName { get; protected set; }
        protected string Password { get; set; }
        public abstract InstanceType InstanceType { get; }

        /// <summary>
        /// False when the server was loaded beyond the licence's connection count.
        /// </summary>
        public bool IsLicensed { get; protected set; }
        public bool IsStoppedByUser { get; set; }
        public bool IsInBackgroundSleepingMode { get; set; }
        public int RefreshIntervalSecs { get; set; }
        public int QueryTimeoutSeconds { get; set; } = 10;
        public int RetryConnectionMinutes { get; set; } = 1;
        public bool WriteToLog { get; set; } = true;
        public int BackgroundSamplingIntervalMinutes { get; set; } = 1;
        public string ServerGroupName { get; set; }
        public string AppDataFolder { get; protected set; }
        public LogManager LogManager { get; protected set; }

        /// <summary>
        /// This server's element of conf.xml as loaded or added; its Type, with Name, finds the
        /// server's element of ServersDocument, where the stopped state is kept.
        /// </summary>
        public XElement ServerElement { get; set; }

        /// <summary>
        /// The service's current servers document (conf.xml), which a client's SaveServers
        /// replaces; when not set, the document of ServerElement.
        /// </summary>
        public Func<XElement> ServersDocument { get; set; }

        /// <summary>
        /// The error of the last sample, or null when it succeeded.
        /// </summary>
        public string ErrorMessage { get; protected set; }
        public string ErrorMessageShort { get; protected set; }
        public DateTime LastRefreshTime { get; protected set; }
        public bool IsRefreshing { get { return _refreshCts != null; } }

        public AlerterVM AlerterVm { get; protected set; }

        public event EventHandler DataRefreshed;
        public event EventHandler RefreshStarted;
        public event EventHandler RefreshStopped;

        /// <summary>
        /// Samples the server once and returns. Throws when the server cannot be read.
        /// </summary>
        protected abstract Task RefreshServerAsync();

        /// <summary>
        /// Takes the first sample, then keeps sampling in the background until stopped.
        /// </summary>
        public virtual async Task Connect()
        {
            if (!IsLicensed)
            {
                ErrorMessage = ErrorMessageShort = "Not licensed: all the licence's server connections are in use";
                logger.Warn(Name + ": " + ErrorMessage);
                return;
            }
            CancellationTokenSource cts;
            lock (_loopLock)
            {
                if (_refreshCts != null)
                    return;
                cts = _refreshCts = new CancellationTokenSource();
            }
            await RefreshOnce();
            var loop = Task.Run(() => RefreshLoop(cts.Token));
        }

        private async Task RefreshLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(NextSampleDelay(), ct);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                await RefreshOnce();
            }
        }

        /// <summary>
        /// Samples once; a failure is kept in ErrorMessage. DataRefreshed is raised either way.
        /// </summary>
        protected async Task RefreshOnce()
        {
            try
            {
                await RefreshServerAsync();
                ErrorMessage = null;
                ErrorMessageShort = null;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                ErrorMessageShort = ex.Message.Split('\n').FirstOrDefault();
                logger.Error(Name + " refresh failed: " + ex.Message);
            }
            LastRefreshTime = DateTime.Now;
            if (ErrorMessage == null && AlerterVm != null)
                await AlerterVm.CheckTriggersAsync(GetTriggerFigures);
            try
            {
                DataRefreshed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                logger.Error(ex, Name + " DataRefreshed handler");
            }
            if (LogManager != null)
                await LogManager.LogSampleAsync(this);
        }

        /// <summary>
        /// The wait before the next sample.
        /// </summary>
        public TimeSpan NextSampleDelay()
        {
            if (ErrorMessage != null)
                return TimeSpan.FromMinutes(Math.Max(RetryConnectionMinutes, 1));
            if (IsInBackgroundSleepingMode && DateTime.Now > _userInterestedUntil)
                return TimeSpan.FromMinutes(Math.Max(BackgroundSamplingIntervalMinutes, 1));
            return TimeSpan.FromSeconds(Math.Max(RefreshIntervalSecs, 1));
        }

        public void SetUserInterest()
        {
            _userInterestedUntil = DateTime.Now + UserInterestSpan;
        }

        public bool IsUserInterestedInServer()
        {
            return DateTime.Now <= _userInterestedUntil;
        }

        public void UserRequestStopRefreshing()
        {
            SaveStoppedByUser(true);
            StopRefreshLoop();
            RefreshStopped?.Invoke(this, EventArgs.Empty);
        }

        public void UserRequestStartRefreshing()
        {
            SaveStoppedByUser(false);
            RefreshStarted?.Invoke(this, EventArgs.Empty);
            Task.Run(() => Connect());
        }

        /// <summary>
        /// Keeps the stopped state in this server's element of the current servers document and
        /// saves conf.xml. A server no longer in the document (it is being removed) is not saved.
        /// </summary>
        private void SaveStoppedByUser(bool stopped)
        {
            IsStoppedByUser = stopped;
            XElement servers = ServersDocument?.Invoke() ?? ServerElement?.AncestorsAndSelf().Last();
            XElement element = servers?.Descendants("Server").FirstOrDefault(x => (string)x.Attribute("Name") == Name
                && (string)x.Attribute("Type") == (string)ServerElement?.Attribute("Type"));
            if (element == null)
                return;
            try
            {
                element.SetAttributeValue("StoppedByUser", stopped.ToString().ToLower());
                servers.Save(AppDataFolder + "\\conf.xml");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not save the stopped state of " + Name);
            }
        }

        private void StopRefreshLoop()
        {
            lock (_loopLock)
            {
                _refreshCts?.Cancel();
                _refreshCts = null;
            }
        }

        public virtual void Disconnect()
        {
            StopRefreshLoop();
        }

        /// <summary>
        /// The figures of the last sample that this server's triggers can watch, by name.
        /// </summary>
        protected virtual System.Collections.Generic.Dictionary<string, double> GetTriggerFigures()
        {
            return new System.Collections.Generic.Dictionary<string, double>();
        }

        public virtual AlerterVM GetAlerterVm()
        {
            return AlerterVm;
        }

        public virtual void Dispose()
        {
            Disconnect();
        }
    }
}
