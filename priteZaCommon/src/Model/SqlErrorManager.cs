using System;
using System.Collections.Generic;
using System.Linq;
using priteZaCommon.DTO;

namespace priteZaCommon.Model
{
    /// <summary>
    /// Keeps the errors that a PostgreSQL or MySQL server's monitoring queries got, and when that
    /// list last changed, so that the status response carries only recent changes.
    /// </summary>
    public class SqlErrorManager
    {
        public List<LoggedSqlError> LoggedSqlErrors { get; set; } = new List<LoggedSqlError>();

        /// <summary>
        /// Local time of the last change of LoggedSqlErrors; DateTime.MinValue while none.
        /// </summary>
        public DateTime LastTimeSqlErrorsChanged { get; set; }

        /// <summary>
        /// Keeps the errors of the sample just taken. The list and its time change only when the
        /// queries that failed, or their messages, differ from the sample before.
        /// </summary>
        public void SetSampleErrors(List<LoggedSqlError> errors)
        {
            bool same = errors.Count == LoggedSqlErrors.Count &&
                        errors.Zip(LoggedSqlErrors, (a, b) => a.Query == b.Query && a.Message == b.Message).All(x => x);
            if (same)
                return;
            LoggedSqlErrors = errors;
            LastTimeSqlErrorsChanged = DateTime.Now;
        }
    }
}
