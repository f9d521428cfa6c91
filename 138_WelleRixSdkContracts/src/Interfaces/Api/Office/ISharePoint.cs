namespace WelleRix.Sdk.Contracts.Interfaces.Api.Office
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.Office.General;
    using WelleRix.Contracts.Dto.Office.Operation;
    using WelleRix.Contracts.Dto.OfficeApi.Alert;
    using Data.Results;

    /// <summary>
    /// Office engine api SharePoint SDK common interface
    /// </summary>
    public interface ISharePoint
    {
        /// <summary>
        /// Sends an async site restore result request
        /// </summary>
        /// <param name="restoreResults">The results</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportSiteRestoreResult(List<SharePointObjectRestoreResult> restoreResults);

        /// <summary>
        /// Sends an async site restore result request
        /// </summary>
        /// <param name="restoreResults">The results</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportSiteResultAsync(List<SharePointObjectRestoreResult> restoreResults);

        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="resultAlerts">The alerts</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult RaiseSiteAlert(List<SharePointObjectResultAlertBrief> resultAlerts);

        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="resultAlerts">The alerts</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> RaiseSiteAlertAsync(List<SharePointObjectResultAlertBrief> resultAlerts);

        /// <summary>
        /// Sends an async discovery request
        /// </summary>
        /// <param name="tenants">The site discovery parameters</param>
        /// <returns>CloudReturnResult object to maintain an object return type for the web job</returns>
        CloudReturnResult SiteDiscovered(List<SharePointSiteDiscoveryParameters> tenants);

        /// <summary>
        /// Sends an async discovery request
        /// </summary>
        /// <param name="tenants">The site discovery parameters</param>
        /// <returns>CloudReturnResult object to maintain an object return type for the web job</returns>
        Task<CloudReturnResult> SiteDiscoveredAsync(List<SharePointSiteDiscoveryParameters> tenants);
    }
}
