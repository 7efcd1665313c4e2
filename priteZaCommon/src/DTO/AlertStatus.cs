namespace priteZaCommon.DTO
{
    /// <summary>
    /// Where an alert stands in its life.
    /// </summary>
    public enum AlertStatus
    {
        New,
        Acknowledged,
        Snoozed,
        Resolved
    }
}
