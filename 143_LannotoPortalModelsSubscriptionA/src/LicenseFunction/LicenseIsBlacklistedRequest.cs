/*
 * The request sends a subscription license key; the response returns a key with an IsBlacklisted
 * flag.
 */
namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class LicenseIsBlacklistedRequest
    {
        public string SubscriptionLicenseKey { get; set; }
    }

    public class LicenseIsBlacklistedResponse
    {
        public string SubscriptionLicenseKey { get; set; }

        public bool IsBlacklisted { get; set; }
    }
}
