/*
 * Copies the branding settings of an IProductBrandManager into a ProductBrandManagerBrief, field
 * by field, with no conversion.
 */
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    public static class ProductBrandManagerMapper
    {
        /// <summary>
        /// All but one property copies the field of the same name. The exception is VmWareEnabled,
        /// which is filled from VmWareBetaMode, so the brief's flag reflects the beta-mode setting.
        /// A null manager throws a NullReferenceException on the first property read.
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
                ProductPublicKey = productBrandManager.ProductPublicKey,
                ProfileFolderName = productBrandManager.ProfileFolderName,
                ShortProductName = productBrandManager.ShortProductName,
                SupportEmail = productBrandManager.SupportEmail,
                SupportWebpage = productBrandManager.SupportWebpage,
                UiColorScheme = productBrandManager.UiColorScheme,
                UninstallWebpage = productBrandManager.UninstallWebpage,
                VmWareEnabled = productBrandManager.VmWareBetaMode,
                LannotoRmmWebpage = productBrandManager.LannotoRmmWebpage
            };
        }
    }
}
