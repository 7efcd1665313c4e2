using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;

namespace priteZaCommon.Helpers
{
    /// <summary>
    /// Tests credentials for the cloud providers' management APIs (Azure, AWS). The endpoints
    /// come from the service's settings.
    /// </summary>
    public static class CloudAccessHelper
    {
        /// <summary>
        /// The Microsoft Entra authority that issues Azure tokens (setting AzureAuthorityHost).
        /// </summary>
        public static string AzureAuthorityHost { get; set; }

        /// <summary>
        /// The scope of the Azure management API's tokens (setting AzureManagementScope).
        /// </summary>
        public static string AzureManagementScope { get; set; }

        /// <summary>
        /// True when a token can be obtained for the Azure management API with the service
        /// principal's credentials; a refusal or an unreachable authority throws.
        /// </summary>
        public static async Task<bool> TestAzureConnectionAsync(string azureClientId, string azureClientSecret, string azureTenantId)
        {
            var credential = new ClientSecretCredential(azureTenantId, azureClientId, azureClientSecret,
                new ClientSecretCredentialOptions { AuthorityHost = new Uri(AzureAuthorityHost) });
            var token = await credential.GetTokenAsync(new TokenRequestContext(new[] { AzureManagementScope }), CancellationToken.None);
            return !string.IsNullOrEmpty(token.Token);
        }

        /// <summary>
        /// True when the AWS access key can read CloudWatch metrics in the region.
        /// </summary>
        public static async Task<bool> TestAWSConnectionAsync(string awsKey, string awsSecret, string awsRegion)
        {
            using (var client = priteZaCommon.Model.AWS.AWSMetricMonitor.CreateClient(awsKey, awsSecret, awsRegion, AWSServiceUrl))
            {
                await client.GetMetricStatisticsAsync(priteZaCommon.Model.AWS.AWSMetricMonitor.CpuRequest(null, DateTime.UtcNow)).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// The CloudWatch endpoint that TestAWSConnectionAsync calls (the service's AWSServiceUrl
        /// setting); when empty, the region's AWS endpoint.
        /// </summary>
        public static string AWSServiceUrl { get; set; }
    }
}
