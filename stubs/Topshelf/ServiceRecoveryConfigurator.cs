// Stand-in for Topshelf's recovery configurator: keeps the restart delay.
namespace Topshelf
{
    public class ServiceRecoveryConfigurator
    {
        public int RestartDelayMinutes { get; private set; } = -1;

        public void RestartService(int delayMinutes) { RestartDelayMinutes = delayMinutes; }
    }
}
