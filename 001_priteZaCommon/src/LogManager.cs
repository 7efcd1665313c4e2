using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;

namespace priteZaCommon
{
    /// <summary>
    /// The history store of the monitored servers: SQLite files in LogFolder made from the
    /// template log database, kept within the individual and total size limits. Each server
    /// view-model gets one; building it touches no file.
    /// </summary>
    public class LogManager
    {
        private readonly string _templateFilePath;
        private readonly int _totalLogsMaxSizeMb;
        private readonly int _individualLogMaxSizeMb;
        private readonly int _logExePlanThresholdSeconds;
        private readonly TelemetryClient _aiTelemetry;

        /// <summary>
        /// templateFilePath is the empty log database new history files are copied from; sessions
        /// running longer than logExePlanThresholdSeconds have their execution plans logged.
        /// </summary>
        public LogManager(string logFolder, string templateFilePath, int totalLogsMaxSizeMb, int individualLogMaxSizeMb,
            int logExePlanThresholdSeconds, TelemetryClient aiTelemetry)
        {
            LogFolder = logFolder;
            _templateFilePath = templateFilePath;
            _totalLogsMaxSizeMb = totalLogsMaxSizeMb;
            _individualLogMaxSizeMb = individualLogMaxSizeMb;
            _logExePlanThresholdSeconds = logExePlanThresholdSeconds;
            _aiTelemetry = aiTelemetry;
            LogDbs = new List<HistoryInstanceDate>();
            InstanceNames = new List<string>();
        }

        public string LogFolder { get; set; }

        /// <summary>
        /// Every history file PopulateAvailableLogs found, one per server and day.
        /// </summary>
        public List<HistoryInstanceDate> LogDbs { get; private set; }

        /// <summary>
        /// The servers that have history, as found by PopulateAvailableLogs.
        /// </summary>
        public List<string> InstanceNames { get; private set; }

        /// <summary>
        /// Scans LogFolder and fills LogDbs and InstanceNames.
        /// </summary>
        public void PopulateAvailableLogs()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The days with history for one server, from LogDbs.
        /// </summary>
        public List<HistoryInstanceDate> GetInstanceDates(string instanceName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The logged history of one server for the days in requiredDates (HistoryInstanceDate
        /// DateKey values), narrowed to startTime..endTime when given. PostgreSQL servers give a
        /// PgHistory, MySQL/MariaDB servers a MySqlHistory.
        /// </summary>
        public Task<HistoryDataBase> GetHistory(string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime, DateTime? endTime, DateTime? alertTime)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The execution plans logged for one server at one sample time.
        /// </summary>
        public Task<List<SessionExePlan>> GetExePlansForSampleTime(string instanceName, DateTime sampleTime)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The database files' I/O logged for one server at one sample time, for the files on
        /// drive.
        /// </summary>
        public Task<List<DTO.Sql.File>> GetDrivesFileIoSnapthot(string instanceName, DateTime sampleTime, string drive)
        {
            throw new NotImplementedException();
        }
    }
}
