/*
 * Branding settings for the product. They include brand and product codes, a public key, names,
 * contact and web page strings, a UI color scheme, folder names and two feature-related flags with
 * one more page string.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ProductBrandManagerBrief
    {
        [DataMember]
        public string BrandCode { get; set; }

        [DataMember]
        public string ProductCode { get; set; }

        /// <summary>
        /// Held as a plain string; this class does not parse or check it.
        /// </summary>
        [DataMember]
        public string ProductPublicKey { get; set; }

        [DataMember]
        public string ProductName { get; set; }

        [DataMember]
        public string ShortProductName { get; set; }

        [DataMember]
        public string CompanyName { get; set; }

        [DataMember]
        public string SupportEmail { get; set; }

        /// <summary>
        /// A single string; this class defines no format for how prefixes are separated.
        /// </summary>
        [DataMember]
        public string AllowedDomainsPrefix { get; set; }

        [DataMember]
        public string CompanyWebpage { get; set; }

        [DataMember]
        public string SupportWebpage { get; set; }

        [DataMember]
        public string OnlineHelpWebpage { get; set; }

        [DataMember]
        public string BuyNowWebpage { get; set; }

        [DataMember]
        public string GetStartedWebpage { get; set; }

        [DataMember]
        public string UninstallWebpage { get; set; }

        /// <summary>
        /// The color scheme and the folder names are plain strings with no defaults, so each is
        /// null until set.
        /// </summary>
        [DataMember]
        public string UiColorScheme { get; set; }

        [DataMember]
        public string BackupFolderName { get; set; }

        [DataMember]
        public string ProfileFolderName { get; set; }

        /// <summary>
        /// VmWareEnabled and LannotoRmmAvailable are the only bools here, and both stay false
        /// unless assigned.
        /// </summary>
        [DataMember]
        public bool VmWareEnabled { get; set; }

        [DataMember]
        public bool LannotoRmmAvailable { get; set; }

        /// <summary>
        /// Paired with the flag above it, but nothing here requires the page to be set when the
        /// flag is true.
        /// </summary>
        [DataMember]
        public string LannotoRmmWebpage { get; set; }
    }
}
