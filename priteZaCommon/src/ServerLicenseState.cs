namespace priteZaCommon
{
    /// <summary>
    /// Whether a monitored server is within the licence's connection count.
    /// </summary>
    public class ServerLicenseState
    {
        public string ServerName { get; set; }
        public InstanceType InstanceType { get; set; }
        public bool IsLicensed { get; set; }
    }
}
