namespace priteZaCommon.DTO
{
    /// <summary>
    /// The content of one error log archive, as asked for by an ErrorLogRequest.
    /// </summary>
    public class ErrorLogResponse
    {
    }
}
