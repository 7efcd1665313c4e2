namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// Settings and facts of a MySQL or MariaDB server, read when it is sampled.
    /// </summary>
    public class MySqlServerProperties
    {
        /// <summary>
        /// True when the server is an AWS RDS instance; its host's CPU then comes from CloudWatch
        /// (AWSMetricMonitor).
        /// </summary>
        public bool IsRds { get; set; }
        public string Version { get; set; }
        public string VersionComment { get; set; }
        public string HostName { get; set; }
        public string BaseDir { get; set; }
        public string DataDir { get; set; }
        public long MaxConnections { get; set; }
        public long InnoDbBufferPoolSize { get; set; }
        public bool PerformanceSchema { get; set; }
        public bool ReadOnly { get; set; }
    }
}
