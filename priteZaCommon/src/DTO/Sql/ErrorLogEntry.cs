using System;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One line of a SQL Server error log archive, as xp_readerrorlog returns it.
    /// </summary>
    public class ErrorLogEntry
    {
        public DateTime? LogDate { get; set; }
        public string ProcessInfo { get; set; }
        public string Text { get; set; }
    }
}
