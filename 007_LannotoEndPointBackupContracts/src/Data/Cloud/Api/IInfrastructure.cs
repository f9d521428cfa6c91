/*
 * Infrastructure calls that report config backup status with a failure reason, update installation
 * details, sync endpoint agent summaries (optionally all of them) and register an endpoint agent.
 */
using System.Collections.Generic;
using WelleRix.Contracts.Dto.EndpointApi;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud.Api
{
    public interface IInfrastructure
    {
        bool UpdateConfigBackupStatus(bool success, FailedConfigBackupReason reason);
        void UpdateInstallationDetails(bool configBackupSet, bool hasBackupPolicy);
        bool SyncData(List<EndpointAgentSummary> endpointAgentSummaryList, bool resyncAll = false);
        EndpointAgentDetailsBrief RegisterEndpointAgent(EndpointDiscoveryInfo endpointDiscoveryDetails);
    }
}
