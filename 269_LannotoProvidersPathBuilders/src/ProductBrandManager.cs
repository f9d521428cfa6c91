/*
 * Holds the product's branding: names, codes, license public keys, web pages, images and folder
 * names used when building paths. Every property has a public setter, so values can be replaced
 * after construction. The constructor fills them from ProductBrandManagerResources only when
 * brandCode is null or empty; BackupPathProviderV7, for example, takes its RootFolderName from
 * BackupFolderName.
 */
using System.Drawing;

using Lannoto.Contracts.Interfaces.Branding;

namespace Lannoto.Providers.PathBuilders
{
    public class ProductBrandManager : IProductBrandManager
    {
        /// <summary>
        /// Settable, so code reading the brand after construction sees whatever was last assigned.
        /// </summary>
        public string BrandCode { get; set; }
        public string ProductCode { get; set; }
        public string PerpetualLicensePublicKey { get; set; }
        public string SubscriptionLicensePublicKey { get; set; }
        public string ProductName { get; set; }
        public string ShortProductName { get; set; }
        public string CompanyName { get; set; }
        public Image ProductLogo { get; set; }
        public Icon ProductIcon { get; set; }
        public string SupportEmail { get; set; }
        public string AllowedDomainsPrefix { get; set; }
        public string CompanyWebpage { get; set; }
        public string SupportWebpage { get; set; }
        public string OnlineHelpWebpage { get; set; }
        public string LannotoRmmWebpage { get; set; }
        public string BuyNowWebpage { get; set; }
        public string GetStartedWebpage { get; set; }
        public string UninstallWebpage { get; set; }
        public string BackupFolderName { get; set; }
        public string OffsiteFolderName { get; set; }
        public string AosFolderName { get; set; }
        public string ProfileFolderName { get; set; }
        public string BackupAgentDisplayName { get; set; }
        public string BackupAgentServiceName { get; set; }
		public string DedupServiceFolderName { get; set; }
        public Image Banner { get; set; }

        /// <summary>
        /// A non-empty brandCode is not stored and assigns nothing, so every property, BrandCode
        /// included, stays null.
        /// </summary>
        public ProductBrandManager(string brandCode = "")
        {
            //use default brand
            if (string.IsNullOrEmpty(brandCode))
            {
                BrandCode = ProductBrandManagerResources.BrandCode;
                ProductCode = ProductBrandManagerResources.ProductCode;
                ProductName = ProductBrandManagerResources.ProductName;
                ShortProductName = ProductBrandManagerResources.ShortProductName;
                CompanyName = ProductBrandManagerResources.CompanyName;
                // Images are taken from resources along with the text values.
                ProductLogo = ProductBrandManagerResources.ProductLogo;
                ProductIcon = ProductBrandManagerResources.ProductIcon;
                SupportEmail = ProductBrandManagerResources.SupportEmail;
                AllowedDomainsPrefix = ProductBrandManagerResources.AllowedDomainsPrefix;
                CompanyWebpage = ProductBrandManagerResources.CompanyWebpage;
                SupportWebpage = ProductBrandManagerResources.SupportWebpage;
                OnlineHelpWebpage = ProductBrandManagerResources.OnlineHelpWebpage;
                BuyNowWebpage = ProductBrandManagerResources.BuyNowWebpage;
                GetStartedWebpage = ProductBrandManagerResources.GetStartedWebpage;
                UninstallWebpage = ProductBrandManagerResources.UninstallWebpage;
                // These folder names feed path building, so changing them moves where backups,
                // offsite data and profiles are looked for.
                BackupFolderName = ProductBrandManagerResources.BackupFolderName;
                OffsiteFolderName = ProductBrandManagerResources.OffsiteFolderName;
                ProfileFolderName = ProductBrandManagerResources.ProfileFolderName;
				DedupServiceFolderName = ProductBrandManagerResources.DedupServiceFolderName;
                AosFolderName = ProductBrandManagerResources.AosFolderName;
                // The license public keys come from resources too, so a brand-specific build
                // supplies its own.
                PerpetualLicensePublicKey = ProductBrandManagerResources.PerpetualLicensePublicKey;
                SubscriptionLicensePublicKey = ProductBrandManagerResources.SubscriptionLicensePublicKey;
                LannotoRmmWebpage = ProductBrandManagerResources.LannotoRmmWebpage;
				DedupServiceFolderName = ProductBrandManagerResources.DedupServiceFolderName;
                BackupAgentDisplayName = ProductBrandManagerResources.BackupAgentDisplayName;
                BackupAgentServiceName = ProductBrandManagerResources.BackupAgentServiceName;
                // Banner is the last value set; nothing else is initialised when the default
                // branch is skipped.
                Banner = ProductBrandManagerResources.Banner;
            }
        }
    }
}
