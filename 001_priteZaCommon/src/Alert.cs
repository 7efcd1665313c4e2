using System;

namespace priteZaCommon
{
    /// <summary>
    /// An alert raised by a trigger on one monitored server, as shown to clients and kept in the
    /// alert history.
    /// </summary>
    public class Alert
    {
        public string UniqueId { get; set; }
        public string Instance { get; set; }
        public DateTime StartedTime { get; set; }
        public string Description { get; set; }
        public string Comment { get; set; }
    }
}
