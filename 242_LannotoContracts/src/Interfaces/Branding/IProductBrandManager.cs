/*
 * Declares the brand-specific settings as read-write properties: brand and product codes, public
 * keys for perpetual and subscription licenses, product and company names, support email and web
 * pages, several folder names, the backup agent's display and service names, and logo, icon and
 * banner images.
 */
using System.Drawing;
// ReSharper disable InconsistentNaming

namespace Lannoto.Contracts.Interfaces.Branding
{
    // ReSharper disable once InconsistentNaming
    public interface IProductBrandManager
    {
        string BrandCode { get; set; }
        string ProductCode { get; set; }

        string PerpetualLicensePublicKey { get; set; }
        string SubscriptionLicensePublicKey { get; set; }

        string ProductName { get; set; }
        string ShortProductName { get; set; }
        string CompanyName { get; set; }
        
        /// <summary>
        /// Image and Icon are System.Drawing types that implement IDisposable.
        /// </summary>
        Image ProductLogo { get; set; }
        Icon ProductIcon { get; set; }

        string SupportEmail { get; set; }

        string AllowedDomainsPrefix { get; set; }

        string CompanyWebpage { get; set; }

        string SupportWebpage { get; set; }

        string OnlineHelpWebpage { get; set; }
        string LannotoRmmWebpage { get; set; }

        string BuyNowWebpage { get; set; }

        string GetStartedWebpage { get; set; }

        string UninstallWebpage { get; set; }

        string BackupFolderName { get; set; }
        string OffsiteFolderName { get; set; }

        string AosFolderName { get; set; }
        string ProfileFolderName { get; set; }

        string DedupServiceFolderName { get; set; }

        string BackupAgentDisplayName { get; set; }
        string BackupAgentServiceName { get; set; }

        Image Banner { get; set; }
    }
}
