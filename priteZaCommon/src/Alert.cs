using System;
using priteZaCommon.DTO;

namespace priteZaCommon
{
    /// <summary>
    /// An alert raised by a trigger on one monitored server, as shown to clients and kept in the
    /// alert history.
    /// </summary>
    public class Alert : AlertDto
    {
        public DateTime StartedTime { get; set; }
    }
}
