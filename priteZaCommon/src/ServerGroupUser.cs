namespace priteZaCommon
{
    /// <summary>
    /// A user's (Windows principal's) membership of a server group.
    /// </summary>
    public class ServerGroupUser
    {
        public int id { get; set; }
        public string groupname { get; set; }
        public string username { get; set; }
    }
}
