using System;
using System.Collections.Generic;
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
    }
}
