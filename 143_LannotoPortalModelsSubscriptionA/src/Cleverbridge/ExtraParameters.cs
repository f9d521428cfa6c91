/*
 * Gathers constant query-parameter names, all prefixed x-, for keys such as those in
 * CleverbridgeUrlParameter.
 */
namespace Lannoto.PortalModels.SubscriptionApi.Cleverbridge
{
    public class ExtraParameters
    {
        /// <summary>
        /// Being const, each value is copied into callers at compile time, so changing one needs
        /// them rebuilt.
        /// </summary>
        public const string PurchaseReferenceId = "x-purchaseid";
        public const string PartnerCustomerId = "x-partner-id";
        public const string EnduserCustomerId = "x-enduser-id";
        public const string LicenseId = "x-license-id";
        public const string ExpiresOn = "x-expireson";
        public const string Ref = "x-ref";
        public const string Sub = "x-sub";
        public const string FromCMC = "x-fromCMC";
        public const string UpgradeToSharePoint_EU = "x-UpgradeToSharePoint-EU";
        public const string UserType = "x-usertype";
    }
}
