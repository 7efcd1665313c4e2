// Stand-in for Topshelf's service configurator: how to build, start and stop the service.
using System;

namespace Topshelf
{
    public class ServiceConfigurator<T> where T : class
    {
        private Func<string, T> _factory;
        private Action<T> _start;
        private Action<T> _stop;

        public void ConstructUsing(Func<string, T> factory) { _factory = factory; }
        public void WhenStarted(Action<T> start) { _start = start; }
        public void WhenStopped(Action<T> stop) { _stop = stop; }

        /// <summary>
        /// Nothing is validated here, unlike Topshelf, which rejects a configuration missing its
        /// factory, start or stop.
        /// </summary>
        internal IServiceRunner CreateRunner(string serviceName)
        {
            T service = _factory(serviceName);
            return new ServiceRunner(() => _start(service), () => _stop(service));
        }

        private class ServiceRunner : IServiceRunner
        {
            private readonly Action _start, _stop;
            public ServiceRunner(Action start, Action stop) { _start = start; _stop = stop; }
            public void Start() { _start(); }
            public void Stop() { _stop(); }
        }
    }
}
