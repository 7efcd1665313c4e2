using System;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One trace running on a server, from sys.traces and sys.dm_exec_sessions.
    /// </summary>
    public class Trace
    {
        public string reader_spid { get; set; }
        public string login_name { get; set; }
        public DateTime start_time { get; set; }
    }
}
