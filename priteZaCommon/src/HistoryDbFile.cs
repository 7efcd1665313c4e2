/*
 * Keeps one SQLite file with four tables, all stamped with SampleTime. The schema is handed to
 * SqliteDbFile, which opens connections for every operation. Write stores a whole sample inside
 * one transaction. The readers select by a time range or by one exact sample time, and Dapper maps
 * columns to properties by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;

namespace priteZaCommon
{
    /// <summary>
    /// One history file of LogManager: one server's samples of one day, in SQLite. Opening it
    /// creates its tables when absent, so the template it is copied from may be empty.
    /// </summary>
    public class HistoryDbFile : SqliteDbFile
    {
        /// <summary>
        /// IF NOT EXISTS makes running this on every open harmless. Each table is indexed on
        /// SampleTime because every read filters by it. There are no keys, so rows keep their order
        /// only through rowid.
        /// </summary>
        private const string SchemaSql =
            "CREATE TABLE IF NOT EXISTS figures (" +
            " SampleTime DATETIME NOT NULL, Name TEXT NOT NULL, Value REAL NOT NULL);" +
            "CREATE INDEX IF NOT EXISTS figures_time ON figures (SampleTime);" +
            "CREATE TABLE IF NOT EXISTS connections (" +
            " SampleTime DATETIME NOT NULL, SessionId INTEGER, LoginName TEXT, HostName TEXT, ProgramName TEXT," +
            " DatabaseName TEXT, Status TEXT, BlockedBySessionId INTEGER, WaitType TEXT, WaitMs INTEGER," +
            " CpuMs INTEGER, Reads INTEGER, Writes INTEGER, ElapsedMs INTEGER, QueryText TEXT);" +
            "CREATE INDEX IF NOT EXISTS connections_time ON connections (SampleTime);" +
            "CREATE TABLE IF NOT EXISTS exe_plans (" +
            " SampleTime DATETIME NOT NULL, SessionId INTEGER, DatabaseName TEXT, LoginName TEXT," +
            " ElapsedSeconds REAL, QueryText TEXT, ExePlan TEXT);" +
            "CREATE INDEX IF NOT EXISTS exe_plans_time ON exe_plans (SampleTime);" +
            "CREATE TABLE IF NOT EXISTS file_io (" +
            " SampleTime DATETIME NOT NULL, Drive TEXT, DbId INTEGER, Id INTEGER, NumOfReads INTEGER," +
            " NumOfWrites INTEGER, IoReadStallMs INTEGER, IoWriteStallMs INTEGER);" +
            "CREATE INDEX IF NOT EXISTS file_io_time ON file_io (SampleTime);";

        /// <summary>
        /// A null bound drops that side: start 10:00 with end null returns every sample from 10:00
        /// on. Rows of one sample stay in insert order through the rowid tie-break.
        /// </summary>
        private const string TimeFilter = " WHERE (@start IS NULL OR SampleTime >= @start) AND (@end IS NULL OR SampleTime <= @end) ORDER BY SampleTime, rowid";

        public HistoryDbFile(string path) : base(path, SchemaSql)
        {
        }

        /// <summary>
        /// Reads the file length on each call; FileInfo.Length throws FileNotFoundException when
        /// the file is absent.
        /// </summary>
        public long SizeBytes
        {
            get { return new FileInfo(FilePath).Length; }
        }

        /// <summary>
        /// Adds one sample, all of it or nothing.
        /// </summary>
        public void Write(HistorySample sample)
        {
            // Stamps every child row with the sample's time, changing the caller's objects. All
            // rows of a sample then share one SampleTime, which ReadExePlans and ReadFileIos match
            // exactly.
            DateTime t = sample.SampleTime;
            foreach (var c in sample.Connections)
                c.SampleTime = t;
            foreach (var p in sample.ExePlans)
                p.SampleTime = t;
            foreach (var f in sample.FileIos)
                f.SampleTime = t;

            // If any insert throws, the transaction is disposed uncommitted and rolled back, so no
            // part of the sample remains.
            using (var conn = OpenConnection())
            using (var tran = conn.BeginTransaction())
            {
                // Dapper runs the statement once per element, turning each name and value into its
                // own row.
                conn.Execute("INSERT INTO figures (SampleTime, Name, Value) VALUES (@SampleTime, @Name, @Value)",
                    sample.Figures.Select(f => new HistoryFigure { SampleTime = t, Name = f.Key, Value = f.Value }), tran);
                // These inserts name no columns. The parameter order must follow the column order
                // in SchemaSql, so a column added there must be added here too.
                conn.Execute("INSERT INTO connections VALUES (@SampleTime, @SessionId, @LoginName, @HostName, @ProgramName," +
                    " @DatabaseName, @Status, @BlockedBySessionId, @WaitType, @WaitMs, @CpuMs, @Reads, @Writes, @ElapsedMs, @QueryText)",
                    sample.Connections, tran);
                conn.Execute("INSERT INTO exe_plans VALUES (@SampleTime, @SessionId, @DatabaseName, @LoginName, @ElapsedSeconds," +
                    " @QueryText, @ExePlan)", sample.ExePlans, tran);
                conn.Execute("INSERT INTO file_io VALUES (@SampleTime, @Drive, @DbId, @Id, @NumOfReads, @NumOfWrites," +
                    " @IoReadStallMs, @IoWriteStallMs)", sample.FileIos, tran);
                tran.Commit();
            }
        }

        /// <summary>
        /// The sessions of the samples from start to end (either may be null for no bound).
        /// </summary>
        public List<HistoryConnection> ReadConnections(DateTime? start, DateTime? end)
        {
            using (var conn = OpenConnection())
            {
                // Columns map by name to HistoryConnection properties.
                return conn.Query<HistoryConnection>("SELECT * FROM connections" + TimeFilter, new { start, end }).ToList();
            }
        }

        /// <summary>
        /// Reads the name and value rows of the samples between the bounds, under the same filter
        /// and order as ReadConnections.
        /// </summary>
        public List<HistoryFigure> ReadFigures(DateTime? start, DateTime? end)
        {
            using (var conn = OpenConnection())
            {
                return conn.Query<HistoryFigure>("SELECT * FROM figures" + TimeFilter, new { start, end }).ToList();
            }
        }

        /// <summary>
        /// Matches one stored time exactly, so pass the SampleTime read from another table, not a
        /// rounded value.
        /// </summary>
        public List<SessionExePlan> ReadExePlans(DateTime sampleTime)
        {
            using (var conn = OpenConnection())
            {
                return conn.Query<SessionExePlan>("SELECT * FROM exe_plans WHERE SampleTime = @sampleTime", new { sampleTime }).ToList();
            }
        }

        /// <summary>
        /// The file I/O of one sample for the files on drive ("C:", "C:\" or "c" alike).
        /// </summary>
        public List<DTO.Sql.File> ReadFileIos(DateTime sampleTime, string drive)
        {
            using (var conn = OpenConnection())
            {
                // Only the listed columns are filled, so the File's other properties keep their
                // defaults. Trailing backslashes and colons are trimmed and one colon is added, so
                // "C:\" becomes "C:" and "c" becomes "c:". NOCASE then matches "c:" with a stored
                // "C:".
                return conn.Query<DTO.Sql.File>("SELECT DbId, Id, NumOfReads, NumOfWrites, IoReadStallMs, IoWriteStallMs" +
                    " FROM file_io WHERE SampleTime = @sampleTime AND Drive = @drive COLLATE NOCASE",
                    new { sampleTime, drive = drive.TrimEnd('\\', ':') + ":" }).ToList();
            }
        }
    }
}
