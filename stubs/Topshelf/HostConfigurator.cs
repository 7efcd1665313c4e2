// Stand-in for Topshelf's host configurator: keeps the service and its names.
using System;

namespace Topshelf
{
    public class HostConfigurator
    {
        internal Func<IServiceRunner> CreateRunner;
        public string DisplayName { get; private set; }
        public string ServiceName { get; private set; }
        public string Description { get; private set; }
        public int RestartDelayMinutes { get; private set; } = -1;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            CreateRunner = () => service.CreateRunner(ServiceName);
        }

        public void SetDisplayName(string name) { DisplayName = name; }
        public void SetServiceName(string name) { ServiceName = name; }
        public void SetDescription(string description) { Description = description; }

        /// <summary>
        /// The service account is Windows-service setup; a console run keeps the current user.
        /// </summary>
        public void RunAsLocalService() { }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            var recovery = new ServiceRecoveryConfigurator();
            configure(recovery);
            RestartDelayMinutes = recovery.RestartDelayMinutes;
        }
    }
}
