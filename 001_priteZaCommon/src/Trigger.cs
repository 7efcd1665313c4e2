namespace priteZaCommon
{
    /// <summary>
    /// An alert rule of one monitored server.
    /// </summary>
    public class Trigger
    {
        public string Name { get; set; }
    }
}
