using System.Collections.Generic;
using priteZaCommon.Model;

namespace priteZaCommon
{
    /// <summary>
    /// The extended events sessions of one monitored server or Azure database, and the events they
    /// raise. ExEventManager reads and changes the sessions.
    /// </summary>
    public class ExEvents
    {
        public delegate void ExEventRaisedEventHandler(ExEvent exEvent);

        /// <summary>
        /// The owner is the model whose connection reaches the sessions.
        /// </summary>
        public ExEvents(Server owner)
        {
            Owner = owner;
            ExSessionsCollection = new List<ExEventSession>();
        }

        internal Server Owner { get; private set; }

        public List<ExEventSession> ExSessionsCollection { get; set; }

        public event ExEventRaisedEventHandler ExEventRaised;
    }
}
