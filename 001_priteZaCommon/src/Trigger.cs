using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// An alert rule of one monitored server, with who is told of its major and minor alerts and
    /// what it ignores.
    /// </summary>
    public class Trigger
    {
        public string Name { get; set; }
        public List<Recipient> MajorRecipients { get; set; }
        public List<Recipient> MinorRecipients { get; set; }
        public List<RecipientGroup> MajorRecipientGroups { get; set; }
        public List<RecipientGroup> MinorRecipientGroups { get; set; }
        public string DetectionType { get; set; }
        public List<string> IgnoreDbList { get; set; }
        public List<string> IgnoreTextList { get; set; }
        public int ignoreWarningMinutes { get; set; }
    }
}
