/*
 * Copies the branding values exposed by an IProductBrandManager into a ProductBrandManagerBrief,
 * each to the property of the same name.
 */
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Branding;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class ProductBrandManagerMapper
    {
        /// <summary>
        /// A null manager throws NullReferenceException on the first property read. Every field
        /// comes from the manager except LannotoRmmAvailable and VmWareEnabled, which are set to
        /// true for any input, so nothing in the manager can turn them off through this mapper.
        /// </summary>
        public static ProductBrandManagerBrief Map(IProductBrandManager productBrandManager)
        {
            return new ProductBrandManagerBrief
            {
                AllowedDomainsPrefix = productBrandManager.AllowedDomainsPrefix,
                BackupFolderName = productBrandManager.BackupFolderName,
                BrandCode = productBrandManager.BrandCode,
                BuyNowWebpage = productBrandManager.BuyNowWebpage,
                CompanyName = productBrandManager.CompanyName,
                CompanyWebpage = productBrandManager.CompanyWebpage,
                GetStartedWebpage = productBrandManager.GetStartedWebpage,
                OnlineHelpWebpage = productBrandManager.OnlineHelpWebpage,
                ProductCode = productBrandManager.ProductCode,
                ProductName = productBrandManager.ProductName,
                PerpetualLicensePublicKey = productBrandManager.PerpetualLicensePublicKey,
                SubscriptionLicensePublicKey = productBrandManager.SubscriptionLicensePublicKey,
                ProfileFolderName = productBrandManager.ProfileFolderName,
                ShortProductName = productBrandManager.ShortProductName,
                SupportEmail = productBrandManager.SupportEmail,
                SupportWebpage = productBrandManager.SupportWebpage,
                UninstallWebpage = productBrandManager.UninstallWebpage,
                LannotoRmmWebpage = productBrandManager.LannotoRmmWebpage,
                LannotoRmmAvailable = true,
                VmWareEnabled = true
            };
        }
    }

}
