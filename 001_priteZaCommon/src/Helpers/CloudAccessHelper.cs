using System;
using System.Threading.Tasks;

namespace priteZaCommon.Helpers
{
    /// <summary>
    /// Tests credentials for the cloud providers' management APIs (Azure, AWS). The endpoints
    /// come from the service's settings.
    /// </summary>
    public static class CloudAccessHelper
    {
        /// <summary>
        /// True when a token can be obtained for the Azure management API with the service
        /// principal's credentials.
        /// </summary>
        public static Task<bool> TestAzureConnectionAsync(string azureClientId, string azureClientSecret, string azureTenantId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True when the AWS access key can read CloudWatch metrics in the region.
        /// </summary>
        public static Task<bool> TestAWSConnectionAsync(string awsKey, string awsSecret, string awsRegion)
        {
            throw new NotImplementedException();
        }
    }
}
