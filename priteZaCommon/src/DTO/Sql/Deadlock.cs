using System;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One deadlock found on a server: when it happened, the objects and queries involved and its
    /// deadlock graph XML.
    /// </summary>
    public class Deadlock
    {
        public DateTime Time { get; set; }
        public string ResourceObjects { get; set; }
        public string QueryText { get; set; }
        public string Graph { get; set; }
    }
}
