using System;

namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// A deadlock that InnoDB detected, as reported in the LATEST DETECTED DEADLOCK section of
    /// SHOW ENGINE INNODB STATUS.
    /// </summary>
    public class MySqlDeadlock
    {
        /// <summary>
        /// When InnoDB detected the deadlock, in the server's time.
        /// </summary>
        public DateTime DetectedTime { get; set; }

        /// <summary>
        /// The section's text: the transactions, their statements and locks, and the one rolled
        /// back.
        /// </summary>
        public string Report { get; set; }
    }
}
