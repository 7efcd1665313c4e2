using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using priteZaCommon.Model;

namespace priteZaCommon
{
    /// <summary>
    /// Lists, connects and disconnects the extended events sessions of the monitored servers, and
    /// reads and saves their events. A connected session's ring_buffer target is read every
    /// PollInterval and each event newer than the last one read is raised.
    /// </summary>
    public class ExEventManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        private const int TimeoutSeconds = 30;

        /// <summary>
        /// {0} is "server" or "database", {1} "" or "database_": the server's or an Azure
        /// database's views.
        /// </summary>
        private const string SessionsSql = @"
SELECT s.name, CAST(CASE WHEN r.name IS NULL THEN 0 ELSE 1 END AS bit) AS is_running
FROM sys.{0}_event_sessions s LEFT JOIN sys.dm_xe_{1}sessions r ON r.name = s.name
ORDER BY s.name";

        private const string RingBufferSql = @"
SELECT CAST(t.target_data AS nvarchar(max))
FROM sys.dm_xe_{1}session_targets t
JOIN sys.dm_xe_{1}sessions s ON s.address = t.event_session_address
WHERE s.name = @session AND t.target_name = N'ring_buffer'";

        private const string EventsSql = @"
SELECT e.package, e.name, e.predicate
FROM sys.{0}_event_session_events e
JOIN sys.{0}_event_sessions s ON s.event_session_id = e.event_session_id
WHERE s.name = @session
ORDER BY e.event_id";

        /// <summary>
        /// Drops the event and adds it again with the new predicate, keeping its actions. The
        /// names are quoted by the server; the predicate is the client's text.
        /// </summary>
        private const string SaveEventSql = @"
DECLARE @actions nvarchar(max) = STUFF((
    SELECT N', ' + a.package + N'.' + a.name
    FROM sys.{0}_event_session_actions a
    JOIN sys.{0}_event_session_events e ON e.event_session_id = a.event_session_id AND e.event_id = a.event_id
    JOIN sys.{0}_event_sessions s ON s.event_session_id = e.event_session_id
    WHERE s.name = @session AND e.package = @package AND e.name = @event
    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, N'');
DECLARE @target nvarchar(max) = N'ALTER EVENT SESSION ' + QUOTENAME(@session) + N' ON {0} ';
DECLARE @eventName nvarchar(max) = QUOTENAME(@package) + N'.' + QUOTENAME(@event);
DECLARE @drop nvarchar(max) = @target + N'DROP EVENT ' + @eventName;
DECLARE @add nvarchar(max) = @target + N'ADD EVENT ' + @eventName + N' ('
    + ISNULL(N'ACTION (' + @actions + N') ', N'') + ISNULL(N'WHERE ' + NULLIF(@predicate, N''), N'') + N')';
EXEC (@drop);
EXEC (@add);";

        public ExEventManager()
        {
        }

        private static string Views(ExEvents exEvents, string sql)
        {
            return exEvents.IsDatabaseScoped ? string.Format(sql, "database", "database_") : string.Format(sql, "server", "");
        }

        /// <summary>
        /// Reads the sessions defined on the server into exEvents.ExSessionsCollection, keeping
        /// the connection state and duration setting of those already known.
        /// </summary>
        public async Task SyncServerExEventSessions(ExEvents exEvents)
        {
            var table = await SqlDataAccess.GetDataTableAsync(exEvents.Owner.ConnectionString, Views(exEvents, SessionsSql), TimeoutSeconds);
            lock (exEvents.ExSessionsCollection)
            {
                var known = exEvents.ExSessionsCollection.ToDictionary(s => s.Name);
                exEvents.ExSessionsCollection = table.Rows.Cast<DataRow>().Select(r =>
                {
                    ExEventSession session;
                    if (!known.TryGetValue(r["name"].ToString(), out session))
                        session = new ExEventSession { Name = r["name"].ToString() };
                    session.IsRunning = (bool)r["is_running"];
                    return session;
                }).ToList();
            }
        }

        /// <summary>
        /// Starts reading the events of a session; each one raises ExEvents.ExEventRaised. The
        /// session must be running and have a ring_buffer target.
        /// </summary>
        public async Task ConnectExEventSession(ExEvents exEvents, string sessionName)
        {
            var session = FindSession(exEvents, sessionName);
            var data = await ReadRingBuffer(exEvents, sessionName);
            // Events already in the buffer are not raised: reading starts from now on.
            var last = ParseEvents(data, exEvents.Owner.Name, sessionName).Select(e => e.Timestamp).DefaultIfEmpty(DateTime.MinValue).Max();
            var cts = new CancellationTokenSource();
            lock (exEvents.Readers)
            {
                CancellationTokenSource old;
                if (exEvents.Readers.TryGetValue(sessionName, out old))
                    old.Cancel();
                exEvents.Readers[sessionName] = cts;
            }
            session.IsConnected = true;
            Task.Run(() => ReadLoop(exEvents, session, last, cts.Token));
        }

        private async Task ReadLoop(ExEvents exEvents, ExEventSession session, DateTime last, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(PollInterval, ct);
                    var events = ParseEvents(await ReadRingBuffer(exEvents, session.Name), exEvents.Owner.Name, session.Name)
                        .Where(e => e.Timestamp > last).ToList();
                    foreach (var ev in events)
                    {
                        last = ev.Timestamp > last ? ev.Timestamp : last;
                        if (session.MinDurationMicroseconds > 0 && ev.Duration.HasValue && ev.Duration < session.MinDurationMicroseconds)
                            continue;
                        exEvents.Raise(ev);
                    }
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logger.Warn("Reading the events of " + session.Name + " on " + exEvents.Owner.Name + " failed: " + ex.Message);
                }
            }
        }

        private static async Task<string> ReadRingBuffer(ExEvents exEvents, string sessionName)
        {
            var data = await SqlDataAccess.ExecuteScalarAsync(exEvents.Owner.ConnectionString, Views(exEvents, RingBufferSql), TimeoutSeconds,
                new SqlParameter("@session", sessionName));
            if (data == null || data == DBNull.Value)
                throw new InvalidOperationException("The session " + sessionName + " is not running or has no ring_buffer target.");
            return (string)data;
        }

        /// <summary>
        /// The events of a ring_buffer target's XML, oldest first. An event's batch text is its
        /// batch_text or statement data, or else its sql_text action; its duration is in
        /// microseconds; its UTC timestamp becomes local time.
        /// </summary>
        public static List<ExEvent> ParseEvents(string targetData, string serverName, string sessionName)
        {
            Func<XElement, string, string> value = (ev, name) => ev.Elements()
                .Where(e => (e.Name.LocalName == "data" || e.Name.LocalName == "action") && (string)e.Attribute("name") == name)
                .Select(e => (string)e.Element("value")).FirstOrDefault();
            return XDocument.Parse(targetData).Root.Elements("event").Select(ev =>
            {
                long duration;
                return new ExEvent
                {
                    ServerName = serverName,
                    SessionName = sessionName,
                    Name = (string)ev.Attribute("name"),
                    Timestamp = DateTime.Parse((string)ev.Attribute("timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                    Duration = long.TryParse(value(ev, "duration"), out duration) ? duration : (long?)null,
                    DatabaseName = value(ev, "database_name"),
                    UserName = value(ev, "username") ?? value(ev, "server_principal_name"),
                    BatchText = value(ev, "batch_text") ?? value(ev, "statement") ?? value(ev, "sql_text")
                };
            }).OrderBy(e => e.Timestamp).ToList();
        }

        public void DisConnectExEventSession(ExEvents exEvents, string sessionName)
        {
            lock (exEvents.Readers)
            {
                CancellationTokenSource cts;
                if (exEvents.Readers.TryGetValue(sessionName, out cts))
                {
                    cts.Cancel();
                    exEvents.Readers.Remove(sessionName);
                }
            }
            var session = exEvents.ExSessionsCollection.FirstOrDefault(s => s.Name == sessionName);
            if (session != null)
                session.IsConnected = false;
        }

        /// <summary>
        /// The events the session captures, with their predicates.
        /// </summary>
        public async Task<List<ExEventsSessionEvent>> GetSessionEvents(ExEvents exEvents, string sessionName)
        {
            var table = await SqlDataAccess.GetDataTableAsync(exEvents.Owner.ConnectionString, Views(exEvents, EventsSql), TimeoutSeconds,
                new SqlParameter("@session", sessionName));
            return table.Rows.Cast<DataRow>().Select(r => new ExEventsSessionEvent
            {
                SessionName = sessionName,
                Package = r["package"].ToString(),
                Name = r["name"].ToString(),
                Predicate = r["predicate"] as string
            }).ToList();
        }

        /// <summary>
        /// Saves the predicate of one event of a session. Returns the result text of saving the
        /// event: empty when saved, else the server's error.
        /// </summary>
        public async Task<string> SaveSessionEvent(ExEvents exEvents, ExEventsSessionEvent sessionEvent)
        {
            try
            {
                await SqlDataAccess.ExecuteScalarAsync(exEvents.Owner.ConnectionString, Views(exEvents, SaveEventSql), TimeoutSeconds,
                    new SqlParameter("@session", sessionEvent.SessionName),
                    new SqlParameter("@package", sessionEvent.Package),
                    new SqlParameter("@event", sessionEvent.Name),
                    new SqlParameter("@predicate", SqlDbType.NVarChar, -1) { Value = (object)sessionEvent.Predicate ?? DBNull.Value });
                return "";
            }
            catch (SqlException ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Saves the duration setting of a session, in microseconds: its events that last less
        /// are no longer passed on.
        /// </summary>
        public void SaveSessionDuration(ExEvents exEvents, string sessionName, long microseconds)
        {
            FindSession(exEvents, sessionName).MinDurationMicroseconds = microseconds;
        }

        private static ExEventSession FindSession(ExEvents exEvents, string sessionName)
        {
            var session = exEvents.ExSessionsCollection.FirstOrDefault(s => s.Name == sessionName);
            if (session == null)
                throw new InvalidOperationException("No extended events session " + sessionName + " on " + exEvents.Owner.Name + "; sync the sessions first.");
            return session;
        }
    }
}
