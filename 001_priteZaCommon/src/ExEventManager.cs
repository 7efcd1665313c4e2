using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace priteZaCommon
{
    /// <summary>
    /// Lists, connects and disconnects the extended events sessions of the monitored servers, and
    /// reads and saves their events.
    /// </summary>
    public class ExEventManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public ExEventManager()
        {
        }

        /// <summary>
        /// Reads the sessions defined on the server into exEvents.ExSessionsCollection.
        /// </summary>
        public Task SyncServerExEventSessions(ExEvents exEvents)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Starts reading the events of a session; each one raises ExEvents.ExEventRaised.
        /// </summary>
        public Task ConnectExEventSession(ExEvents exEvents, string sessionName)
        {
            throw new NotImplementedException();
        }

        public void DisConnectExEventSession(ExEvents exEvents, string sessionName)
        {
            throw new NotImplementedException();
        }

        public Task<List<ExEventsSessionEvent>> GetSessionEvents(ExEvents exEvents, string sessionName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the result text of saving the event.
        /// </summary>
        public Task<string> SaveSessionEvent(ExEvents exEvents, ExEventsSessionEvent sessionEvent)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Saves the duration setting of a session, in microseconds.
        /// </summary>
        public void SaveSessionDuration(ExEvents exEvents, string sessionName, long microseconds)
        {
            throw new NotImplementedException();
        }
    }
}
