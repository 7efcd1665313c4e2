namespace priteZaCommon.Model
{
    /// <summary>
    /// An extended event raised on a server, passed on to the clients.
    /// </summary>
    public class ExEvent
    {
        public string BatchText { get; set; }
    }
}
