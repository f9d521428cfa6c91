/*
 * Declares tracking of BaaS account infrastructure. Accounts are added and updated as objects and
 * removed by id string. ComputeDifference turns a current BaasInfrastructure into
 * DatabaseInstructionCollection lists and sets an out changesDetected flag. SaveNewInfrastructure
 * stores a snapshot.
 */
using System.Collections.Generic;
using WelleRix.Sdk.Contracts.Data.Delta;
using WelleRix.Contracts.Dto.AgentApi.Infrastructure;
using WelleRix.Contracts.Dto.BaasApi;

namespace WelleRix.Sdk.Contracts.Interfaces.Delta;

public interface IBaasDeltaProvider
{

    void AddBaasAccounts(List<BaasAccount> baasAccounts);

    void UpdateBaasAccounts(List<BaasAccount> baasAccounts);

    void RemoveBaasAccounts(List<string> baasAccountIds);

    List<DatabaseInstructionCollection> ComputeDifference(BaasInfrastructure currentInfrastructure, out bool changesDetected);

    void SaveNewInfrastructure(BaasInfrastructure data);

    List<DatabaseInstructionCollection> ComputeResyncDatabaseInstructionCollection(BaasInfrastructure currentInfrastructure);

    BaasInfrastructure GetInfrastructure(List<BaasAccount> baasAccounts);

    void ResetDeltaProvider();
}
