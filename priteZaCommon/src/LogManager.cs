using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using NLog;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Vm;
using priteZaCommon.Vm.MySql;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// The history store of the monitored servers: SQLite files in LogFolder made from the
    /// template log database, kept within the individual and total size limits. Each server
    /// view-model gets one; building it touches no file.
    /// </summary>
    public class LogManager
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Writes each server's connectivity log (NLog.config sends it to
        /// ConnectivityLogs\FormattedServerName.log).
        /// </summary>
        private static readonly Logger connectivityLogger = NLog.LogManager.GetLogger("Connectivity");

        private const string FileDateFormat = "yyyyMMdd";
        private const long BytesPerMb = 1024 * 1024;

        private readonly string _templateFilePath;
        private readonly int _totalLogsMaxSizeMb;
        private readonly int _individualLogMaxSizeMb;
        private readonly int _logExePlanThresholdSeconds;
        private readonly TelemetryClient _aiTelemetry;
        private readonly object _writeLock = new object();
        private HistoryDbFile _currentFile;
        private string _currentFilePath;
        private string _fullFileReported;
        private bool? _lastSampleSucceeded;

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
        /// A server name as it appears in the names of its history files and connectivity log:
        /// escaped as in a URI, so that any name makes a valid file name and can be read back.
        /// </summary>
        public static string FormattedServerName(string serverName)
        {
            return Uri.EscapeDataString(serverName);
        }

        /// <summary>
        /// Scans LogFolder and fills LogDbs and InstanceNames.
        /// </summary>
        public void PopulateAvailableLogs()
        {
            LogDbs = ScanLogFolder().Select(f => f.Item1).ToList();
            InstanceNames = LogDbs.Select(d => d.InstanceName).Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// The days with history for one server, from LogDbs.
        /// </summary>
        public List<HistoryInstanceDate> GetInstanceDates(string instanceName)
        {
            return LogDbs.Where(d => d.InstanceName == instanceName).OrderBy(d => d.Date).ToList();
        }

        /// <summary>
        /// The logged history of one server for the days in requiredDates (HistoryInstanceDate
        /// DateKey values), narrowed to startTime..endTime when given. PostgreSQL servers give a
        /// PgHistory, MySQL/MariaDB servers a MySqlHistory.
        /// </summary>
        public Task<HistoryDataBase> GetHistory(string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime, DateTime? endTime, DateTime? alertTime)
        {
            return Task.Run(() =>
            {
                HistoryDataBase history;
                if (instanceType == InstanceType.PostgreSql)
                    history = new PgHistory(instanceName);
                else if (instanceType == InstanceType.MySqlMariaDB)
                    history = new MySqlHistory(instanceName);
                else
                    history = new HistoryDataBase(instanceName);

                foreach (var file in ScanLogFolder().Where(f => f.Item1.InstanceName == instanceName && requiredDates.Contains(f.Item1.DateKey))
                    .OrderBy(f => f.Item1.Date))
                {
                    var db = new HistoryDbFile(file.Item2);
                    history.ListAllConnections.AddRange(db.ReadConnections(startTime, endTime));
                    history.Figures.AddRange(db.ReadFigures(startTime, endTime));
                }

                var pg = history as PgHistory;
                if (pg != null)
                {
                    pg.ActiveQueriesList = history.ListAllConnections.Where(c => c.Status == "active").ToList();
                    pg.BlockingQueriesList = InBlocking(history.ListAllConnections);
                }
                var mySql = history as MySqlHistory;
                if (mySql != null)
                {
                    mySql.ActiveQueriesList = history.ListAllConnections.Where(c => c.Status == "Query" || c.Status == "Execute").ToList();
                    mySql.BlockingQueriesList = InBlocking(history.ListAllConnections);
                }
                return history;
            });
        }

        /// <summary>
        /// The execution plans logged for one server at one sample time.
        /// </summary>
        public Task<List<SessionExePlan>> GetExePlansForSampleTime(string instanceName, DateTime sampleTime)
        {
            return Task.Run(() =>
            {
                string path = ExistingFilePath(instanceName, sampleTime);
                return path == null ? new List<SessionExePlan>() : new HistoryDbFile(path).ReadExePlans(sampleTime);
            });
        }

        /// <summary>
        /// The database files' I/O logged for one server at one sample time, for the files on
        /// drive.
        /// </summary>
        public Task<List<DTO.Sql.File>> GetDrivesFileIoSnapshot(string instanceName, DateTime sampleTime, string drive)
        {
            return Task.Run(() =>
            {
                string path = ExistingFilePath(instanceName, sampleTime);
                return path == null ? new List<DTO.Sql.File>() : new HistoryDbFile(path).ReadFileIos(sampleTime, drive);
            });
        }

        /// <summary>
        /// Called after each sample of a server: notes in the server's connectivity log when
        /// sampling fails and when it succeeds again, and, when the server writes to its log and
        /// the sample succeeded, reads what its history keeps and writes it. Never throws.
        /// </summary>
        public async Task LogSampleAsync(AbstractServerVm vm)
        {
            try
            {
                LogConnectivity(vm);
                if (!vm.WriteToLog || vm.ErrorMessage != null)
                    return;

                HistorySample sample;
                if (vm is PgServerVm)
                    sample = await HistorySampleReader.ReadPgAsync(((PgServerVm)vm).ServerModel.ConnectionString, vm.QueryTimeoutSeconds);
                else if (vm is MySqlServerVm)
                    sample = await HistorySampleReader.ReadMySqlAsync(((MySqlServerVm)vm).ServerModel.ConnectionString, vm.QueryTimeoutSeconds);
                else if (vm is SqlServerVM)
                    sample = await HistorySampleReader.ReadSqlServerAsync(((SqlServerVM)vm).ServerModel.ConnectionString, vm.QueryTimeoutSeconds,
                        _logExePlanThresholdSeconds);
                else
                    return;
                sample.SampleTime = vm.LastRefreshTime;
                WriteSample(vm.Name, sample);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Writing the history of " + vm.Name);
            }
        }

        /// <summary>
        /// Adds a sample to the server's file for the sample's day, made from the template when
        /// new. A file at the individual size limit takes no more samples; while all the files
        /// together exceed the total limit, the oldest days' files other than this one are
        /// deleted.
        /// </summary>
        public void WriteSample(string instanceName, HistorySample sample)
        {
            lock (_writeLock)
            {
                string path = FilePath(instanceName, sample.SampleTime);
                if (path != _currentFilePath)
                {
                    if (!File.Exists(path))
                    {
                        Directory.CreateDirectory(LogFolder);
                        File.Copy(_templateFilePath, path);
                    }
                    _currentFile = new HistoryDbFile(path);
                    _currentFilePath = path;
                }

                if (_currentFile.SizeBytes >= _individualLogMaxSizeMb * BytesPerMb)
                {
                    if (_fullFileReported != path)
                    {
                        logger.Warn("History file " + path + " reached " + _individualLogMaxSizeMb + " MB: no more samples are logged to it");
                        _fullFileReported = path;
                    }
                    return;
                }
                _currentFile.Write(sample);
                KeepTotalLimit(path);
            }
        }

        private void KeepTotalLimit(string writtenPath)
        {
            var files = ScanLogFolder().OrderBy(f => f.Item1.Date).ThenBy(f => f.Item1.InstanceName).ToList();
            long total = files.Sum(f => new FileInfo(f.Item2).Length);
            foreach (var file in files)
            {
                if (total <= _totalLogsMaxSizeMb * BytesPerMb)
                    break;
                if (Path.GetFileName(file.Item2) == Path.GetFileName(writtenPath))
                    continue;
                long length = new FileInfo(file.Item2).Length;
                File.Delete(file.Item2);
                total -= length;
                logger.Info("Deleted history file " + file.Item2 + ": the history files exceeded " + _totalLogsMaxSizeMb + " MB");
            }
        }

        private void LogConnectivity(AbstractServerVm vm)
        {
            bool succeeded = vm.ErrorMessage == null;
            if (succeeded && _lastSampleSucceeded == true)
                return;
            var entry = succeeded
                ? new LogEventInfo(LogLevel.Info, connectivityLogger.Name, "Sampling " + vm.Name + " succeeded")
                : new LogEventInfo(LogLevel.Warn, connectivityLogger.Name, "Sampling " + vm.Name + " failed: " + vm.ErrorMessage);
            entry.Properties["server"] = FormattedServerName(vm.Name);
            connectivityLogger.Log(entry);
            _lastSampleSucceeded = succeeded;
        }

        /// <summary>
        /// The sessions blocked by another session or blocking one, in the same sample.
        /// </summary>
        private static List<HistoryConnection> InBlocking(List<HistoryConnection> connections)
        {
            var blockers = new HashSet<Tuple<DateTime, int>>(connections.Where(c => c.BlockedBySessionId != 0)
                .Select(c => Tuple.Create(c.SampleTime, c.BlockedBySessionId)));
            return connections.Where(c => c.BlockedBySessionId != 0 || blockers.Contains(Tuple.Create(c.SampleTime, c.SessionId))).ToList();
        }

        private string FilePath(string instanceName, DateTime day)
        {
            return Path.Combine(LogFolder, FormattedServerName(instanceName) + "_" + day.ToString(FileDateFormat, CultureInfo.InvariantCulture) + ".db");
        }

        private string ExistingFilePath(string instanceName, DateTime day)
        {
            string path = FilePath(instanceName, day);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// The history files in LogFolder (named FormattedServerName_yyyyMMdd.db) with their paths.
        /// </summary>
        private List<Tuple<HistoryInstanceDate, string>> ScanLogFolder()
        {
            var found = new List<Tuple<HistoryInstanceDate, string>>();
            if (!Directory.Exists(LogFolder))
                return found;
            foreach (string path in Directory.GetFiles(LogFolder, "*_*.db"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                int sep = name.LastIndexOf('_');
                DateTime date;
                if (!DateTime.TryParseExact(name.Substring(sep + 1), FileDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    continue;
                found.Add(Tuple.Create(new HistoryInstanceDate
                {
                    InstanceName = Uri.UnescapeDataString(name.Substring(0, sep)),
                    Date = date,
                    DateKey = int.Parse(name.Substring(sep + 1), CultureInfo.InvariantCulture),
                    SizeMb = new FileInfo(path).Length / (double)BytesPerMb
                }, path));
            }
            return found;
        }
    }
}
