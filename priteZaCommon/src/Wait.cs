namespace priteZaCommon
{
    /// <summary>
    /// A wait type current on a server and its total wait time.
    /// </summary>
    public class Wait
    {
        public string Details { get; set; }
        public long TotalWaits { get; set; }
    }
}
