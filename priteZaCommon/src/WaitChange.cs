namespace priteZaCommon
{
    /// <summary>
    /// How much a wait type grew between two samples of a server.
    /// </summary>
    public class WaitChange
    {
        public string WaitType { get; set; }
        public long WaitTime { get; set; }
    }
}
