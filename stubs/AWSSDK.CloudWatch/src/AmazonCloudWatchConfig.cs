namespace Amazon.CloudWatch
{
    /// <summary>
    /// Stand-in for the SDK's client configuration: where the client sends its requests.
    /// </summary>
    public class AmazonCloudWatchConfig
    {
        /// <summary>
        /// The endpoint to call, e.g. "http://127.0.0.1:4566/". When empty, the client calls
        /// https://monitoring.{AuthenticationRegion}.amazonaws.com/.
        /// </summary>
        public string ServiceURL { get; set; }

        /// <summary>
        /// The AWS region, e.g. "eu-west-1".
        /// </summary>
        public string AuthenticationRegion { get; set; }
    }
}
