/*
 * Builds an Application Insights client, disables its debug trace output, hooks the unhandled and
 * first-chance exception events, then runs the service through Topshelf. StartHost creates the
 * single Host, keeps it in a static field and gives Topshelf that same instance, so the start and
 * stop callbacks and the unhandled-exception handler all act on one object. Topshelf runs it as
 * service elbeRia under the Local Service account with automatic restart on failure, and Run
 * blocks until the service stops.
 */
using System;
using System.Reflection;
using Topshelf;
using NLog;
using LogicNP.CryptoLicensing;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.Extensibility;

namespace zalreTix
{
	/// <summary>
	/// Entry point. Runs Host under Topshelf as the elbeRia Windows service and starts a new host
	/// after unhandled exceptions.
	/// </summary>
	internal class Program {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public static CryptoLicense License;
        private static string Licensee;
        public static int ConcurrentConnectionsLimit;
        private static Topshelf.Host _topshelfHost;
        private static Host _host;
        public static bool ValidLicense = false;
        public static TelemetryClient _telemetry;
        static void Main(string[] args)
        {
            _telemetry = GetAppInsightsClient();
            TelemetryDebugWriter.IsTracingDisabled = true;
            // Handlers are attached before StartHost, so failures while building the host or
            // running under Topshelf reach them.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
            StartHost();
        }

        /// <summary>
        /// Telemetry goes through a server channel initialized with the same configuration; each
        /// process start gets a fresh session id, and the user id is a hash code of user and
        /// machine name rather than the names themselves.
        /// </summary>
        private static TelemetryClient GetAppInsightsClient()
        {
            var serverChannel = new Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel.ServerTelemetryChannel();
            var config = new TelemetryConfiguration()
            {
                InstrumentationKey = "APPINSIGHTS_INSTRUMENTATION_KEY_PLACEHOLDER",
                TelemetryChannel = serverChannel,
            };
            serverChannel.Initialize(config);
            serverChannel.DeveloperMode = false;
            var telemetry = new TelemetryClient(config);
            telemetry.Context.Component.Version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            telemetry.Context.Session.Id = Guid.NewGuid().ToString();
            telemetry.Context.User.Id = (Environment.UserName + Environment.MachineName).GetHashCode().ToString();
            telemetry.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
            return telemetry;
        }

        static void StartHost()
        {
            logger.Info("Starting host...");
            _host = new Host();
            _topshelfHost = HostFactory.New(configuration =>
            {
                configuration.Service<Host>(callback =>
                {
                    // Returns the pre-built host, so Topshelf's calls and the static _host refer
                    // to the same object.
                    callback.ConstructUsing(s => _host);
                    // Start is called without an existing host, so Host opens its own ServiceHost.
                    callback.WhenStarted(service => service.Start());
                    callback.WhenStopped(service => service.Stop());
                });
                configuration.SetDisplayName("priteZa Server");
                configuration.SetServiceName("elbeRia");
                configuration.SetDescription("Monitors Database Performance");
                // When installed, the service runs under Local Service, the logon whose write
                // access the probe in Host's constructor checks.
                configuration.RunAsLocalService();
                configuration.EnableServiceRecovery(recoveryOption =>
                {
                    // Restarts the service after a failure with a delay of 0 minutes.
                    recoveryOption.RestartService(0);
                });
            });

            logger.Info("Running host, version: " + Assembly.GetExecutingAssembly().GetName().Version?.ToString());
            // Blocks for the life of the service or console run.
            _topshelfHost.Run();
        }


        /// <summary>
        /// Stops the current host so its WCF listener is closed. The process ends after this
        /// handler; the service recovery set in StartHost starts it again.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = (Exception)e.ExceptionObject;
            string err = "PROGRAM LEVEL EXCEPTION!\n" + ex;
            // Adds current memory in MB for out-of-memory failures, and the inner exception when
            // there is one.
            if(ex is OutOfMemoryException)
            {
                err += "\nMEMORY: "+priteZaCommon.Helper.GetCurrentMb() + "MB";
            }
            if(ex.InnerException != null)
            {
                err += "\nInnerException: " + ex.InnerException?.ToString();
            }
            err += "\nStopping host, service recovery restarts it...";
            Console.WriteLine(err);
            logger.Error(err);
            if(_host != null)
            {
                // _host is cleared after stopping, so a second unhandled exception does not stop
                // it again.
                _host.Stop(false);
            }
            _host = null;
        }

        /// <summary>
        /// Raised for every thrown exception, including ones caught later; this handler logs thread
        /// pool exhaustion as an error and faulted or aborted WCF communication objects at Info,
        /// and lets all others pass unrecorded.
        /// </summary>
        static async void CurrentDomain_FirstChanceException(
            object sender,
            System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            if(e.Exception is InvalidOperationException && e.Exception.Message.Contains("not enough free threads in the ThreadPool"))
            {
                logger.Error(e.Exception, "no free threads");
            }
            if (e.Exception is System.ServiceModel.CommunicationObjectFaultedException)
            {
                logger.Info("First chance CommunicationObjectFaultedException so re-connecting...\n" + e.Exception);
            }
            if (e.Exception is System.ServiceModel.CommunicationObjectAbortedException)
            {
                logger.Info("First chance CommunicationObjectAbortedException so re-connecting...\n" + e.Exception);
            }
        }
    }
}
