namespace priteZaCommon
{
    /// <summary>
    /// The rows of a query, or the message of the exception that stopped it.
    /// </summary>
    public class SqlQueryResult
    {
        public object Result { get; set; }
        public string ExceptionMessage { get; set; }
    }
}
