/*
 * Builds a UI brief from an IProductBrandManager by copying its branding strings, web page
 * addresses, folder names and license public keys, plus two feature flags that are fixed.
 */
using Lannoto.Store.Contracts;
using Lannoto.Contracts.Interfaces.Branding;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ProductBrandManagerMapper
    {
        public static Interface.Dto.ProductBrandManagerBrief Map(IProductBrandManager productBrandManager)
        {
            // A null manager throws NullReferenceException, because nothing checks it.
            // LannotoRmmAvailable and VmWareEnabled are always true here, whatever the manager
            // reports; every other field is copied unchanged.
            return new Interface.Dto.ProductBrandManagerBrief()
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
