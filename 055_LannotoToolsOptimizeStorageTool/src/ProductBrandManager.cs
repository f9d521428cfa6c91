using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Data.Config;
using System.Drawing;
using Lannoto.Base;
using Lannoto.Resources.Strings;
using Lannoto.Base.IO;

namespace Lannoto.Tools.OptimizeStorageTool
{
    #pragma warning disable 1591
    /// <summary>
    /// This type supplies fixed brand values for the tool's profile folder resolution. Only the
    /// properties set in the constructor hold values, and all the others stay null or false.
    /// </summary>
    internal class ProductBrandManager : IProductBrandManager
    {
        #region Properties

        /// <summary>
        /// Unique Lannoto Product id.
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// Gets or sets the brand code.
        /// </summary>
        public string BrandCode { get; set; }

        public string PerpetualLicensePublicKey { get; set; }

        public string SubscriptionLicensePublicKey { get; set; }

        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the name of the short product.
        /// </summary>
        /// <value>The name of the short product.</value>
        public string ShortProductName { get; set; }

        /// <summary>
        /// Gets or sets the name of the company.
        /// </summary>
        /// <value>The name of the company.</value>
        public string CompanyName { get; set; }

        /// <summary>
        /// Gets or sets the product logo.
        /// </summary>
        /// <value>The product logo.</value>
        public Image ProductLogo { get; set; }

        /// <summary>
        /// Gets or sets the product icon.
        /// </summary>
        /// <value>The product icon.</value>
        public Icon ProductIcon { get; set; }

        /// <summary>
        /// Gets or sets the support email.
        /// </summary>
        /// <value>The support email.</value>
        public string SupportEmail { get; set; }

        public string AllowedDomainsPrefix { get; set; }

        /// <summary>
        /// Gets or sets the website.
        /// </summary>
        /// <value>The website.</value>
        public string CompanyWebpage { get; set; }

        /// <summary>
        /// ProductWebSite is get-only and can be set only in the constructor.
        /// </summary>
        public string ProductWebSite { get; }

        /// <summary>
        /// Gets or sets the support webpage.
        /// </summary>
        /// <value>The support webpage.</value>
        public string SupportWebpage { get; set; }

        /// <summary>
        /// Gets or sets the online help webpage.
        /// </summary>
        /// <value>The online help webpage.</value>
        public string OnlineHelpWebpage { get; set; }

        public string LannotoRmmWebpage { get; set; }

        /// <summary>
        /// Gets or sets the buy now webpage.
        /// </summary>
        /// <value>The buy now webpage.</value>
        public string BuyNowWebpage { get; set; }

        /// <summary>
        /// Gets or sets the get started webpage.
        /// </summary>
        /// <value>The get started webpage.</value>
        public string GetStartedWebpage { get; set; }

        public string UninstallWebpage { get; set; }

        /// <summary>
        /// Gets or sets the name of the OffsiteServer installation folder.
        /// </summary>
        /// <value>The name of the installation folder.</value>
        public string BackupFolderNameV6 { get; set; }

        public string UiColorScheme { get; set; }

        public string BackupAgentServiceName { get; set; }

        public Image Banner { get; set; }

        public bool VmWareBetaMode { get; set; }

        public bool LannotoRmmAvailable { get; set; }

        public string BackupFolderName { get; set; }
        public string OffsiteFolderNameV6 { get; set; }

        public string BackupFolderNameV7 { get; set; }

        public string OffsiteFolderName { get; set; }

        public string OffsiteFolderNameV7 { get; set; }

        public string DedupServiceFolderName { get; set; }

        /// <summary>
        /// Gets or sets the name of the general agent service display.
        /// </summary>
        /// <value>The name of the service display.</value>
        public string BackupAgentDisplayName { get; set; }

        /// <summary>
        /// Folder where for storing all configuration settings. 
        /// </summary>
        /// <value>The name of the aos 2.0 folder</value>
        public string AosFolderName { get; set; }

        public string ProfileFolderName { get; set; }

        public string ProfileFolderV4Name { get; set; }

        #endregion
        #pragma warning restore 1591
        #region Constructor

        /// <summary>
        /// ProfileFolderName and AosFolderName are given the same folder name, so both resolve to
        /// the same profile location.
        /// </summary>
        public ProductBrandManager()
        {
            ProductCode = "LannotoOffsiteServer";
            // BrandCode is set to an empty string rather than left null.
            BrandCode = "";
            CompanyName = "Lannoto";
            ProductName = "Lannoto Offsite Server";
            ShortProductName = "Lannoto Offsite Server";
            ProfileFolderName = "LannotoOffsiteServerProfile";
            AosFolderName = "LannotoOffsiteServerProfile";
            SupportEmail = "support@vendor.example";
            ProductWebSite = "www.vendor.example";
            DedupServiceFolderName = "LannotoDedupServiceProfile";
            // OffsiteFolderNameV7 is the only versioned folder name that is set. The V6 and
            // unversioned folder names stay null.
            OffsiteFolderNameV7 = "LannotoV7S";
        }

        #endregion
    }
}
