using System;
using System.Collections.Generic;

namespace Amazon.CloudWatch.Model
{
    /// <summary>
    /// Stand-in for the SDK's GetMetricStatistics request.
    /// </summary>
    public class GetMetricStatisticsRequest
    {
        /// <summary>
        /// The metric's namespace, e.g. "AWS/RDS".
        /// </summary>
        public string Namespace { get; set; }
        public string MetricName { get; set; }
        public List<Dimension> Dimensions { get; set; } = new List<Dimension>();
        public DateTime StartTimeUtc { get; set; }
        public DateTime EndTimeUtc { get; set; }

        /// <summary>
        /// The length of each datapoint's period, in seconds.
        /// </summary>
        public int Period { get; set; }

        /// <summary>
        /// The statistics to return, e.g. "Average".
        /// </summary>
        public List<string> Statistics { get; set; } = new List<string>();
    }
}
