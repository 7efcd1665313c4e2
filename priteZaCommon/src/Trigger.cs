using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// An alert rule of one monitored server, with who is told of its major and minor alerts and
    /// what it ignores. Name is the figure of the server's sample that it watches.
    /// </summary>
    public class Trigger
    {
        public string Name { get; set; }
        public List<Recipient> MajorRecipients { get; set; }
        public List<Recipient> MinorRecipients { get; set; }
        public List<RecipientGroup> MajorRecipientGroups { get; set; }
        public List<RecipientGroup> MinorRecipientGroups { get; set; }

        /// <summary>
        /// "Below" when the figure crosses a threshold by falling under it; otherwise ("Above",
        /// or empty) by rising over it.
        /// </summary>
        public string DetectionType { get; set; }
        public List<string> IgnoreDbList { get; set; }
        public List<string> IgnoreTextList { get; set; }

        /// <summary>
        /// After an alert of this trigger, no new one is raised for this many minutes.
        /// </summary>
        public int ignoreWarningMinutes { get; set; }

        /// <summary>
        /// Crossing it raises a major alert; null for none.
        /// </summary>
        public double? MajorThreshold { get; set; }

        /// <summary>
        /// Crossing it raises a minor alert; null for none.
        /// </summary>
        public double? MinorThreshold { get; set; }
    }
}
