using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;

namespace priteZaCommon.Model.AWS
{
    /// <summary>
    /// Reads the CloudWatch metrics (CPUUtilization) of the RDS instances among the monitored MySQL
    /// servers. The service's 20-second timer reloads the credentials, adds the instances it finds
    /// and calls Refresh when NeedsRefreshing says so; CloudWatch's RDS metrics have a 5-minute
    /// period, so one refresh per period suffices.
    /// </summary>
    public class AWSMetricMonitor
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public const string CpuMetricName = "CPUUtilization";

        /// <summary>
        /// The period of CloudWatch's RDS metrics, in seconds.
        /// </summary>
        public const int MetricPeriodSecs = 300;

        /// <summary>
        /// How long after a refresh NeedsRefreshing says no: one metric period.
        /// </summary>
        public TimeSpan RefreshPeriod { get; set; } = TimeSpan.FromSeconds(MetricPeriodSecs);

        /// <summary>
        /// The CloudWatch endpoint (the service's AWSServiceUrl setting); when empty, the
        /// region's AWS endpoint.
        /// </summary>
        public string ServiceUrl { get; set; }

        private readonly object _credentialsLock = new object();
        private string _accessKey;
        private string _secretKey;
        private string _region;

        /// <summary>
        /// Set by Refresh when it starts; DateTime.MinValue until the first refresh.
        /// </summary>
        private DateTime _lastRefreshUtc = DateTime.MinValue;

        /// <summary>
        /// The RDS instances to read, by DB instance identifier.
        /// </summary>
        public ConcurrentDictionary<string, AWSRDSInstance> DbInstanceList { get; } = new ConcurrentDictionary<string, AWSRDSInstance>();

        /// <summary>
        /// Keeps the credentials and region that the next refresh uses (the service's AWSKey,
        /// AWSSecretHash and AWSRegion settings).
        /// </summary>
        public void LoadCredentials(string accessKey, string secretKey, string region)
        {
            lock (_credentialsLock)
            {
                if (accessKey != _accessKey || secretKey != _secretKey || region != _region)
                    logger.Info("AWS credentials loaded for region '" + region + "'");
                _accessKey = accessKey;
                _secretKey = secretKey;
                _region = region;
            }
        }

        /// <summary>
        /// Adds an RDS instance to read; an instance already known is kept as it is.
        /// </summary>
        public void AddDbInstance(string instanceIdentifier)
        {
            if (string.IsNullOrEmpty(instanceIdentifier))
                return;
            if (DbInstanceList.TryAdd(instanceIdentifier, new AWSRDSInstance(instanceIdentifier)))
                logger.Info("AWS RDS instance added to the metric monitor: " + instanceIdentifier);
        }

        /// <summary>
        /// True when there are instances to read, the credentials and region are set, and the
        /// last refresh is older than RefreshPeriod.
        /// </summary>
        public bool NeedsRefreshing()
        {
            if (DbInstanceList.IsEmpty)
                return false;
            lock (_credentialsLock)
            {
                if (string.IsNullOrEmpty(_accessKey) || string.IsNullOrEmpty(_secretKey) || string.IsNullOrEmpty(_region))
                    return false;
            }
            return DateTime.UtcNow - _lastRefreshUtc >= RefreshPeriod;
        }

        /// <summary>
        /// Reads the latest CPUUtilization average of every instance from CloudWatch into its
        /// Metrics, through the AWSSDK.CloudWatch client (the stand-in in stubs/ here).
        /// </summary>
        public async Task Refresh()
        {
            string accessKey, secretKey, region;
            lock (_credentialsLock)
            {
                accessKey = _accessKey;
                secretKey = _secretKey;
                region = _region;
            }
            _lastRefreshUtc = DateTime.UtcNow;

            using (AmazonCloudWatchClient client = CreateClient(accessKey, secretKey, region, ServiceUrl))
            {
                foreach (AWSRDSInstance instance in DbInstanceList.Values)
                {
                    try
                    {
                        GetMetricStatisticsResponse response = await client.GetMetricStatisticsAsync(
                            CpuRequest(instance.InstanceIdentifier, DateTime.UtcNow)).ConfigureAwait(false);
                        Datapoint latest = response.Datapoints.OrderByDescending(d => d.Timestamp).FirstOrDefault();
                        instance.Metrics = latest == null
                            ? new List<AWSRDSMetric>()
                            : new List<AWSRDSMetric> { new AWSRDSMetric { Label = CpuMetricName, Average = latest.Average, Timestamp = latest.Timestamp } };
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Could not read the " + CpuMetricName + " of RDS instance " + instance.InstanceIdentifier);
                    }
                }
            }
        }

        /// <summary>
        /// A client for the region, calling serviceUrl when it is set.
        /// </summary>
        public static AmazonCloudWatchClient CreateClient(string accessKey, string secretKey, string region, string serviceUrl)
        {
            var config = new AmazonCloudWatchConfig { AuthenticationRegion = region };
            if (!string.IsNullOrEmpty(serviceUrl))
                config.ServiceURL = serviceUrl;
            return new AmazonCloudWatchClient(accessKey, secretKey, config);
        }

        /// <summary>
        /// The average CPUUtilization of an RDS instance over the last three metric periods up
        /// to endUtc.
        /// </summary>
        public static GetMetricStatisticsRequest CpuRequest(string instanceIdentifier, DateTime endUtc)
        {
            var request = new GetMetricStatisticsRequest
            {
                Namespace = "AWS/RDS",
                MetricName = CpuMetricName,
                StartTimeUtc = endUtc.AddSeconds(-3 * MetricPeriodSecs),
                EndTimeUtc = endUtc,
                Period = MetricPeriodSecs
            };
            if (instanceIdentifier != null)
                request.Dimensions.Add(new Dimension { Name = "DBInstanceIdentifier", Value = instanceIdentifier });
            request.Statistics.Add("Average");
            return request;
        }
    }
}
