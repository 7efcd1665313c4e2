namespace priteZaCommon
{
    /// <summary>
    /// One check of a server's or a database's health; custom checks are kept by name in the
    /// trigger file.
    /// </summary>
    public class HealthCheck
    {
        public string Name { get; set; }
        public int SortOrder { get; set; }
    }
}
