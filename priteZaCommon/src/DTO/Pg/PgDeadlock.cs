using System;

namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// A deadlock that the PostgreSQL server wrote to its log: the processes and what they waited
    /// on, and the statement that was cancelled.
    /// </summary>
    public class PgDeadlock
    {
        public DateTime Time { get; set; }
        public int Pid { get; set; }
        public string Detail { get; set; }
        public string Statement { get; set; }
    }
}
