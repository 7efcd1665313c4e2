namespace priteZaCommon
{
    /// <summary>
    /// A monitored server as listed by the server-group manager: its name and its kind as
    /// conf.xml spells them.
    /// </summary>
    public class ServerInstance
    {
        public string instancename { get; set; }
        public string instancetype { get; set; }
    }
}
