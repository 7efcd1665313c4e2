using System;

namespace priteZaCommon
{
    /// <summary>
    /// One figure a server gave in one sample of its history, under the server's own name for it
    /// (a pg_stat_database column, a MySQL status variable, a SQL Server performance counter).
    /// </summary>
    public class HistoryFigure
    {
        public DateTime SampleTime { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
    }
}
