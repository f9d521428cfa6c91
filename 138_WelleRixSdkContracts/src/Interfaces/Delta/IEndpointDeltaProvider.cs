/*
 * Declares the endpoint delta provider. It builds an EndpointInfrastructure from agent summaries
 * and turns a current snapshot into DatabaseInstructionCollection lists, either with a
 * changesDetected flag or as a full resync set. It also saves a snapshot and resets.
 */
using System.Collections.Generic;
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Sdk.Contracts.Interfaces.Delta
{
    public interface IEndpointDeltaProvider
    {
        List<DatabaseInstructionCollection> ComputeDifference(EndpointInfrastructure currentInfrastructure, out bool changesDetected);

        List<DatabaseInstructionCollection> ComputeResyncDatabaseInstructionCollection(EndpointInfrastructure currentInfrastructure);

        EndpointInfrastructure GetInfrastructure(List<EndpointAgentSummary> endpointAgentSummaries);

        void SaveNewInfrastructure(EndpointInfrastructure data);

        void ResetDeltaProvider();
    }
}
