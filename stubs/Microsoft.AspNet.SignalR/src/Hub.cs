using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// Stand-in for SignalR's Hub base class: the connection lifetime hooks, and the clients,
    /// caller context and groups that the hosting runtime sets before it calls the hub.
    /// </summary>
    public abstract class Hub
    {
        /// <summary>
        /// Client proxies: members called on All or Caller are sent to the browsers as
        /// client-side method calls.
        /// </summary>
        public IHubCallerConnectionContext<dynamic> Clients { get; set; }

        public HubCallerContext Context { get; set; }

        public IGroupManager Groups { get; set; }

        /// <summary>
        /// As in SignalR, the base does nothing and completes at once.
        /// </summary>
        public virtual Task OnConnected()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// As in SignalR, the base does nothing and completes at once.
        /// </summary>
        public virtual Task OnReconnected()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// As in SignalR, the base does nothing and completes at once. stopCalled is false when
        /// the client timed out rather than closed the connection.
        /// </summary>
        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(true);
        }
    }
}
