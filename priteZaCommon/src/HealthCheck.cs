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

        /// <summary>
        /// The SQL of a custom check: each row it returns is a finding.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// True when the last run found nothing.
        /// </summary>
        public bool Passed { get; set; }

        /// <summary>
        /// What the last run found, or the error that stopped it.
        /// </summary>
        public string Details { get; set; }
    }
}
