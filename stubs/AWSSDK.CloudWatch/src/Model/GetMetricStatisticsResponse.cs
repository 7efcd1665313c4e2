using System.Collections.Generic;
using System.Net;

namespace Amazon.CloudWatch.Model
{
    /// <summary>
    /// Stand-in for the SDK's GetMetricStatistics response.
    /// </summary>
    public class GetMetricStatisticsResponse
    {
        /// <summary>
        /// The metric's name.
        /// </summary>
        public string Label { get; set; }
        public List<Datapoint> Datapoints { get; set; } = new List<Datapoint>();
        public HttpStatusCode HttpStatusCode { get; set; }
    }
}
