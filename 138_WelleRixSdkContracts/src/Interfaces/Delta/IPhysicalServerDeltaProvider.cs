/*
 * Declares the physical server delta provider. Unlike the endpoint and BaaS ones, its
 * GetInfrastructure takes a single PhysicalServerSummary rather than a list. ComputeDifference
 * reports changesDetected through an out parameter.
 */
using System.Collections.Generic;
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace WelleRix.Sdk.Contracts.Interfaces.Delta
{
    public interface IPhysicalServerDeltaProvider
    {
        List<DatabaseInstructionCollection> ComputeDifference(PhysicalServerInfrastructure currentInfrastructure, out bool changesDetected);

        void SaveNewInfrastructure(PhysicalServerInfrastructure data);

        List<DatabaseInstructionCollection> ComputeResyncDatabaseInstructionCollection(PhysicalServerInfrastructure currentInfrastructure);

        PhysicalServerInfrastructure GetInfrastructure(PhysicalServerSummary physicalServerSummary);

        void ResetDeltaProvider();
    }
}
