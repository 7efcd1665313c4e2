using System.Collections.Generic;
using System.Threading;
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

        /// <summary>
        /// True for the database-scoped sessions of an Azure database; false for a server's.
        /// </summary>
        public bool IsDatabaseScoped { get; set; }

        public List<ExEventSession> ExSessionsCollection { get; set; }

        /// <summary>
        /// The readers of the connected sessions, by session name.
        /// </summary>
        internal Dictionary<string, CancellationTokenSource> Readers { get; } = new Dictionary<string, CancellationTokenSource>();

        public event ExEventRaisedEventHandler ExEventRaised;

        internal void Raise(ExEvent exEvent)
        {
            ExEventRaised?.Invoke(exEvent);
        }
    }
}
