namespace priteZaCommon
{
    /// <summary>
    /// A named group of alert recipients.
    /// </summary>
    public class RecipientGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
