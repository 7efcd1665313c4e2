// Stand-in for Topshelf's Host, running the service as a console program: Run builds the
// service, starts it, waits for Ctrl+C or the end of standard input, then stops it.
using System;
using System.Threading;

namespace Topshelf
{
    public class Host
    {
        private readonly HostConfigurator _configurator;

        internal Host(HostConfigurator configurator)
        {
            _configurator = configurator;
        }

        public void Run()
        {
            var runner = _configurator.CreateRunner();
            var stopRequested = new ManualResetEvent(false);
            ConsoleCancelEventHandler onCancel = (s, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            Console.CancelKeyPress += onCancel;
            var stdinWatcher = new Thread(() =>
            {
                while (Console.In.ReadLine() != null) { }
                stopRequested.Set();
            }) { IsBackground = true };
            stdinWatcher.Start();

            runner.Start();
            stopRequested.WaitOne();
            Console.CancelKeyPress -= onCancel;
            runner.Stop();
        }
    }
}
