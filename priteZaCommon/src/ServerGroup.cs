namespace priteZaCommon
{
    /// <summary>
    /// A named group of monitored servers; a client sees a group's servers when its user belongs
    /// to the group.
    /// </summary>
    public class ServerGroup
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
