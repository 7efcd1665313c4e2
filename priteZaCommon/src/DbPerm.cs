namespace priteZaCommon
{
    /// <summary>
    /// One permission the monitoring login holds on one database.
    /// </summary>
    public class DbPerm
    {
        public string db { get; set; }
        public string perm { get; set; }
    }
}
