using System;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// An exception the service met, with when it was queued for the usage report.
    /// </summary>
    public class ExceptionInfo
    {
        public Exception Exception { get; set; }
        public DateTime Time { get; set; }
    }
}
