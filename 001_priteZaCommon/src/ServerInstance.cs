namespace priteZaCommon
{
    /// <summary>
    /// A monitored server as listed by the server-group manager.
    /// </summary>
    public class ServerInstance
    {
    }
}
