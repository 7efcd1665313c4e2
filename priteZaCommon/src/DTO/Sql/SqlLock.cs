/*
 * Carries one lock row. The property names match the query's column names, so rows can be mapped
 * by name.
 */
namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One lock held or requested in a database, from sys.dm_tran_locks. Every column is text.
    /// </summary>
    public class SqlLock
    {
        public string session_id { get; set; }
        public string login_name { get; set; }
        public string resource_type { get; set; }
        public string resource_description { get; set; }
        public string request_mode { get; set; }
        public string request_type { get; set; }
        public string request_status { get; set; }
        public string request_owner_type { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Sessions stay as text, so compare them as strings or parse them before doing arithmetic.
        /// </summary>
        public string blocking_session_id { get; set; }
        public string transaction_begin_time { get; set; }
        /// <summary>
        /// The duration is kept exactly as the query formats it.
        /// </summary>
        public string trans_duration { get; set; }
        public string object_name { get; set; }
        public string index { get; set; }
        public string host { get; set; }
        public string program_name { get; set; }
    }
}
