namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// Stand-in for SignalR's context of the current hub call.
    /// </summary>
    public class HubCallerContext
    {
        public HubCallerContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; private set; }
    }
}
