/*
 * Request carrying the subscription license key for which upgrade links are asked.
 */
namespace Lannoto.PortalModels.SubscriptionApi.CartFunction
{
    public class GetUpgradeLinksRequest
    {
        public string SubscriptionLicenseKey { get; set; }
    }
}
