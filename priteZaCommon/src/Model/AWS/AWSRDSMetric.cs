using System;

namespace priteZaCommon.Model.AWS
{
    /// <summary>
    /// The latest CloudWatch statistic of one metric of an RDS instance.
    /// </summary>
    public class AWSRDSMetric
    {
        /// <summary>
        /// The CloudWatch metric name, e.g. "CPUUtilization".
        /// </summary>
        public string Label { get; set; }
        public double Average { get; set; }

        /// <summary>
        /// The UTC start of the period that Average covers.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
