using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// A named group of alert recipients.
    /// </summary>
    public class RecipientGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The group's members, as TriggerManager.GetRecipientGroups reads them.
        /// </summary>
        public List<Recipient> Recipients { get; set; } = new List<Recipient>();
    }
}
