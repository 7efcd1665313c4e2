namespace priteZaCommon.DTO
{
    /// <summary>
    /// Base of the status responses of every server kind that the service keeps and broadcasts to
    /// its subscribers; ServerGroupName decides which subscribers may receive a response.
    /// </summary>
    public class ServerResponse : IServerResponse
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsConnected { get; set; }
        public string ServerGroupName { get; set; }
    }
}
