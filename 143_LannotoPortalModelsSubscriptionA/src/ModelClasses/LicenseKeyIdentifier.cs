/*
 * Plain data holder pairing a unique ID with a license edition, without validation.
 */
namespace Lannoto.PortalModels.SubscriptionApi.ModelClasses
{
    public class LicenseKeyIdentifier
    {
        public string UniqueID { get; set; }
        public string LicenseEdition { get; set; }
    }
}
