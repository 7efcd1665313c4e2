namespace priteZaCommon.DTO.MySql
{
    /// <summary>
    /// An index that no statement has used since the server started, a row of
    /// sys.schema_unused_indexes (the query names its columns as these properties).
    /// </summary>
    public class MySqlIndex
    {
        public string ObjectSchema { get; set; }

        /// <summary>
        /// The table of the index.
        /// </summary>
        public string ObjectName { get; set; }
        public string IndexName { get; set; }
    }
}
