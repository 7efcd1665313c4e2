using System;

namespace Amazon.CloudWatch.Model
{
    /// <summary>
    /// Stand-in for the SDK's datapoint: one period's statistic of a metric.
    /// </summary>
    public class Datapoint
    {
        /// <summary>
        /// The UTC start of the period.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public double Average { get; set; }
    }
}
