namespace priteZaCommon
{
    /// <summary>
    /// Someone who receives alerts, known by their email address.
    /// </summary>
    public class Recipient
    {
        public int Id { get; set; }
        public string Email { get; set; }
    }
}
