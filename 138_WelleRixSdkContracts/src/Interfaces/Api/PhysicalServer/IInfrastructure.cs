namespace WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer
{
    using WelleRix.Contracts.Dto.Enums.Common;
    using WelleRix.Contracts.Dto.PhysicalServerApi;
    using WelleRix.Contracts.Dto.PhysicalServerSdk;
    using Data.Results;
    using System.Threading.Tasks;

    /// <summary>
    /// Physical Server API - Infrastructure SDK common interface
    /// </summary>
    public interface IInfrastructure
    {
        /// <summary>
        /// Update the installation status async
        /// </summary>
        /// <param name="installationStatus">The status async</param>
        /// <returns>CloudReturnResult API call result object</returns>
        CloudReturnResult UpdateInstallationStatus(InstallationStatus installationStatus);

        /// <summary>
        /// Update the installation status async
        /// </summary>
        /// <param name="installationStatus">The status async</param>
        /// <returns>CloudReturnResult API call result object</returns>
        Task<CloudReturnResult> UpdateInstallationStatusAsync(InstallationStatus installationStatus);

        /// <summary>
        /// Update the installation configuration async
        /// </summary>
        /// <param name="physicalServerInstallationDetails">The configuration</param>
        /// <returns>CloudReturnResult API call result object</returns>
        CloudReturnResult UpdateInstallationDetails(PhysicalServerInstallationDetails physicalServerInstallationDetails);

        /// <summary>
        /// Update the installation configuration async
        /// </summary>
        /// <param name="physicalServerInstallationDetails">The configuration</param>
        /// <returns>CloudReturnResult API call result object</returns>
        Task<CloudReturnResult> UpdateInstallationDetailsAsync(PhysicalServerInstallationDetails physicalServerInstallationDetails);

        /// <summary>
        /// Sync the physical server summary data with the cloud
        /// </summary>
        /// <param name="physicalServerSummary">Physical server summary</param>
        /// <param name="resyncAll">Whether to resync everything</param>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        CloudReturnResult SyncData(PhysicalServerSummary physicalServerSummary, bool resyncAll = false);

        /// <summary>
        /// Sync the physical server summary data with the cloud
        /// </summary>
        /// <param name="physicalServerSummary">Physical server summary</param>
        /// <param name="resyncAll">Whether to resync everything</param>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        Task<CloudReturnResult> SyncDataAsync(PhysicalServerSummary physicalServerSummary, bool resyncAll = false);
    }
}
