namespace priteZaCommon
{
    /// <summary>
    /// The last backup of one database.
    /// </summary>
    public class Backup
    {
        public string name { get; set; }
        public string finish_date { get; set; }
    }
}
