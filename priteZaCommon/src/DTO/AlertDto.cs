/*
 * Holds one alert as plain settable properties. The only logic is the constructor, which stamps
 * Time with the local current time and sets UniqueId to an empty string rather than null.
 */
using System;

namespace priteZaCommon.DTO
{
    public class AlertDto
    {
        public string UniqueId { get; set; }

        public DateTime Time { get; set; }

        /// <summary>
        /// The constructor does not set this value, so it stays DateTime.MinValue until a caller
        /// assigns it.
        /// </summary>
        public DateTime StoppedTime { get; set; }

        public string Name { get; set; }

        public string Priority { get; set; }

        public string Description { get; set; }

        public bool IsHighPriority { get; set; }

        public string DetectedValue { get; set; }

        public string Threshold { get; set; }

        public AlertStatus Status { get; set; }

        public string Comment { get; set; }

        public string JiraId { get; set; }

        public string JiraUrl { get; set; }

        public AlertDto()
        {
            Time = DateTime.Now;
            UniqueId = "";
        }

        public string Instance { get; set; }

        public InstanceType InstanceType { get; set; }

        public Trigger Trigger { get; set; }
    }
}
