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
    }
}
