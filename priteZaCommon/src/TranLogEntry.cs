namespace priteZaCommon
{
    /// <summary>
    /// One record of a database's active transaction log, from fn_dblog.
    /// </summary>
    public class TranLogEntry
    {
        public string CurrentLsn { get; set; }
        public string Operation { get; set; }
        public string Context { get; set; }
        public string TransactionId { get; set; }
        public string TransactionName { get; set; }
        public string BeginTime { get; set; }
        public string EndTime { get; set; }
        public string AllocUnitName { get; set; }
        public int LogRecordLength { get; set; }
        public string Description { get; set; }
    }
}
