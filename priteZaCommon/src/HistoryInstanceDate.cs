using System;

namespace priteZaCommon
{
    /// <summary>
    /// A day for which a server has a history file. Clients ask for history by DateKey.
    /// </summary>
    public class HistoryInstanceDate
    {
        public string InstanceName { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// The day as the number yyyyMMdd, e.g. 20240131.
        /// </summary>
        public int DateKey { get; set; }
        public double SizeMb { get; set; }
    }
}
