/*
 * Declares VM backup infrastructure calls as blocking and Task-returning pairs. They report an
 * InstallationStatus, fetch a list of RefreshOffsiteLocationDetails, and send sync errors.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.AgentApi.SyncError;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.VmBackup
{
    public interface IInfrastructure
    {
        CloudReturnResult UpdateInstallationStatus(InstallationStatus installationStatus);

        Task<CloudReturnResult> UpdateInstallationStatusAsync(InstallationStatus installationStatus);

        CloudReturnResult<List<RefreshOffsiteLocationDetails>> RefreshOffsiteLocationDetails();

        Task<CloudReturnResult<List<RefreshOffsiteLocationDetails>>> RefreshOffsiteLocationDetailsAsync();

        /// <summary>
        /// Takes a whole list, so several AgentSyncErrorInformation entries go out in one call, and
        /// the result carries no payload.
        /// </summary>
        CloudReturnResult AddSyncError(List<AgentSyncErrorInformation> agentSyncErrorInformationList);

        Task<CloudReturnResult> AddSyncErrorAsync(List<AgentSyncErrorInformation> agentSyncErrorInformationList);
    }
}
