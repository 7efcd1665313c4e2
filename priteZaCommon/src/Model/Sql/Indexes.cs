/*
 * Loads SQL Server index information for one database and turns it into lists, data tables and
 * chart points for display. Each refresh method runs a query against the database named in the
 * constructor, maps the rows into DTO lists, keeps the result in a public property and also
 * returns it. RefreshTotalUsage and RefreshCurrentUsage share ListTotalUsageStats: the total query
 * sets a baseline, and each current-usage call reports counter growth against it and then moves
 * the baseline forward. RefreshCurrentUsage and RefreshFragmentation store their running
 * SqlCommand in Command so CancelQuery can stop it. Failures are logged, and some SqlExceptions
 * are also raised through ExceptionEmitted.
 */
using Dapper;
using priteZaCommon.DTO.Sql;
using Microsoft.Data.SqlClient;
using priteZaCommon.Controls.Chart;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Holds the latest result of each index query as a property, so a caller can use either the
    /// returned list or the property. Only CurrentSqlErrorMessage raises PropertyChanged; the lists
    /// and tables are replaced or refilled without any notification.
    /// </summary>
    public class Indexes : DbObject, INotifyPropertyChanged
    {
        #region properties       

        /// <summary>
        /// The command most recently started by RefreshCurrentUsage or RefreshFragmentation.
        /// CancelQuery cancels whichever of the two set it last, and it stays assigned after its
        /// connection has closed.
        /// </summary>
        public SqlCommand Command;

        /// <summary>
        /// Chart points rebuilt by RefreshFragmentation, one per row of IndexListDt. The list is
        /// cleared at the start of each call, so it stays empty if the query fails.
        /// </summary>
        public List<Index> IndexListForChart { get; set; }

        /// <summary>
        /// One entry per fragmentation row, made by Helper.CreateIPSFromRow. A new list is assigned
        /// after the reader has loaded, so a SqlException thrown earlier leaves the previous list
        /// in place.
        /// </summary>
        public List<priteZaCommon.DTO.Sql.IndexPhysicalStat> ListPhysicalUsageStats { get; set; }

        /// <summary>
        /// Filled by PopulateIndexPartitionsList. The same instance is cleared and refilled, so
        /// callers holding a reference see the new rows.
        /// </summary>
        public List<FragmentIndex> ListIndexFragPartitions { get; set; }

        /// <summary>
        /// Null until RefreshUnused first runs, because the constructor does not create it; each
        /// call then assigns a new list.
        /// </summary>
        public List<IndexUnused> ListUnused { get; set; }

        /// <summary>
        /// Null until RefreshMissing first runs, because the constructor does not create it; each
        /// call then assigns a new list.
        /// </summary>
        public List<IndexMissing> ListMissing { get; set; }

        /// <summary>
        /// Baseline for the current-usage deltas. RefreshTotalUsage replaces it with full
        /// cumulative counters. RefreshCurrentUsage looks entries up by IndexId and ObjectId,
        /// overwrites their counters with the newest values and appends indexes it has not seen
        /// before.
        /// </summary>
        public List<IndexUsageStat> ListTotalUsageStats { get; set; }

        /// <summary>
        /// Per-interval usage for display. Each RefreshCurrentUsage call clears and refills it
        /// while holding a lock on the collection itself, so other code must lock the same object
        /// to read it consistently during a refresh.
        /// </summary>
        public AsyncObservableCollection<IndexUsageStat> ListCurrentUsageStats { get; set; }

        /// <summary>
        /// Server-side cutoff for the next current-usage query. It starts at the client clock;
        /// after the first successful query it holds the server's getdate() value taken from the
        /// sentinel row.
        /// </summary>
        public DateTime LastCurrentIndexQueryTime = DateTime.Now;
        protected bool firstCurrentIndexesIteration = true;
        protected string _currentSqlErrorMessage = null;
        /// <summary>
        /// Error text for display. The setter ignores an assignment equal to the current value, so
        /// PropertyChanged fires only on a real change. RefreshFragmentation resets the text to an
        /// empty string at the start of each run.
        /// </summary>
        public string CurrentSqlErrorMessage
        {
            get { return _currentSqlErrorMessage; }
            set
            {
                if (_currentSqlErrorMessage == value)
                    return;
                _currentSqlErrorMessage = value;
                onPropertyChanged("CurrentSqlErrorMessage");
            }
        }


        /// <summary>
        /// Fragmentation rows loaded by RefreshFragmentation. The same table is cleared and
        /// reloaded on each run, so bound views keep their reference.
        /// </summary>
        public DataTable IndexListDt { get; set; }

        /// <summary>
        /// Replaced with the table returned by the data access call on each successful
        /// RefreshUnused, so a caller holding the old table keeps the previous rows.
        /// </summary>
        public DataTable UnusedIndexesDt { get; set; }

        /// <summary>
        /// Replaced with the table returned by the data access call on each successful
        /// RefreshMissing, so a caller holding the old table keeps the previous rows.
        /// </summary>
        public DataTable MissingIndexesDt { get; set; }

        protected readonly string _dbName;
        protected readonly string _connectionString;
        /// <summary>
        /// Staging table: the data reader is loaded here first, and IndexListDt is then filled from
        /// a reader over this copy.
        /// </summary>
        protected DataTable _indexListBackground;

        /// <summary>
        /// Doubles closing brackets so the name can sit inside [...] in the USE statements. For
        /// example, a]b becomes a]]b and the query reads USE [a]]b]. A null name interpolates as
        /// empty text, giving USE [].
        /// </summary>
        protected string QuotedDbName => _dbName?.Replace("]", "]]");


        /// <summary>
        /// Query texts built once by PopulateSqlQueries from the database name.
        /// RefreshFragmentation reads the result of _queryFragmentation by column position, so that
        /// query's SELECT order matters.
        /// </summary>
        protected string _queryPotentialDuplicateIndexes;
        protected string _queryFragmentation;
        protected string _queryUnusedIndexes;
        protected string _queryMissing;
        protected string _queryTotalUsage;



        protected static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion


        private System.ComponentModel.BackgroundWorker _bgwCurrentIndexes = new System.ComponentModel.BackgroundWorker();
        private System.ComponentModel.BackgroundWorker _bgwUnusedIndexes = new System.ComponentModel.BackgroundWorker();
        private System.ComponentModel.BackgroundWorker _bgwMissingIndexes = new System.ComponentModel.BackgroundWorker();


        #region Constructors


        /// <summary>
        /// Stores the name and connection string before PopulateSqlQueries runs, because the query
        /// texts interpolate QuotedDbName. PopulateSqlQueries is virtual and is called here, so an
        /// override in a derived class runs before that class's own constructor body and can't rely
        /// on fields that body sets.
        /// </summary>
        public Indexes(string dbName, string connString)
        {

            _dbName = dbName;
            _connectionString = connString;

            PopulateSqlQueries();

            IndexListDt = new DataTable("");
            UnusedIndexesDt = new DataTable();
            MissingIndexesDt = new DataTable();
            _indexListBackground = new DataTable();

            IndexListForChart = new List<Index>();
            ListCurrentUsageStats = new AsyncObservableCollection<IndexUsageStat>();
            ListTotalUsageStats = new List<IndexUsageStat>();
            ListPhysicalUsageStats = new List<priteZaCommon.DTO.Sql.IndexPhysicalStat>();
            ListIndexFragPartitions = new List<FragmentIndex>();


        }

        #endregion
        #region unused / missing
        /// <summary>
        /// Runs the unused-index query, keeps the table in UnusedIndexesDt and maps each row into
        /// an IndexUnused. Any exception is logged, and the method returns the rows mapped so far,
        /// possibly none. This includes an InvalidCastException from Field&lt;T&gt; meeting a null
        /// or differently typed column.
        /// </summary>
        public async Task<List<IndexUnused>> RefreshUnused()
        {
            ListUnused = new List<IndexUnused>();
           
            try
            {
                var access = new CancellableDataAccess();

                var dt = await access.GetDataTableAsync(_queryUnusedIndexes, _connectionString, 1200000);
                  
                // The table is assigned before mapping, so a failure during mapping still leaves
                // the new table in UnusedIndexesDt.
                UnusedIndexesDt = dt;
                //insert into results
                foreach (DataRow row in UnusedIndexesDt.Rows)
                {
                    IndexUnused index = new IndexUnused();

                    index.Schema = row.Field<string>("schema_name");
                    index.Table = row.Field<string>("table_name");
                    index.Index = row.Field<string>("name");
                    index.Type = row.Field<string>("type_desc");
                    // The usage counters are bigint columns, so they are read as long; Field<long>
                    // requires that exact type.
                    index.UserSeeks = row.Field<long>("user_seeks");
                    index.UserScans = row.Field<long>("user_scans");
                    index.UserLookups = row.Field<long>("user_lookups");
                    index.UserUpdates = row.Field<long>("user_updates");
                    index.DropStatement = row.Field<string>("drop_statement");

                    ListUnused.Add(index);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
           
            return ListUnused;
        }

        /// <summary>
        /// Maps missing-index suggestions. Most columns go through ToString, so a DBNull becomes an
        /// empty string. ImpactFactor is the exception: an empty string there makes long.Parse
        /// throw, and the catch then returns the rows built so far.
        /// </summary>
        public async Task<List<IndexMissing>> RefreshMissing()
        {
            ListMissing = new List<IndexMissing>();

            try
            {
                var access = new CancellableDataAccess();

                var dt = await access.GetDataTableAsync(_queryMissing, _connectionString, 1200000);

                // The table is assigned before mapping, so it holds all returned rows even if
                // mapping stops early.
                MissingIndexesDt = dt;
                //insert into results
                foreach (DataRow row in MissingIndexesDt.Rows)
                {
                    IndexMissing index = new IndexMissing();

                    // ImpactFactor arrives as bigint and is parsed back from its text; for
                    // example, "2000" becomes 2000L.
                    index.Impact = long.Parse(row["ImpactFactor"].ToString());
                    index.Schema = row["Schema"].ToString();
                    index.Table = row["Table"].ToString();
                    index.FullTable = row["FullTable"].ToString();
                    index.CreateStatement = row["CreateSql"].ToString();
                    index.EqualityColumns = row["equality_columns"].ToString();
                    index.InEqualityColumns = row["inequality_columns"].ToString();
                    index.IncludedColumns = row["included_columns"].ToString();

                    ListMissing.Add(index);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
           
            return ListMissing;
        }
        #endregion unused / missing

        /// <summary>
        /// Cancels whichever command RefreshCurrentUsage or RefreshFragmentation stored last; null
        /// means neither has created one yet. Those methods block on Fill and ExecuteReader, so
        /// this call has an effect only when made from another thread during that wait.
        /// </summary>
        public void CancelQuery()
        {
            if (Command != null)
                Command.Cancel();
        }

        #region refresh stats

        /// <summary>
        /// Reports how much each index was used since the previous call. It queries usage rows
        /// whose latest seek, scan, lookup or update time is later than LastCurrentIndexQueryTime.
        /// It then subtracts the counters stored in ListTotalUsageStats to get per-interval deltas,
        /// moves that baseline to the new values, and publishes the deltas in ListCurrentUsageStats
        /// with the largest TotalUserOperations first.
        /// </summary>
        public async Task<List<IndexUsageStat>> RefreshCurrentUsage()
        {
            // The CASE picks the newest of the four last_user_* times, treating nulls as
            // 1900-01-01 in comparisons. For example, seek 10:05 and update 10:01, with scan and
            // lookup null, gives 10:05, so the index is returned when @LastQueryTime is 10:03. If
            // all four times are null, the CASE is null and the row is never returned.
            // LOCK_TIMEOUT is in milliseconds, so 600000 waits up to ten minutes for a lock.
            string sqlText = $@"
             USE [{QuotedDbName}]
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
            SET LOCK_TIMEOUT 600000
              select null as ObjectId
			  , null as IndexId
			  , null TableName 
			  , null IndexName 
			  , null [Description] 
			  , null TotalUserOperations 
			  , null UserSeeks 
			  , null UserScans 
			  , null UserLookups 
			  , null UserUpdates 
			  , null LastUserSeek 
			  , null LastUserScan 
			  , null LastUserLookup 
			  , getdate() LastUserUpdate
                    UNION
                    select us.object_id ObjectId
                    , us.index_id IndexId
                    , object_name(i.object_id) TableName
                    , i.name IndexName
                    , type_desc [Description]
                    , user_seeks + user_scans + user_lookups AS TotalUserOperations
                    , user_seeks UserSeeks
                    , user_scans UserScans
                    , user_lookups UserLookups
                    , user_updates UserUpdates
                    , last_user_seek LastUserSeek
                    , last_user_scan LastUserScan
                    , last_user_lookup LastUserLookup
                    , last_user_update LastUserUpdate
                from sys.dm_db_index_usage_stats us
                inner join sys.indexes i
                    on us.index_id=i.index_id
                    and us.object_id=i.object_id
                WHERE 
                CASE
					WHEN last_user_seek >= isnull(last_user_scan,'1900-01-01') AND last_user_seek >= isnull(last_user_lookup,'1900-01-01') AND last_user_seek >= isnull(last_user_update,'1900-01-01') THEN last_user_seek
					WHEN last_user_scan >= isnull(last_user_seek,'1900-01-01') AND last_user_scan >= isnull(last_user_lookup,'1900-01-01') AND last_user_scan >= isnull(last_user_update,'1900-01-01') THEN last_user_scan
					WHEN last_user_lookup >= isnull(last_user_scan,'1900-01-01') AND last_user_lookup >= isnull(last_user_seek,'1900-01-01') AND last_user_lookup >= isnull(last_user_update,'1900-01-01') THEN last_user_lookup
					WHEN last_user_update >= isnull(last_user_scan,'1900-01-01') AND last_user_update >= isnull(last_user_seek,'1900-01-01') AND last_user_update >= isnull(last_user_lookup,'1900-01-01') THEN last_user_update					
				END > @LastQueryTime
                AND database_id = db_id()
                            ";

            try
            {
                using (var conn = new SqlConnection(_connectionString))
                {
                    conn.Open();
                    // CommandTimeout is in seconds, so 1200 allows twenty minutes. The command is
                    // kept in the Command field so CancelQuery can reach it.
                    Command = new SqlCommand(sqlText, conn) { CommandTimeout = 1200 };
                    SqlParameter lastQueryTimeParam = new SqlParameter();
                    lastQueryTimeParam.ParameterName = "@LastQueryTime";
                    lastQueryTimeParam.SqlDbType = SqlDbType.DateTime;
                    lastQueryTimeParam.Direction = ParameterDirection.Input;
                    // Sent as SQL datetime, so the cutoff is compared at that type's precision
                    // rather than the full .NET DateTime precision.
                    lastQueryTimeParam.Value = LastCurrentIndexQueryTime;
                    Command.Parameters.Add(lastQueryTimeParam);
                    DataTable results = new System.Data.DataTable();
                    using (SqlDataAdapter adapter = new SqlDataAdapter(Command))
                    {
                        // Fill reads every row before returning, so all processing below works on
                        // a complete in-memory table.
                        adapter.Fill(results);
                    }
                    var fullResults = new List<IndexUsageStat>();
                    foreach (DataRow row in results.Rows)
                    {
                        // The null-filled row is the server-time row. Its LastUserUpdate becomes
                        // @LastQueryTime for the next call, so that call sees only indexes touched
                        // after this one ran.
                        if (row.IsNull("ObjectId"))
                        {
                            LastCurrentIndexQueryTime = row.Field<DateTime>("LastUserUpdate");
                        }
                        else
                        {

                            IndexUsageStat currentStat = new IndexUsageStat();

                            currentStat.ObjectId = row.Field<int>("ObjectId");
                            currentStat.IndexId = row.Field<int>("IndexId");
                            currentStat.TableName = row.Field<string>("TableName");
                            currentStat.IndexName = row.Field<string>("IndexName");
                            if (row.Table.Columns.Contains("SchemaName"))
                                currentStat.Schema = row.Field<string>("SchemaName");
                            currentStat.Description = row.Field<string>("Description");
                            // The counters come from bigint DMV columns and sums of them, so they
                            // are read as long.
                            currentStat.TotalUserOperations = row.Field<long>("TotalUserOperations");
                            currentStat.UserSeeks = row.Field<long>("UserSeeks");
                            currentStat.UserScans = row.Field<long>("UserScans");
                            currentStat.UserLookups = row.Field<long>("UserLookups");
                            currentStat.UserUpdates = row.Field<long>("UserUpdates");
                            // The last-use times are nullable because an index may have one kind
                            // of access but not another; Field<DateTime?> turns DBNull into null.
                            currentStat.LastUserSeek = row.Field<DateTime?>("LastUserSeek");
                            currentStat.LastUserScan = row.Field<DateTime?>("LastUserScan");
                            currentStat.LastUserLookup = row.Field<DateTime?>("LastUserLookup");
                            currentStat.LastUserUpdate = row.Field<DateTime?>("LastUserUpdate");


                            if (!firstCurrentIndexesIteration)
                                fullResults.Add(currentStat);
                            else
                                firstCurrentIndexesIteration = false;
                        }

                    }

                    // Delta step: for an index already in the baseline, each reported counter is
                    // the new value minus the stored one. For example, stored TotalUserOperations
                    // 100 and new 130 give 30, and the stored entry is then set to 130 so the next
                    // call measures from there.
                    var diffResults = new List<IndexUsageStat>();
                    foreach (var stat in fullResults)
                    {
                        var existItem = ListTotalUsageStats.FirstOrDefault(x => x.IndexId == stat.IndexId && x.ObjectId == stat.ObjectId);
                        if (existItem != null)
                        {
                            IndexUsageStat s = new IndexUsageStat();
                            s.ObjectId = stat.ObjectId;
                            s.IndexId = stat.IndexId;
                            s.TableName = stat.TableName;
                            s.IndexName = stat.IndexName;
                            s.Schema = stat.Schema;
                            s.Description = stat.Description;
                            s.TotalUserOperations = (stat.TotalUserOperations - existItem.TotalUserOperations);
                            s.UserSeeks = (stat.UserSeeks - existItem.UserSeeks);
                            s.UserScans = (stat.UserScans - existItem.UserScans);
                            s.UserLookups = (stat.UserLookups - existItem.UserLookups);
                            s.UserUpdates = (stat.UserUpdates - existItem.UserUpdates);
                            s.LastUserSeek = stat.LastUserSeek;
                            s.LastUserScan = stat.LastUserScan;
                            s.LastUserLookup = stat.LastUserLookup;
                            s.LastUserUpdate = stat.LastUserUpdate;
                            diffResults.Add(s);

                            //switch back to new data
                            existItem.TotalUserOperations = stat.TotalUserOperations;
                            existItem.UserSeeks = stat.UserSeeks;
                            existItem.UserScans = stat.UserScans;
                            existItem.UserLookups = stat.UserLookups;
                            existItem.UserUpdates = stat.UserUpdates;
                            existItem.LastUserSeek = stat.LastUserSeek;
                            existItem.LastUserScan = stat.LastUserScan;
                            existItem.LastUserLookup = stat.LastUserLookup;
                            existItem.LastUserUpdate = stat.LastUserUpdate;

                        }
                        else
                        {
                            // An index not yet in the baseline is added to it and reported with
                            // its full cumulative counters, since there is nothing to subtract.
                            // Running RefreshTotalUsage first gives a baseline for every index
                            // that query returns.
                            ListTotalUsageStats.Add(stat);
                            diffResults.Add(stat);
                        }

                    }

                    // Clear and refill happen under one lock on the collection. A reader that
                    // takes the same lock therefore sees either the old set or the complete new
                    // one.
                    lock (ListCurrentUsageStats)
                    {
                        ListCurrentUsageStats.Clear();
                        foreach (var stat in diffResults.OrderByDescending(x => x.TotalUserOperations))
                        {
                            ListCurrentUsageStats.Add(stat);
                        }
                    }



                }

            }
            catch (SqlException ex)
            {
                // The exception is always logged. ExceptionEmitted is raised only when the message
                // does not contain "NETWORK" in any letter case, so those errors are only logged.
                // Exceptions of other types are not caught here and fault the returned task.
                _logger.Error(ex);
                if (!ex.Message.ToUpper().Contains("NETWORK"))
                    OnExceptionEmitted(new ExceptionEmittedEventArgs(ex));
            }

            // Returns a copy, so later refreshes do not change the list the caller received.
            return ListCurrentUsageStats.ToList();
        }

        /// <summary>
        /// Loads cumulative usage for every named index in the database and replaces
        /// ListTotalUsageStats with it, sorted by TotalUserOperations descending. Replacing that
        /// list also resets the baseline that RefreshCurrentUsage subtracts from.
        /// </summary>
        public async Task<List<IndexUsageStat>> RefreshTotalUsage()
        {
            // The usage DMV is left-joined, so indexes without a usage row still appear, with
            // ISNULL turning their counters into 0. Heaps have a null name in sys.indexes, so the
            // name filter keeps only real indexes. The column aliases match the IndexUsageStat
            // property names.
            string sqlText = $@"
            USE [{QuotedDbName}]
                select i.index_id IndexId
		, i.object_id ObjectId
		, s.name [Schema]
		, t.name TableName
		, i.name IndexName
		, i.type_desc [Description]
		, ISNULL((user_seeks + user_scans + user_lookups),0) AS TotalUserOperations
		, ISNULL((user_seeks),0) UserSeeks
		, ISNULL((user_scans),0) UserScans
		, ISNULL((user_lookups),0) UserLookups
		, ISNULL((user_updates),0) UserUpdates
		, last_user_seek LastUserSeek
		, last_user_scan LastUserScan
		, last_user_lookup LastUserLookup
		, last_user_update LastUserUpdate	 
		FROM  sys.schemas AS s
		JOIN sys.tables AS t ON s.schema_id = t.schema_id
		JOIN sys.indexes AS i ON i.object_id = t.object_id
		LEFT JOIN sys.dm_db_index_usage_stats us on i.index_id=us.index_id               
			AND i.object_id=us.object_id
			AND us.database_id = db_id()
		WHERE i.name is not null
		ORDER BY s.name, t.name, i.name

                        ";


            try
            {
                // The list is cleared before the query runs. When the query reports an error, the
                // method therefore returns an empty list, and the current-usage baseline is empty
                // as well.
                ListTotalUsageStats.Clear();
                var dataResult = await DataAccess.GetSqlQueryResult<IndexUsageStat>(sqlText, _connectionString, "RefreshTotalUsage");

                // Errors reported through ExceptionMessage are logged as a new, empty Exception
                // together with the message text, and do not raise ExceptionEmitted.
                if (dataResult.ExceptionMessage != null)
                {
                    _logger.Error(new System.Exception(), dataResult.ExceptionMessage);
                    return ListTotalUsageStats;
                }
                else
                {
                    // A new sorted list replaces the old instance, largest TotalUserOperations
                    // first; code holding the previous list keeps its old rows.
                    this.ListTotalUsageStats = ((List<IndexUsageStat>)dataResult.Result)
                        .OrderByDescending(x => x.TotalUserOperations).ToList();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }





            return ListTotalUsageStats;
        }
        /// <summary>
        /// Lists every index per partition with statistics age, fill factor, partition function and
        /// partition scheme, and refills ListIndexFragPartitions with the result. A SqlException
        /// from the query is logged and raised through ExceptionEmitted, and the list then keeps
        /// its previous contents. Other exceptions reach the caller's task.
        /// </summary>
        public async Task<List<FragmentIndex>> PopulateIndexPartitionsList()
        {
            // Partition bounds come from two joins to sys.partition_range_values. The lower bound
            // uses boundary_id = partition_number - 1 and the upper bound uses partition_number,
            // so partition 1 has a null lower bound and the last partition a null upper bound.
            // Non-partitioned indexes get partition 1 through isnull and part_range NONE.
            // stats_age_hours counts hours since STATS_DATE, or is 0 when there are no statistics.
            string sqlText = $@"
             USE [{QuotedDbName}]
             SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
                SET LOCK_TIMEOUT 20000
                waitfor delay '0:0:0'		

		        select i.object_id, i.index_id,
                  object_name(i.object_id) as [table_name]
                , i.name as [index_name]
                , SCHEMA_NAME(t.schema_id) schema_name                    
                , isnull(p.partition_number, 1)  partition_number                      
				, CONVERT(VARCHAR(50),STATS_DATE(i.OBJECT_ID, i.index_id)) AS stats_updated 
				, ISNULL(DATEDIFF(hh,STATS_DATE(i.OBJECT_ID, i.index_id),getdate()), 0) stats_age_hours                
				, i.fill_factor
				, i.has_filter
				, ISNULL(i.filter_definition, '') filter_definition               
                , CONVERT(VARCHAR(100),prv_left.value)  AS part_lower_boundary
				, CONVERT(VARCHAR(100),prv_right.value) AS part_upper_boundary
				, CASE WHEN pf.boundary_value_on_right = 1 THEN 'RIGHT' WHEN pf.boundary_value_on_right = 0 THEN 'LEFT' ELSE 'NONE' END AS part_range
				, pf.name        AS part_function
				, ds.name AS part_scheme
            from 
            sys.indexes i               
            left join sys.partitions AS p WITH (NOLOCK) 
				on i.object_id = p.object_id
				AND i.index_id = p.index_id 				
            join sys.tables t ON i.object_id = t.object_id            
            left join sys.data_spaces AS ds WITH (NOLOCK)
				  ON ds.data_space_id = i.data_space_id
			left join sys.partition_schemes AS ps WITH (NOLOCK)
				  ON ps.data_space_id = ds.data_space_id
			left join sys.partition_functions AS pf WITH (NOLOCK)
				  ON pf.function_id = ps.function_id
			left join sys.destination_data_spaces AS dds WITH (NOLOCK)
				  ON dds.partition_scheme_id = ps.data_space_id
				  AND dds.destination_id = p.partition_number
			left join sys.filegroups AS fg WITH (NOLOCK)
				  ON fg.data_space_id = i.data_space_id
			left join sys.filegroups AS fgp WITH (NOLOCK)
				  ON fgp.data_space_id = dds.data_space_id
			left join sys.partition_range_values AS prv_left WITH (NOLOCK)
				  ON ps.function_id = prv_left.function_id
				  AND prv_left.boundary_id = p.partition_number - 1
			left join sys.partition_range_values AS prv_right WITH (NOLOCK)
				  ON ps.function_id = prv_right.function_id
				  AND prv_right.boundary_id = p.partition_number
            order by table_name, index_name, partition_number
                            ";

            try
            {
                var access = new CancellableDataAccess();

                var dt = await access.GetDataTableAsync(sqlText, _connectionString, 1200);

                // The table is disposed once its rows have been copied into FragmentIndex objects.
                using (dt)
                {
                    ListIndexFragPartitions.Clear();
                    //insert into results
                    foreach (DataRow row in dt.Rows)
                    {
                        FragmentIndex index = new FragmentIndex();
                        index.StatsUpdated = row.Field<string>("stats_updated");
                        // The types follow the SQL: DATEDIFF and the partition number are int, and
                        // fill_factor is tinyint, so it is read as byte. Field<T> throws if a
                        // column has a different type.
                        index.StatsAgeHours = row.Field<int>("stats_age_hours");
                        index.TableName = row.Field<string>("table_name");
                        index.IndexName = row.Field<string>("index_name");
                        index.Schema = row.Field<string>("schema_name");
                        index.PartitionNum = row.Field<int>("partition_number");
                        index.PartitionRange = row.Field<string>("part_range");
                        index.PartitionScheme = row.Field<string>("part_scheme");
                        index.PartitionFunction = row.Field<string>("part_function");
                        index.FillFactor = row.Field<byte>("fill_factor");

                        ListIndexFragPartitions.Add(index);
                    }
                }
            }
            catch (SqlException ex)
            {
                _logger.Error(ex);
                OnExceptionEmitted(new ExceptionEmittedEventArgs(ex));
            }

            return ListIndexFragPartitions;
        }
        #endregion

        #region refresh fragmentation

        /// <summary>
        /// Runs _queryFragmentation synchronously, keeps the raw rows in IndexListDt, and builds
        /// ListPhysicalUsageStats and IndexListForChart from them. A SqlException is logged with
        /// the query text and raised through ExceptionEmitted. Other exceptions, such as a parse
        /// failure, reach the caller.
        /// </summary>
        public void RefreshFragmentation(bool AllIndexes = true)
        {
            CurrentSqlErrorMessage = "";
            IndexListForChart.Clear();
            //Indexes fragmentation 

            try
            {
                using (var conn = new SqlConnection(_connectionString))
                {

                    conn.Open();
                    Command = new SqlCommand(_queryFragmentation, conn) { CommandTimeout = 1200 };
                    // Command is assigned before ExecuteReader so CancelQuery can stop the read
                    // while it blocks.
                    SqlDataReader dataReader = Command.ExecuteReader();


                    // The reader is first loaded into the staging table and then copied into
                    // IndexListDt through CreateDataReader. Both tables are cleared first, because
                    // Load adds rows to whatever the table already holds.
                    _indexListBackground.Clear();
                    _indexListBackground.Load(dataReader);
                    IndexListDt.Clear();
                    IndexListDt.Load(_indexListBackground.CreateDataReader());

                    ListPhysicalUsageStats = new List<priteZaCommon.DTO.Sql.IndexPhysicalStat>();

                    foreach (DataRow row in IndexListDt.Rows)
                    {
                        ListPhysicalUsageStats.Add(Helper.CreateIPSFromRow(row));

                    }
                    foreach (DataRow row in IndexListDt.Rows)
                        IndexListForChart.Add(new Index(row[1].ToString(), row[0].ToString(), float.Parse(row[5].ToString()), float.Parse(row[8].ToString())));

                }
            }
            catch (SqlException sqlEx)
            {
                _logger.Error(sqlEx, "SQL: " + _queryFragmentation);

                OnExceptionEmitted(new ExceptionEmittedEventArgs(sqlEx, _queryFragmentation));
            }
        }




        #endregion
        /// <summary>
        /// Builds the query texts once, from the constructor, for the database in _dbName. Each
        /// text starts with USE, so it runs in that database whatever default the connection string
        /// names. Because the method is virtual, a derived class can supply other text, as long as
        /// the column names the refresh methods read and the positions RefreshFragmentation uses
        /// still match.
        /// </summary>
        protected virtual void PopulateSqlQueries()
        {
            // Same shape as the RefreshTotalUsage query but with snake_case column names, and
            // is_ms_shipped = 0 excludes system-shipped tables. LOCK_TIMEOUT 15000 gives up after
            // fifteen seconds of waiting for a lock.
            _queryTotalUsage = $@"
             USE [{QuotedDbName}]
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
            SET LOCK_TIMEOUT 15000
           
                  SELECT i.object_id 
                    , i.index_id 
                    , object_name(i.object_id) as table_name
                    , i.name
                    , SCHEMA_NAME(t.schema_id) schema_name
	                , i.type_desc
	                , ISNULL((user_seeks + user_scans + user_lookups),0) AS total_read_ops
	                , ISNULL((user_seeks),0) user_seeks
	                , ISNULL((user_scans),0) user_scans
	                , ISNULL((user_lookups),0) user_lookups
	                , ISNULL((user_updates),0) user_updates
	                , last_user_seek
	                , last_user_scan
	                , last_user_lookup
	                , last_user_update	             
              FROM sys.indexes i 
                INNER JOIN sys.tables t ON i.object_id = t.object_id 
                LEFT JOIN sys.dm_db_index_usage_stats us                
	                on us.index_id=i.index_id
	                and us.object_id=i.object_id
	                and us.database_id = db_id()
               WHERE is_ms_shipped = 0 
                            ";

            // ImpactFactor is avg_total_user_cost × avg_user_impact × (user_seeks + user_scans),
            // converted to bigint; for example, 2.5 × 80 × 10 = 2000. The subquery keeps the 100
            // highest-scoring groups across all databases before the outer filter narrows them to
            // this database and to user tables. CreateSql names the index from the table and key
            // columns with brackets removed and ", " turned into "_", so equality columns "[A],
            // [B]" on table T give ix_T_A_B ON the statement ( [A], [B] ).
            _queryMissing = $@" USE [{QuotedDbName}]
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
            SET LOCK_TIMEOUT 600000

            SELECT  
	            [ImpactFactor] = convert(bigint,(avg_total_user_cost * avg_user_impact) * (user_seeks + user_scans)) ,
	            [Table] = [Name],
				[FullTable] = [statement],
				[Schema] = schema_name(schema_id),
	            [CreateSql] = 'CREATE NONCLUSTERED INDEX ix_' 
		            + sys.objects.name COLLATE DATABASE_DEFAULT 
		            + '_' 
		            + REPLACE(REPLACE(REPLACE(ISNULL(mid.equality_columns,'')+ISNULL(mid.inequality_columns,''), '[', ''), ']',''), ', ','_')
		            + ' ON ' 
		            + [statement] 
		            + ' ( ' + IsNull(mid.equality_columns, '') 
		            + CASE WHEN mid.inequality_columns IS NULL THEN '' ELSE 
			            CASE WHEN mid.equality_columns IS NULL THEN '' ELSE ',' END 
		            + mid.inequality_columns END + ' ) ' 
		            + CASE WHEN mid.included_columns IS NULL THEN '' ELSE 'INCLUDE (' + mid.included_columns + ')' END 
		            + ';', 
	            mid.equality_columns,
	            mid.inequality_columns,
	            mid.included_columns
            FROM sys.dm_db_missing_index_group_stats AS migs 
	            INNER JOIN sys.dm_db_missing_index_groups AS mig ON migs.group_handle = mig.index_group_handle 
	            INNER JOIN sys.dm_db_missing_index_details AS mid ON mig.index_handle = mid.index_handle 
	            INNER JOIN sys.objects WITH (nolock) ON sys.objects.OBJECT_ID  = mid.OBJECT_ID
            WHERE (migs.group_handle IN 
		            (SELECT TOP (100) group_handle 
		            FROM sys.dm_db_missing_index_group_stats WITH (nolock) 
		            ORDER BY (avg_total_user_cost * avg_user_impact) * (user_seeks + user_scans) DESC))  
            AND OBJECTPROPERTY(sys.objects.OBJECT_ID, 'isusertable') = 1 
            AND db_id() = database_id
            ORDER BY [ImpactFactor] DESC, [Table] DESC ";

            // Lists pairs of indexes on the same table whose key columns agree position by
            // position, up to 16 columns, where a null in either index counts as a match. An index
            // on (A) and one on (A, B) therefore pair up, and each pair appears twice, once from
            // each side. index_id > 0 leaves heaps out.
            _queryPotentialDuplicateIndexes = $@"USE [{QuotedDbName}]
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
                SET LOCK_TIMEOUT 600000
--potential dups
;WITH MyDuplicate AS (SELECT
Sch.[name] AS SchemaName,
Obj.[name] AS TableName,
Idx.[name] AS IndexName,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 1) AS Col1,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 2) AS Col2,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 3) AS Col3,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 4) AS Col4,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 5) AS Col5,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 6) AS Col6,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 7) AS Col7,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 8) AS Col8,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 9) AS Col9,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 10) AS Col10,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 11) AS Col11,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 12) AS Col12,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 13) AS Col13,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 14) AS Col14,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 15) AS Col15,
INDEX_COL(Sch.[name] + '.' + Obj.[name], Idx.index_id, 16) AS Col16
FROM sys.indexes Idx
INNER JOIN sys.objects Obj ON Idx.[object_id] = Obj.[object_id] INNER JOIN sys.schemas Sch ON Sch.[schema_id] = Obj.[schema_id] WHERE index_id > 0)
SELECT    MD1.SchemaName, MD1.TableName, MD1.IndexName,
MD2.IndexName AS OverLappingIndex,
MD1.Col1, MD1.Col2, MD1.Col3, MD1.Col4,
MD1.Col5, MD1.Col6, MD1.Col7, MD1.Col8,
MD1.Col9, MD1.Col10, MD1.Col11, MD1.Col12,
MD1.Col13, MD1.Col14, MD1.Col15, MD1.Col16
FROM MyDuplicate MD1
INNER JOIN MyDuplicate MD2 ON MD1.tablename = MD2.tablename
AND MD1.indexname <> MD2.indexname
AND MD1.Col1 = MD2.Col1
AND (MD1.Col2 IS NULL OR MD2.Col2 IS NULL OR MD1.Col2 = MD2.Col2)
AND (MD1.Col3 IS NULL OR MD2.Col3 IS NULL OR MD1.Col3 = MD2.Col3)
AND (MD1.Col4 IS NULL OR MD2.Col4 IS NULL OR MD1.Col4 = MD2.Col4)
AND (MD1.Col5 IS NULL OR MD2.Col5 IS NULL OR MD1.Col5 = MD2.Col5)
AND (MD1.Col6 IS NULL OR MD2.Col6 IS NULL OR MD1.Col6 = MD2.Col6)
AND (MD1.Col7 IS NULL OR MD2.Col7 IS NULL OR MD1.Col7 = MD2.Col7)
AND (MD1.Col8 IS NULL OR MD2.Col8 IS NULL OR MD1.Col8 = MD2.Col8)
AND (MD1.Col9 IS NULL OR MD2.Col9 IS NULL OR MD1.Col9 = MD2.Col9)
AND (MD1.Col10 IS NULL OR MD2.Col10 IS NULL OR MD1.Col10 = MD2.Col10)
AND (MD1.Col11 IS NULL OR MD2.Col11 IS NULL OR MD1.Col11 = MD2.Col11)
AND (MD1.Col12 IS NULL OR MD2.Col12 IS NULL OR MD1.Col12 = MD2.Col12)
AND (MD1.Col13 IS NULL OR MD2.Col13 IS NULL OR MD1.Col13 = MD2.Col13)
AND (MD1.Col14 IS NULL OR MD2.Col14 IS NULL OR MD1.Col14 = MD2.Col14)
AND (MD1.Col15 IS NULL OR MD2.Col15 IS NULL OR MD1.Col15 = MD2.Col15)
AND (MD1.Col16 IS NULL OR MD2.Col16 IS NULL OR MD1.Col16 = MD2.Col16)
ORDER BY MD1.SchemaName,MD1.TableName,MD1.IndexName
";


            // Returns indexes that have a usage row whose seek, scan and lookup counts are all
            // zero, so an index that is only written to is listed together with its user_updates.
            // i.type > 0 leaves heaps out. drop_statement concatenates the table and index names
            // into DROP INDEX table.index.
            _queryUnusedIndexes = $@" USE [{QuotedDbName}]
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
                SET LOCK_TIMEOUT 600000
                -- Indexes that have *never been used*
                    SELECT SCHEMA_NAME(t.schema_id) schema_name
	                , object_name(i.object_id) as table_name
                    , i.name
	                , i.type_desc					
					, user_seeks, user_scans, user_lookups, user_updates
					,'DROP INDEX '+OBJECT_NAME(us.object_id)+'.'+i.name AS drop_statement					
                FROM sys.indexes i 
                INNER JOIN sys.tables t ON i.object_id = t.object_id 
                INNER JOIN sys.dm_db_index_usage_stats us                
	                on us.index_id=i.index_id
	                and us.object_id=i.object_id
	                and us.database_id = db_id()
                WHERE ((user_scans = 0 and user_lookups = 0 and user_seeks = 0)
                    OR (user_scans IS NULL and user_lookups IS NULL and user_seeks IS NULL)
					)
                AND i.type > 0 --heaps are irrelelvant
				--AND i.is_primary_key = 0 --keep primary keys
				--AND i.is_unique = 0 --keep unique constraints
                ORDER BY SCHEMA_NAME(t.schema_id)
	                , object_name(i.object_id) 
                    , i.name  ";


            // Reads dm_db_index_physical_stats in 'limited' mode for the current database and
            // skips heaps. LEFT(index_type_desc, 4) shortens CLUSTERED INDEX to CLUS and
            // NONCLUSTERED INDEX to NONC. size_mb is page_count × 8 KB / 1024, so 1280 pages give
            // 10.00. The left join to usage stats turns missing read counts into 0, and rows are
            // sorted by index name.
            _queryFragmentation = $@" USE [{QuotedDbName}]
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
                SET LOCK_TIMEOUT 1200000
                waitfor delay '0:0:0'
		        select 	
                  object_name(i.object_id) as [table_name]
                , i.name as [index_name]
                , SCHEMA_NAME(t.schema_id) schema_name
                , LEFT(index_type_desc, 4) as index_type_desc                              
                , CONVERT(float,ips.avg_fragmentation_in_percent) as avg_frag_pc
                , ISNULL(fragment_count, 0) fragment_count
                , ISNULL(page_count, 0) page_count
                , CONVERT(DECIMAL(16,2),(page_count * 8)/1024.00) as size_mb
                , index_depth
                , index_level
				, CONVERT(VARCHAR(50),STATS_DATE(i.OBJECT_ID, i.index_id)) AS stats_updated 
				, ISNULL(DATEDIFF(hh,STATS_DATE(i.OBJECT_ID, i.index_id),getdate()), 0) stats_age_hours                
				, i.fill_factor
				, i.has_filter
				, ISNULL(i.filter_definition, '') filter_definition
                , ISNULL(user_seeks + user_scans + user_lookups, 0) as total_read_ops 
            from 
                sys.dm_db_index_physical_stats(DB_ID(), default, default, default,'limited') ips --limited\sampled\detailed
            join sys.indexes i 
                on ips.object_id = i.object_id 
                and ips.index_id = i.index_id
            join
				sys.tables t ON i.object_id = t.object_id 
            left join sys.dm_db_index_usage_stats ius
				 ON i.[OBJECT_ID] = ius.[OBJECT_ID]
		            AND i.index_id = ius.index_id
					and ius.database_id = db_id()	
			where 
                ips.database_id = db_id()	                
                AND index_type_desc != 'HEAP'
            order by
                 i.name
            ";
        }

        #region events        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property when at least one handler is attached;
        /// otherwise it does nothing.
        /// </summary>
        void onPropertyChanged(string fieldName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
            }
        }

        public event ExceptionEmittedEventHandler ExceptionEmitted;

        /// <summary>
        /// Invokes the ExceptionEmitted handlers synchronously on the calling thread; with no
        /// subscribers, the error is only logged by the caller.
        /// </summary>
        protected void OnExceptionEmitted(ExceptionEmittedEventArgs e)
        {
            ExceptionEmitted?.Invoke(this, e);
        }
        #endregion
    }
}
