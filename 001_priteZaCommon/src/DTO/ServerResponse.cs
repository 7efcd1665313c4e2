namespace priteZaCommon.DTO
{
    /// <summary>
    /// Base of the status responses of every server kind that the service keeps and broadcasts to
    /// its subscribers; ServerGroupName decides which subscribers may receive a response.
    /// </summary>
    public class ServerResponse
    {
        public string ServerGroupName { get; set; }
    }
}
