namespace priteZaCommon
{
    /// <summary>
    /// A monitored server's membership of a server group.
    /// </summary>
    public class ServerGroupInstance
    {
        public int id { get; set; }
        public string groupname { get; set; }
        public string instancename { get; set; }
    }
}
