/*
 * Carries one normalized statement's cumulative execution figures, keyed by user, database and
 * query id.
 */
namespace priteZaCommon.DTO.Pg
{
    /// <summary>
    /// One statement of the pg_stat_statements statistics (statement analysis); times in
    /// milliseconds.
    /// </summary>
    public class PgStatStatement
    {
        public string UserName { get; set; }
        public string DatName { get; set; }
        /// <summary>
        /// Nullable because PostgreSQL can leave the query id empty, for instance when query ids
        /// are not computed.
        /// </summary>
        public long? QueryId { get; set; }
        public string Query { get; set; }
        public long Calls { get; set; }
        public double TotalExecTime { get; set; }
        public double MeanExecTime { get; set; }
        public double MinExecTime { get; set; }
        public double MaxExecTime { get; set; }
        public long Rows { get; set; }
        public long SharedBlksHit { get; set; }
        public long SharedBlksRead { get; set; }
        public long TempBlksWritten { get; set; }
    }
}
