namespace priteZaCommon
{
    /// <summary>
    /// A failure to send an alert to its recipients.
    /// </summary>
    public class AlertSendingError
    {
    }
}
