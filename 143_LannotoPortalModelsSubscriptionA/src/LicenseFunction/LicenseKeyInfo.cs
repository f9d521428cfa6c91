/*
 * Pairs a unique id string with a license key string.
 */
namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class LicenseKeyInfo
    {
        public string UniqueID { get; set; }
        public string LicenseKey { get; set; }

    }
}
