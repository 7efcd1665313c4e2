/*
 * Gathers one server's whole state into a single object: permission and connection flags, named
 * counter values and baselines, and a list per kind of activity. No list or dictionary here has an
 * initializer, so each is null until the builder sets it, and consumers must check before use.
 */
using System;
using System.Collections.Generic;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// One status snapshot of a monitored SQL Server, built from its cached model after each
    /// refresh and sent to the subscribers. Name, DisplayName, IsConnected and ServerGroupName
    /// come from ServerResponse.
    /// </summary>
    public class SqlServerStatusResponse : ServerResponse
    {
        /// <summary>
        /// ServerFound and IsLicensed are separate flags; the rest of the snapshot is to be read
        /// with them in mind.
        /// </summary>
        public bool ServerFound { get; set; }
        public bool IsLicensed { get; set; }
        public bool IsUserInterestedInServer { get; set; }
        /// <summary>
        /// RefreshCounter and RefreshInterval are carried as numbers; this class does not count or
        /// schedule anything.
        /// </summary>
        public int RefreshCounter { get; set; }
        public int RefreshInterval { get; set; }
        public string UserName { get; set; }
        public string LoginType { get; set; }
        public string ErrorMessage { get; set; }
        public string SqlConnectionErrorMessage { get; set; }
        public string AccessLevel { get; set; }
        public string MyServerPerms { get; set; }

        /// <summary>
        /// The memory of the service process, in megabytes.
        /// </summary>
        public string elbeRiaMemoryMb { get; set; }

        public bool ExecuteEveryMinuteQueries { get; set; }
        /// <summary>
        /// Each Has flag records whether the monitoring login holds one right. Where a flag is
        /// false, the matching list may be empty or null.
        /// </summary>
        public bool HasViewServerState { get; set; }
        public bool HasSysJobs { get; set; }
        public bool HasSsrs { get; set; }
        public bool HasReadErrorLog { get; set; }
        public bool HasViewAnyDatabase { get; set; }
        public bool HasAlterAnyEventSession { get; set; }
        public bool HasViewAnyDefinition { get; set; }
        public bool HasAlterTrace { get; set; }
        public bool HasAlterAnyConnection { get; set; }
        public bool HasTraceFlag1222 { get; set; }
        public bool DefaultTraceRunning { get; set; }
        public bool PerfmonSqlCountersConnected { get; set; }
        public bool PerfmonServerCountersConnected { get; set; }
        public bool FailedGetWmiData { get; set; }

        /// <summary>
        /// ServerProperties and the counter dictionaries are keyed by name and read by string
        /// lookup.
        /// </summary>
        public Dictionary<string, string> ServerProperties { get; set; }
        public Dictionary<string, double> PointInTimeCountersDictionary { get; set; }
        public Dictionary<string, double> DbReplicaPerfDictionary { get; set; }
        /// <summary>
        /// Each baseline is looked up by its name, like the counter dictionaries above.
        /// </summary>
        public Dictionary<string, CounterBaseline> CounterHourlyBaselines { get; set; }

        public List<WaitTotal> Waits { get; set; }
        public List<Wait> CurrentWaits { get; set; }
        public List<PCntr> ServerPerfCounters { get; set; }
        public List<SessionRequest> SessionRequests { get; set; }
        public List<BasicRequest> BasicRequests { get; set; }
        public List<Request> Requests { get; set; }
        /// <summary>
        /// Each pair is a sample time and its value.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> RingBufferCpu { get; set; }
        public List<KeyValuePair<DateTime, double>> RingBufferNonCpu { get; set; }
        public List<DbIndexActivity> DbIndexActivity { get; set; }
        public List<DbProcedureActivity> DbProcedureActivity { get; set; }
        public List<DbTriggerActivity> DbTriggerActivity { get; set; }
        public List<DriveCounters> LogicalDriveCounters { get; set; }
        public List<DriveCounters> PhysicalDriveCounters { get; set; }
        /// <summary>
        /// File here is priteZaCommon.DTO.Sql.File through the using above; System.IO is not
        /// imported.
        /// </summary>
        public List<File> FileIo { get; set; }
        public List<BasicFile> BasicFileIo { get; set; }
        public List<CpuCore> Cores { get; set; }
        public List<Scheduler> Schedulers { get; set; }
        public List<ServerProcess> Processes { get; set; }
        public List<DbProperties> DbProperties { get; set; }
        public List<Backup> Backups { get; set; }
        public List<DbPerm> DbPerms { get; set; }
        public List<string> ServerPerms { get; set; }
        public List<DbStorage> DbStorage { get; set; }
        public List<Trace> Traces { get; set; }
        public List<TraceFlag> TraceFlags { get; set; }
        public List<Alert> CurrentAlerts { get; set; }
        /// <summary>
        /// Non-nullable, so a snapshot without snoozing carries default(DateTime).
        /// </summary>
        public DateTime AlertsSnoozeTime { get; set; }
        public List<Deadlock> NewDeadlocks { get; set; }
        public List<AlwaysOnGroup> ListAlwaysOnGroups { get; set; }
        public List<AlwaysOnReplica> ListAlwaysOnReplicas { get; set; }
        public List<AlwaysOnDatabase> ListAlwaysOnDatabases { get; set; }
    }
}
