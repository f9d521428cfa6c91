/*
 * Baas settings contract for syncing, adding, updating and deleting accounts and for updating
 * offsite server details; each comes as a blocking and a Task-returning call with a plain
 * CloudReturnResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.BaasApi;

using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Baas
{
    public interface ISetting
    {
        /// <summary>
        /// resyncAll has no default here, unlike the endpoint SyncData, so callers must pass it.
        /// </summary>
        CloudReturnResult SyncData(List<BaasAccount> baasAccounts, bool resyncAll);

        Task<CloudReturnResult> SyncDataAsync(List<BaasAccount> baasAccounts, bool resyncAll);

        CloudReturnResult UpdateOffsiteServerDetails(OffsiteServerDetails offsiteServerDetails);

        Task<CloudReturnResult> UpdateOffsiteServerDetailsAsync(OffsiteServerDetails offsiteServerDetails);

        CloudReturnResult AddAccounts(List<BaasAccount> accountList);

        Task<CloudReturnResult> AddAccountsAsync(List<BaasAccount> accountList);

        CloudReturnResult UpdateAccounts(List<BaasAccount> accountList);

        Task<CloudReturnResult> UpdateAccountsAsync(List<BaasAccount> accountList);

        /// <summary>
        /// Deletion takes account id strings, not BaasAccount objects.
        /// </summary>
        CloudReturnResult DeleteAccounts(List<string> accountIds);

        Task<CloudReturnResult> DeleteAccountsAsync(List<string> accountIds);
    }
}
