namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// The PostgreSQL server's logging settings, and the log file it writes now (null when
    /// logging_collector is off).
    /// </summary>
    public class PgLogSettings
    {
        public string LoggingCollector { get; set; }
        public string LogDestination { get; set; }
        public string LogDirectory { get; set; }
        public string LogFilename { get; set; }
        public string LogLinePrefix { get; set; }
        public string LogMinMessages { get; set; }
        public string LogMinErrorStatement { get; set; }
        public string LogLockWaits { get; set; }
        public string CurrentLogFile { get; set; }

        /// <summary>
        /// True when the login may find and read the log file (EXECUTE on pg_current_logfile and
        /// pg_read_file, which only superusers have unless granted); CurrentLogFile is not read
        /// otherwise.
        /// </summary>
        public bool CanReadLogFile { get; set; }
    }
}
