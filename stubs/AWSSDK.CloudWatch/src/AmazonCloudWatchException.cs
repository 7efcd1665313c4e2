using System;
using System.Net;

namespace Amazon.CloudWatch
{
    /// <summary>
    /// Stand-in for the SDK's exception: CloudWatch answered with an error, or the client has no
    /// endpoint.
    /// </summary>
    public class AmazonCloudWatchException : Exception
    {
        public AmazonCloudWatchException(string message)
            : base(message)
        {
        }

        public AmazonCloudWatchException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message)
        {
            ErrorCode = errorCode;
            StatusCode = statusCode;
        }

        public string ErrorCode { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
    }
}
