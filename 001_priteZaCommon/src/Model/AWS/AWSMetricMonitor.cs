using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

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

        public static readonly TimeSpan RefreshPeriod = TimeSpan.FromMinutes(5);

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
        public Task Refresh()
        {
            throw new NotImplementedException();
        }
    }
}
