using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// Branding values sent to the console. Every field is a string or flag copied from the brand
    /// settings.
    /// </summary>
    [DataContract]
    public class ProductBrandManagerBrief
    {
        //
        // Summary:
        //     Code of the currently active brand. Governs product name, logo, website URL
        //     and support e-mail address.
        [DataMember]
        public string BrandCode { get; set; }

        //
        // Summary:
        //     Code of the product as Lannoto products
        [DataMember]
        public string ProductCode { get; set; }

        //
        // Summary:
        //     Empty (hashed) public RSA key stored as blob This uniquely identifies the product/archetype/brand
        //     Setting this to something that doesn't match any goes back to the default product (VMB, Standard)
        [DataMember]
        public string PerpetualLicensePublicKey { get; set; }

        //
        // Summary:
        //     Empty (hashed) public RSA key stored as blob This uniquely identifies the product/archetype/brand
        //     Setting this to something that doesn't match any goes back to the default product (VMB, Standard)
        [DataMember]
        public string SubscriptionLicensePublicKey { get; set; }

        //
        // Summary:
        //     Variant title. Used in dependency injection container registrations
        [DataMember]
        public string ProductName { get; set; }

        //
        // Summary:
        //     Renamed the "short title" to the "short name" Branding should not know about
        //     the server/agent/portal distinction
        [DataMember]
        public string ShortProductName { get; set; }

        //
        // Summary:
        //     Used for OS uninstall registry entry, local folders and assembly versioning
        [DataMember]
        public string CompanyName { get; set; }

        //
        // Summary:
        //     Archetype-specific support e-mail address
        [DataMember]
        public string SupportEmail { get; set; }

        //
        // Summary:
        //     Limits what AGENT SYSTEM accounts can log in to the server/portal UIs (valid
        //     users need to be members of a special security group) Used when authenticating
        //     the special agent-to-server system account
        [DataMember]
        public string AllowedDomainsPrefix { get; set; }

        //
        // Summary:
        //     Corporate website URL
        [DataMember]
        public string CompanyWebpage { get; set; }

        //
        // Summary:
        //     Support webpage URL
        [DataMember]
        public string SupportWebpage { get; set; }

        //
        // Summary:
        //     Online help webpage URL
        [DataMember]
        public string OnlineHelpWebpage { get; set; }

        //
        // Summary:
        //     Buy Now webpage URL
        [DataMember]
        public string BuyNowWebpage { get; set; }

        //
        // Summary:
        //     Get Started webpage URL
        [DataMember]
        public string GetStartedWebpage { get; set; }

        //
        // Summary:
        //     Uninstall webpage URL
        [DataMember]
        public string UninstallWebpage { get; set; }

        //
        // Summary:
        //     Product's backup filename extension
        [DataMember]
        public string BackupFolderName { get; set; }

        //
        // Summary:
        //     Product's machine profile filename extension
        [DataMember]
        public string ProfileFolderName { get; set; }

        /// <summary>
        /// VmWareEnabled and LannotoRmmAvailable are feature flags carried with the branding.
        /// </summary>
        [DataMember]
        public bool VmWareEnabled { get; set; }

        [DataMember]
        public bool LannotoRmmAvailable { get; set; }

        /// <summary>
        /// Web address used together with LannotoRmmAvailable; it may be null when that flag is
        /// false.
        /// </summary>
        [DataMember]
        public string LannotoRmmWebpage { get; set; }
    }
}
