using System;

namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One entry of the PostgreSQL server's log; its DETAIL, HINT, CONTEXT and STATEMENT lines are
    /// kept in Details.
    /// </summary>
    public class LogEntry
    {
        public DateTime Time { get; set; }
        public int Pid { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
    }
}
