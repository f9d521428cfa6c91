/*
 * The request names a subscription license key, an agent id and an IP address string; the response
 * returns a key with an AutoRenew flag.
 */
namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class ToggleAutoRenewRequest
    {
        public string SubscriptionLicenseKey { get; set; }
        public string AgentId { get; set; }
        public string IpAddress { get; set; }
    }

    public class ToggleAutoRenewResponse
    {
        public string SubscriptionLicenseKey { get; set; }
        public bool AutoRenew { get; set; }
    }
}
