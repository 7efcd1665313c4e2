using System.Collections.Generic;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// The content of one error log archive, as asked for by an ErrorLogRequest.
    /// </summary>
    public class ErrorLogResponse
    {
        public List<Sql.ErrorLogEntry> Entries { get; set; } = new List<Sql.ErrorLogEntry>();
        public string ErrorMessage { get; set; }
    }
}
