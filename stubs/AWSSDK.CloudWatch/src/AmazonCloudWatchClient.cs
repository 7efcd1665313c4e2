/*
 * Turns a GetMetricStatisticsRequest into form fields, posts them once to the configured or
 * regional endpoint, and maps the XML reply onto a response, or an error reply onto
 * AmazonCloudWatchException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Amazon.CloudWatch.Model;

namespace Amazon.CloudWatch
{
    /// <summary>
    /// Stand-in for the SDK's CloudWatch client. GetMetricStatisticsAsync posts the request in
    /// CloudWatch's query protocol (Action=GetMetricStatistics, Version=2010-08-01) to the
    /// configured endpoint and reads the XML answer. The credentials are kept but not sent: the
    /// stand-in does not sign requests.
    /// </summary>
    public class AmazonCloudWatchClient : IDisposable
    {
        private const string ApiVersion = "2010-08-01";

        private readonly HttpClient _http = new HttpClient();
        private readonly AmazonCloudWatchConfig _config;

        public AmazonCloudWatchClient(string awsAccessKeyId, string awsSecretAccessKey, AmazonCloudWatchConfig clientConfig)
        {
            AccessKeyId = awsAccessKeyId;
            SecretAccessKey = awsSecretAccessKey;
            _config = clientConfig ?? new AmazonCloudWatchConfig();
        }

        private string AccessKeyId { get; }
        private string SecretAccessKey { get; }

        public async Task<GetMetricStatisticsResponse> GetMetricStatisticsAsync(GetMetricStatisticsRequest request,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var form = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Action", "GetMetricStatistics"),
                new KeyValuePair<string, string>("Version", ApiVersion),
                new KeyValuePair<string, string>("Namespace", request.Namespace ?? ""),
                new KeyValuePair<string, string>("MetricName", request.MetricName ?? ""),
                new KeyValuePair<string, string>("StartTime", FormatTime(request.StartTimeUtc)),
                new KeyValuePair<string, string>("EndTime", FormatTime(request.EndTimeUtc)),
                new KeyValuePair<string, string>("Period", request.Period.ToString(CultureInfo.InvariantCulture))
            };
            int i = 1;
            foreach (Dimension dimension in request.Dimensions ?? new List<Dimension>())
            {
                form.Add(new KeyValuePair<string, string>("Dimensions.member." + i + ".Name", dimension.Name ?? ""));
                form.Add(new KeyValuePair<string, string>("Dimensions.member." + i + ".Value", dimension.Value ?? ""));
                i++;
            }
            i = 1;
            foreach (string statistic in request.Statistics ?? new List<string>())
            {
                form.Add(new KeyValuePair<string, string>("Statistics.member." + i, statistic));
                i++;
            }

            using (var content = new FormUrlEncodedContent(form))
            using (HttpResponseMessage response = await _http.PostAsync(Endpoint(), content, cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw ReadError(response, body);

                XDocument document = XDocument.Parse(body);
                var result = new GetMetricStatisticsResponse { HttpStatusCode = response.StatusCode };
                XElement label = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Label");
                result.Label = label?.Value;
                XElement datapoints = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Datapoints");
                if (datapoints != null)
                {
                    foreach (XElement member in datapoints.Elements().Where(e => e.Name.LocalName == "member"))
                    {
                        // Only Timestamp and Average are read from each member; the SDK also fills
                        // Sum, Minimum, Maximum, SampleCount, Unit and ExtendedStatistics from the
                        // same reply.
                        var datapoint = new Datapoint();
                        string timestamp = Child(member, "Timestamp");
                        if (timestamp != null)
                            datapoint.Timestamp = DateTime.Parse(timestamp, CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        string average = Child(member, "Average");
                        if (average != null)
                            datapoint.Average = double.Parse(average, NumberStyles.Float, CultureInfo.InvariantCulture);
                        result.Datapoints.Add(datapoint);
                    }
                }
                return result;
            }
        }

        private Uri Endpoint()
        {
            if (!string.IsNullOrEmpty(_config.ServiceURL))
                return new Uri(_config.ServiceURL);
            if (!string.IsNullOrEmpty(_config.AuthenticationRegion))
                return new Uri("https://monitoring." + _config.AuthenticationRegion + ".amazonaws.com/");
            throw new AmazonCloudWatchException("No RegionEndpoint or ServiceURL configured");
        }

        private static string FormatTime(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        private static string Child(XElement element, string localName)
        {
            return element.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
        }

        private static AmazonCloudWatchException ReadError(HttpResponseMessage response, string body)
        {
            string code = null;
            string message = null;
            try
            {
                XDocument document = XDocument.Parse(body);
                code = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Code")?.Value;
                message = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value;
            }
            catch (System.Xml.XmlException)
            {
            }
            if (string.IsNullOrEmpty(message))
                message = "CloudWatch answered " + (int)response.StatusCode + " " + response.ReasonPhrase;
            return new AmazonCloudWatchException(message, code, response.StatusCode);
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
