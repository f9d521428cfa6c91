namespace WelleRix.Sdk.Contracts.Interfaces.Api.Office
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.Office.General;
    using WelleRix.Contracts.Dto.Office.Operation;
    using WelleRix.Contracts.Dto.OfficeApi.Alert;
    using Data.Results;

    /// <summary>
    /// Office engine api engine api SDK common interface
    /// </summary>
    public interface IOneDrive
    {
        /// <summary>
        /// Sends an async account restore result request
        /// </summary>
        /// <param name="restoreResults">The results</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportAccountRestoreResult(List<SharePointObjectRestoreResult> restoreResults);

        /// <summary>
        /// Sends an async account restore result request
        /// </summary>
        /// <param name="restoreResults">The results</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportAccountResultAsync(List<SharePointObjectRestoreResult> restoreResults);

        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="resultAlerts">The alerts</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult RaiseAccountAlert(List<SharePointObjectResultAlertBrief> resultAlerts);

        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="resultAlerts">The alerts</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> RaiseAccountAlertAsync(List<SharePointObjectResultAlertBrief> resultAlerts);

        /// <summary>
        /// Sends an async discovery request
        /// </summary>
        /// <param name="tenants">The user discovery parameters</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult AccountDiscovered(List<OneDriveAccountDiscoveryParameters> tenants);

        /// <summary>
        /// Sends an async discovery request
        /// </summary>
        /// <param name="tenants">The user discovery parameters</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> AccountDiscoveredAsync(List<OneDriveAccountDiscoveryParameters> tenants);
    }
}
