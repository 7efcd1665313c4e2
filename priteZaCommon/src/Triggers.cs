using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// The triggers of one monitored server.
    /// </summary>
    public class Triggers
    {
        public List<Trigger> ListTriggers { get; set; } = new List<Trigger>();
    }
}
