using System;
using System.Dynamic;
using System.Threading;
using elbeRiaWebsite.Hubs;
using Microsoft.AspNet.SignalR;
using priteZaCommon;

namespace HubExample
{
    /// <summary>
    /// Plays SignalR's part for the website hub, as far as Mono allows: it creates the hub as
    /// SignalR would, gives it a caller that prints every client-side call it receives, connects
    /// it to the running service (net.tcp://localhost:8733) as the browser's login does, asks the
    /// service a synchronous operation (the test e-mail check) through the hub, prints for a few
    /// seconds and closes the hub's proxy. Mono's WCF does not carry the reply of the service's
    /// Subscribe (a Task), so ConnectToWcf stays waiting for it; the service has subscribed the
    /// hub's proxy all the same and pushes its statuses to it. (The hub's own DisconnectWcfProxy
    /// waits a minute here for the close that Mono never completes; WcfProxy.Dispose bounds it.)
    /// The argument is the service's AdminPw setting (empty by default).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var clients = new Clients();
            var hub = new SamplingHub { Clients = clients, Context = new HubCallerContext(Guid.NewGuid().ToString()) };

            hub.ConnectToWcf("localhost", "Administrator", args.Length > 0 ? args[0] : "", "8733");
            var proxy = SamplingHub.ElbeRiaProxy;
            Console.WriteLine("Hub's proxy: " + (proxy == null ? "none" : proxy.InternalProxy.State + " to " + proxy.InternalProxy.RemoteAddress.Uri));
            if (proxy != null)
            {
                hub.RequestTestEmail(new ServiceOptions { SmtpTo = "dba@example.org" });
            }

            Thread.Sleep(5000);
            proxy?.Dispose();
            Console.WriteLine("Closed the hub's proxy");
        }

        /// <summary>
        /// SignalR's client proxies: prints each call made on All or Caller.
        /// </summary>
        private class Clients : DynamicObject, IHubCallerConnectionContext<object>
        {
            public object All => this;

            public object Caller => this;

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                Console.WriteLine("Clients received " + binder.Name + "(" + string.Join(", ", args) + ")");
                result = null;
                return true;
            }
        }
    }
}
