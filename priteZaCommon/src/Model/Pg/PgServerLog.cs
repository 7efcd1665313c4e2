using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using priteZaCommon.DTO.Pg;

namespace priteZaCommon.Model.Pg
{
    /// <summary>
    /// Reads a PostgreSQL server's log: its logging settings, its entries and the deadlocks it
    /// recorded. The log is the stderr file that the logging collector writes now
    /// (pg_current_logfile), read with pg_read_file; its lines are parsed when log_line_prefix
    /// starts with "%m [%p] " (the default).
    /// </summary>
    public class PgServerLog
    {
        private const string SettingsSql =
            "SELECT name, setting FROM pg_settings WHERE name IN ('logging_collector', 'log_destination'," +
            " 'log_directory', 'log_filename', 'log_line_prefix', 'log_min_messages', 'log_min_error_statement'," +
            " 'log_lock_waits')";

        private const string CanReadSql =
            "SELECT has_function_privilege('pg_current_logfile(text)', 'EXECUTE')" +
            " AND has_function_privilege('pg_read_file(text)', 'EXECUTE')";

        private const string LogFileSql =
            "SELECT pg_current_logfile('stderr'), (now() AT TIME ZONE current_setting('log_timezone'))::timestamp";

        /// <summary>
        /// The start of an entry's line: time, [pid], what %q%u@%d add, then the level.
        /// </summary>
        private static readonly Regex LineRegex = new Regex(
            @"^(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(?:\.\d+)?)(?: \S+)? \[(\d+)\] .*?\b(DEBUG\d|INFO|NOTICE|WARNING|ERROR|LOG|FATAL|PANIC|DETAIL|HINT|QUERY|CONTEXT|STATEMENT|LOCATION):  (.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Levels that belong to the entry before them.
        /// </summary>
        private static readonly string[] DetailLevels = { "DETAIL", "HINT", "QUERY", "CONTEXT", "STATEMENT", "LOCATION" };

        public PgServerLog(string connectionString)
        {
            ConnectionString = connectionString;
        }

        private string ConnectionString { get; }

        /// <summary>
        /// The logging settings found by the last TestLogSettings; null before the first.
        /// </summary>
        public PgLogSettings Settings { get; set; }

        /// <summary>
        /// Reads the server's logging settings into Settings.
        /// </summary>
        public async Task TestLogSettings()
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                var values = (await conn.QueryAsync<(string name, string setting)>(SettingsSql).ConfigureAwait(false))
                    .ToDictionary(r => r.name, r => r.setting);
                Func<string, string> value = name => values.ContainsKey(name) ? values[name] : null;
                var settings = new PgLogSettings
                {
                    LoggingCollector = value("logging_collector"),
                    LogDestination = value("log_destination"),
                    LogDirectory = value("log_directory"),
                    LogFilename = value("log_filename"),
                    LogLinePrefix = value("log_line_prefix"),
                    LogMinMessages = value("log_min_messages"),
                    LogMinErrorStatement = value("log_min_error_statement"),
                    LogLockWaits = value("log_lock_waits"),
                    CanReadLogFile = await conn.ExecuteScalarAsync<bool>(CanReadSql).ConfigureAwait(false)
                };
                if (settings.CanReadLogFile)
                    settings.CurrentLogFile = (await ReadLogFileAndTime(conn).ConfigureAwait(false)).file;
                Settings = settings;
            }
        }

        /// <summary>
        /// The log entries of the last previousSeconds seconds; -1 asks for the whole log.
        /// </summary>
        public async Task<List<LogEntry>> ReadLog(int previousSeconds)
        {
            return (await ReadEntries(previousSeconds).ConfigureAwait(false)).Select(e => e.Entry).ToList();
        }

        /// <summary>
        /// The deadlocks in the whole current log, as the "deadlock detected" errors give them.
        /// </summary>
        public async Task<List<PgDeadlock>> GetAllDeadlocks()
        {
            return (await ReadEntries(-1).ConfigureAwait(false))
                .Where(e => e.Entry.Level == "ERROR" && e.Entry.Message == "deadlock detected")
                .Select(e => new PgDeadlock
                {
                    Time = e.Entry.Time,
                    Pid = e.Entry.Pid,
                    Detail = e.Part("DETAIL"),
                    Statement = e.Part("STATEMENT")
                })
                .ToList();
        }

        /// <summary>
        /// The stderr log file (null when none) and the server's time in the log's time zone.
        /// </summary>
        private static Task<(string file, DateTime now)> ReadLogFileAndTime(NpgsqlConnection conn)
        {
            return conn.QuerySingleAsync<(string file, DateTime now)>(LogFileSql);
        }

        private async Task<List<ParsedEntry>> ReadEntries(int previousSeconds)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                var fileAndTime = await ReadLogFileAndTime(conn).ConfigureAwait(false);
                if (fileAndTime.file == null)
                    throw new InvalidOperationException("The server writes no stderr log file to read: logging_collector is off or log_destination lacks stderr");
                string text = await conn.ExecuteScalarAsync<string>("SELECT pg_read_file(@file)", new { file = fileAndTime.file }).ConfigureAwait(false);
                var entries = Parse(text);
                if (previousSeconds < 0)
                    return entries;
                DateTime since = fileAndTime.now.AddSeconds(-previousSeconds);
                return entries.Where(e => e.Entry.Time >= since).ToList();
            }
        }

        /// <summary>
        /// Splits the log text into entries; a DETAIL, HINT, CONTEXT, STATEMENT... line joins the
        /// last entry of its pid, and a line that starts with no prefix continues the line before.
        /// Times are the log's own (log_timezone).
        /// </summary>
        private static List<ParsedEntry> Parse(string text)
        {
            var entries = new List<ParsedEntry>();
            var lastByPid = new Dictionary<int, ParsedEntry>();
            ParsedEntry current = null;
            foreach (string line in (text ?? "").Split('\n'))
            {
                var m = LineRegex.Match(line.TrimEnd('\r'));
                if (!m.Success)
                {
                    if (current != null && line.Length > 0)
                        current.Continue(line.TrimStart('\t').TrimEnd('\r'));
                    continue;
                }
                int pid = int.Parse(m.Groups[2].Value);
                string level = m.Groups[3].Value;
                ParsedEntry owner;
                if (DetailLevels.Contains(level) && lastByPid.TryGetValue(pid, out owner))
                {
                    current = owner;
                    current.AddPart(level, m.Groups[4].Value);
                    continue;
                }
                current = new ParsedEntry
                {
                    Entry = new LogEntry
                    {
                        Time = DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                        Pid = pid,
                        Level = level,
                        Message = m.Groups[4].Value
                    }
                };
                entries.Add(current);
                lastByPid[pid] = current;
            }
            return entries;
        }

        /// <summary>
        /// A log entry with its DETAIL, STATEMENT... parts kept apart.
        /// </summary>
        private class ParsedEntry
        {
            private readonly List<KeyValuePair<string, string>> _parts = new List<KeyValuePair<string, string>>();

            public LogEntry Entry { get; set; }

            public void AddPart(string part, string text)
            {
                _parts.Add(new KeyValuePair<string, string>(part, text));
                Entry.Details = string.Join("\n", _parts.Select(p => p.Key + ":  " + p.Value));
            }

            /// <summary>
            /// Adds a continuation line to the last part, or to the message while it has none.
            /// </summary>
            public void Continue(string text)
            {
                if (_parts.Count == 0)
                {
                    Entry.Message += "\n" + text;
                    return;
                }
                var last = _parts[_parts.Count - 1];
                _parts.RemoveAt(_parts.Count - 1);
                AddPart(last.Key, last.Value + "\n" + text);
            }

            public string Part(string part)
            {
                return _parts.Where(p => p.Key == part).Select(p => p.Value).FirstOrDefault();
            }
        }
    }
}
