namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// Stand-in for SignalR's client proxies seen from a hub call: every connected client, or
    /// the one that made the call.
    /// </summary>
    public interface IHubCallerConnectionContext<T>
    {
        T All { get; }

        T Caller { get; }
    }
}
