using System;
using System.Collections.Generic;
using System.ServiceModel;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;

namespace priteZaCommon
{
    /// <summary>
    /// Duplex net.tcp client of the service: Service calls the contract T, and each callback the
    /// service pushes is raised as an event carrying its payload only (the send time is dropped).
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class WcfProxy<T> : IServerRefreshCallBack, IDisposable where T : class
    {
        /// <summary>
        /// Appended when the url gives no path ("host:port" or "net.tcp://host:port"); the
        /// service's endpoint listens at net.tcp://host:port/priteZa/ElbeRiaService.
        /// </summary>
        private const string ServicePath = "priteZa/ElbeRiaService";

        private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(2);

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly DuplexChannelFactory<T> _factory;
        private bool _isDisposed;

        /// <summary>
        /// Opens the channel at once, so an unreachable service throws here. url is
        /// "host:port", "net.tcp://host:port" or a full endpoint address.
        /// </summary>
        public WcfProxy(string url)
        {
            var address = new EndpointAddress(BuildAddress(url));
            _factory = new DuplexChannelFactory<T>(new InstanceContext(this), CreateBinding(), address);
            try
            {
                Service = _factory.CreateChannel();
                InternalProxy = (IClientChannel)Service;
                InternalProxy.Open();
                logger.Info("Connected to " + address.Uri);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        public T Service { get; private set; }

        public IClientChannel InternalProxy { get; private set; }

        public event Action<SqlServerStatusResponse> SqlServerRefreshed;
        public event Action<string> SqlServerStopped;
        public event Action<string> SqlServerStarted;
        public event Action<SqlServerOptions> SqlServerSettingsUpdate;

        public event Action<AzureServerStatusResponse> AzureServerRefreshed;
        public event Action<string> AzureServerStopped;
        public event Action<string> AzureServerStarted;

        public event Action<AzureDbStatusResponse> AzureDbRefreshed;
        public event Action<string> AzureDbStopped;
        public event Action<string> AzureDbStarted;

        public event Action<PgServerStatusResponse> PostgresRefreshed;
        public event Action<string> PostgresServerStopped;
        public event Action<string> PostgresServerStarted;
        public event Action<SqlServerOptions> PostgresServerSettingsUpdate;

        public event Action<MySqlServerStatusResponse> MySqlRefreshed;
        public event Action<string> MySqlServerStopped;
        public event Action<string> MySqlServerStarted;
        public event Action<SqlServerOptions> MySqlServerSettingsUpdate;

        /// <summary>
        /// Closes the channel and the factory, or aborts them when they cannot close cleanly.
        /// Safe to call more than once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            CloseOrAbort(InternalProxy);
            CloseOrAbort(_factory);
        }

        /// <summary>
        /// The close is bounded by CloseWait: under Mono the closing handshake of a duplex
        /// net.tcp session never completes, so it always ends in the abort there.
        /// </summary>
        private static void CloseOrAbort(ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
            {
                return;
            }

            try
            {
                if (communicationObject.State == CommunicationState.Opened)
                {
                    communicationObject.Close(CloseWait);
                }
                else
                {
                    communicationObject.Abort();
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Close failed, aborting");
                try
                {
                    communicationObject.Abort();
                }
                catch (Exception abortEx)
                {
                    logger.Debug(abortEx, "Abort failed");
                }
            }
        }

        /// <summary>
        /// Security None and message sizes and reader quotas at their maximum; the service's
        /// endpoint binding must match.
        /// </summary>
        private static NetTcpBinding CreateBinding()
        {
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                OpenTimeout = TimeSpan.FromSeconds(10),
                CloseTimeout = TimeSpan.FromSeconds(10),
                SendTimeout = TimeSpan.FromMinutes(1),
                ReceiveTimeout = TimeSpan.FromDays(1)
            };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            return binding;
        }

        private static Uri BuildAddress(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("No service address given", nameof(url));
            }

            var text = url.Trim();
            if (!text.Contains("://"))
            {
                text = Uri.UriSchemeNetTcp + "://" + text;
            }

            var builder = new UriBuilder(text);
            if (string.IsNullOrEmpty(builder.Path) || builder.Path == "/")
            {
                builder.Path = ServicePath;
            }

            return builder.Uri;
        }

        /// <summary>
        /// A handler's exception is logged and kept here: thrown back into WCF it would fault the
        /// session and end every later callback.
        /// </summary>
        private static void Raise<TPayload>(Action<TPayload> handler, TPayload payload, string callbackName)
        {
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(payload);
            }
            catch (Exception ex)
            {
                logger.Error(ex, callbackName + " handler failed");
            }
        }

        void IServerRefreshCallBack.OnSqlServerRefreshed(SqlServerStatusResponse response, DateTime sentAt)
        {
            Raise(SqlServerRefreshed, response, nameof(SqlServerRefreshed));
        }

        void IServerRefreshCallBack.OnSqlServerStopped(string serverName, DateTime sentAt)
        {
            Raise(SqlServerStopped, serverName, nameof(SqlServerStopped));
        }

        void IServerRefreshCallBack.OnSqlServerStarted(string serverName, DateTime sentAt)
        {
            Raise(SqlServerStarted, serverName, nameof(SqlServerStarted));
        }

        void IServerRefreshCallBack.OnSqlServerSettingsUpdate(SqlServerOptions options, DateTime sentAt)
        {
            Raise(SqlServerSettingsUpdate, options, nameof(SqlServerSettingsUpdate));
        }

        void IServerRefreshCallBack.OnAzureServerRefreshed(AzureServerStatusResponse response, DateTime sentAt)
        {
            Raise(AzureServerRefreshed, response, nameof(AzureServerRefreshed));
        }

        void IServerRefreshCallBack.OnAzureServerStopped(string serverName, DateTime sentAt)
        {
            Raise(AzureServerStopped, serverName, nameof(AzureServerStopped));
        }

        void IServerRefreshCallBack.OnAzureServerStarted(string serverName, DateTime sentAt)
        {
            Raise(AzureServerStarted, serverName, nameof(AzureServerStarted));
        }

        void IServerRefreshCallBack.OnAzureDbRefreshed(AzureDbStatusResponse response, DateTime sentAt)
        {
            Raise(AzureDbRefreshed, response, nameof(AzureDbRefreshed));
        }

        void IServerRefreshCallBack.OnAzureDbStopped(string instanceName, DateTime sentAt)
        {
            Raise(AzureDbStopped, instanceName, nameof(AzureDbStopped));
        }

        void IServerRefreshCallBack.OnAzureDbStarted(string instanceName, DateTime sentAt)
        {
            Raise(AzureDbStarted, instanceName, nameof(AzureDbStarted));
        }

        void IServerRefreshCallBack.OnPgServerRefreshed(PgServerStatusResponse response, DateTime sentAt)
        {
            Raise(PostgresRefreshed, response, nameof(PostgresRefreshed));
        }

        void IServerRefreshCallBack.OnPgServerStopped(string instanceName, DateTime sentAt)
        {
            Raise(PostgresServerStopped, instanceName, nameof(PostgresServerStopped));
        }

        void IServerRefreshCallBack.OnPgServerStarted(string instanceName, DateTime sentAt)
        {
            Raise(PostgresServerStarted, instanceName, nameof(PostgresServerStarted));
        }

        void IServerRefreshCallBack.OnPgServerSettingsUpdate(SqlServerOptions options, DateTime sentAt)
        {
            Raise(PostgresServerSettingsUpdate, options, nameof(PostgresServerSettingsUpdate));
        }

        void IServerRefreshCallBack.OnMySqlServerRefreshed(MySqlServerStatusResponse response, DateTime sentAt)
        {
            Raise(MySqlRefreshed, response, nameof(MySqlRefreshed));
        }

        void IServerRefreshCallBack.OnMySqlServerStopped(string instanceName, DateTime sentAt)
        {
            Raise(MySqlServerStopped, instanceName, nameof(MySqlServerStopped));
        }

        void IServerRefreshCallBack.OnMySqlServerStarted(string instanceName, DateTime sentAt)
        {
            Raise(MySqlServerStarted, instanceName, nameof(MySqlServerStarted));
        }

        void IServerRefreshCallBack.OnMySqlServerSettingsUpdate(SqlServerOptions options, DateTime sentAt)
        {
            Raise(MySqlServerSettingsUpdate, options, nameof(MySqlServerSettingsUpdate));
        }

        /// <summary>
        /// This client has no use for index job changes; they are only logged.
        /// </summary>
        void IServerRefreshCallBack.OnIndexJobStatusChange(IndexJob job)
        {
            logger.Trace("Index job status change received and not used");
        }

        /// <summary>
        /// This client has no use for database schemas; they are only logged.
        /// </summary>
        void IServerRefreshCallBack.OnGotDbSchema(List<FragmentIndex> indexes)
        {
            logger.Trace("Database schema received and not used");
        }

        /// <summary>
        /// This client has no use for extended events; they are only logged.
        /// </summary>
        void IServerRefreshCallBack.OnExEventRaised(List<ExEvent> exEvents)
        {
            logger.Trace("Extended events received and not used");
        }
    }
}
