/*
 * Endpoint infrastructure contract for registering an agent, updating installation status,
 * installation details and config backup status, and syncing agent summaries; each comes as a
 * blocking and Task-returning pair.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.EndpointApi;

using WelleRix.Sdk.Contracts.Data.Results;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint
{
    public interface IInfrastructure
    {
        /// <summary>
        /// Only agent registration returns data, an EndpointAgentDetails in the result.
        /// </summary>
        CloudReturnResult<EndpointAgentDetails> RegisterEndpointAgent(EndpointAgentInformation endpointAgentInformation);

        Task<CloudReturnResult<EndpointAgentDetails>> RegisterEndpointAgentAsync(
                EndpointAgentInformation endpointAgentInformation);

        CloudReturnResult UpdateInstallationStatus(InstallationStatus installationStatus);

        Task<CloudReturnResult> UpdateInstallationStatusAsync(InstallationStatus installationStatus);

        CloudReturnResult UpdateInstallationDetails(EndpointManagerInstallationDetails endpointManagerInstallationDetails);

        Task<CloudReturnResult> UpdateInstallationDetailsAsync(EndpointManagerInstallationDetails endpointManagerInstallationDetails);

        CloudReturnResult UpdateConfigBackupStatus(EndpointManagerConfigBackupDetails endpointManagerConfigBackupDetails);

        Task<CloudReturnResult> UpdateConfigBackupStatusAsync(EndpointManagerConfigBackupDetails endpointManagerConfigBackupDetails);

        /// <summary>
        /// resyncAll defaults to false, but C# takes the default from the declaration the call
        /// binds to, so an implementing class may declare a different default that applies when
        /// called through the class type.
        /// </summary>
        CloudReturnResult SyncData(List<EndpointAgentSummary> endpointAgentSummaries, bool resyncAll = false);

        Task<CloudReturnResult> SyncDataAsync(List<EndpointAgentSummary> endpointAgentSummaries, bool resyncAll = false);
    }
}
