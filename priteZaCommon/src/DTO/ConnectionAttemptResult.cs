namespace priteZaCommon.DTO
{
    /// <summary>
    /// The outcome of a request to add a server: the error text, or empty when it connected.
    /// </summary>
    public class ConnectionAttemptResult
    {
        public string Message { get; set; }
    }
}
