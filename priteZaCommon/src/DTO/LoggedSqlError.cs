using System;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// An error that a monitoring query got from a PostgreSQL or MySQL server, as kept by
    /// SqlErrorManager and sent in the server's status response.
    /// </summary>
    public class LoggedSqlError
    {
        public DateTime Time { get; set; }

        /// <summary>
        /// Which of the monitoring queries failed.
        /// </summary>
        public string Query { get; set; }
        public string Message { get; set; }
    }
}
