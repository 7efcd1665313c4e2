// Stand-in for Topshelf's HostFactory: builds a Host from the configuration the program gives.
using System;

namespace Topshelf
{
    public static class HostFactory
    {
        public static Host New(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            return new Host(configurator);
        }
    }
}
