/*
 * Holds fixed branding for the offsite server: the constructor fills codes, names, folder names
 * and service names with constants, and every other property stays null until set. ProductWebSite
 * alone is read-only. Path builders read folder names from it, e.g.
 * BackupPathProviderV7.RootOffsiteFolderName returns OffsiteFolderName.
 */
using System.Drawing;

using Lannoto.Contracts.Interfaces.Branding;

namespace Lannoto.Providers.PathBuilders
{
    public class OffsiteServerProductBrandManager : IProductBrandManager
    {
        #region IProductBrandInfo Members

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
        public string DedupServiceFolderName { get; set; }
        public string AosFolderName { get; set; }
        public string ProfileFolderName { get; set; }
        /// <summary>
        /// Unlike every other member, this cannot be overridden after construction.
        /// </summary>
        public string ProductWebSite
        {
            get { return "www.vendor.example"; }
        }
        public string BackupAgentDisplayName { get; set; }
        public string BackupAgentServiceName { get; set; }
        public Image Banner { get; set; }
        #endregion

        /// <summary>
        /// Product constructor
        /// </summary>
        public OffsiteServerProductBrandManager()
        {
            // ProductCode, ProfileFolderName and AosFolderName share one value, so profile and AOS
            // folders get the same name.
            ProductCode = "OffsiteBackupServer";
            // BrandCode is empty rather than null.
            BrandCode = "";
            CompanyName = "Vellarel";
            ProductName = "Offsite Backup Server";
            ShortProductName = "Offsite Backup Server";
            ProfileFolderName = "OffsiteBackupServer";
            AosFolderName = "OffsiteBackupServer";
            SupportEmail = "support@vendor.example";
			// A relative path of two segments, so anything combining it creates a nested folder.
			DedupServiceFolderName = "StoreService\\DedupService";
            // Empty, so RootOffsiteFolderName yields an empty string with this manager.
            OffsiteFolderName = "";
            BackupAgentDisplayName = "Vellarel Offsite Backup Server";
            BackupAgentServiceName = "Vellarel.VMBackup.OffsiteBackupServer";
        }
    }
}
