/*
 * Plain data holder pairing a unique ID with a license key string, without validation.
 */
namespace Lannoto.PortalModels.SubscriptionApi.ModelClasses
{
    public class LicenseKeyInfo
    {
        public string UniqueID { get; set; }
        public string LicenseKey { get; set; }
    }
}
