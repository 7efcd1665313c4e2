using System.Collections.Generic;

namespace priteZaCommon.Model.AWS
{
    /// <summary>
    /// An RDS instance whose CloudWatch metrics AWSMetricMonitor reads.
    /// </summary>
    public class AWSRDSInstance
    {
        public AWSRDSInstance(string instanceIdentifier)
        {
            InstanceIdentifier = instanceIdentifier;
        }

        /// <summary>
        /// The DB instance identifier: the first label of the instance's endpoint host name.
        /// </summary>
        public string InstanceIdentifier { get; private set; }

        /// <summary>
        /// The latest statistic of each metric read. A refresh replaces the list as a whole, so a
        /// reader never sees it half filled.
        /// </summary>
        public List<AWSRDSMetric> Metrics { get; set; } = new List<AWSRDSMetric>();
    }
}
