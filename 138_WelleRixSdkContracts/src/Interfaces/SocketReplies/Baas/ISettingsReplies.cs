/*
 * Declares the Baas account and settings reply contract. Every operation appears as a synchronous
 * CloudReturnResult method paired with a Task<CloudReturnResult> async version that takes
 * identical parameters. Each method takes the InstructionContext first; what follows varies
 * between account lists, id lists, single flags, plain strings or nothing at all. The interface
 * sets no call order between operations, and an implementer must provide all twenty members.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.BaasApi;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.InstructionResponses;

namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Baas
{
    public interface ISettingsReplies
    {
        /// <summary>
        /// Takes a List of BaasAccount, so one reply can cover several accounts, and the signature
        /// does not rule out an empty list.
        /// </summary>
        CloudReturnResult ReplyToAddAccount(
            InstructionContext instructionContext,
            List<BaasAccount> baasAccounts);

        Task<CloudReturnResult> ReplyToAddAccountAsync(
            InstructionContext instructionContext,
            List<BaasAccount> baasAccounts);

        CloudReturnResult ReplyToUpdateAccount(
            InstructionContext instructionContext, 
            List<BaasAccount> baasAccounts);

        Task<CloudReturnResult> ReplyToUpdateAccountAsync(
            InstructionContext instructionContext, 
            List<BaasAccount> baasAccounts);

        /// <summary>
        /// Identifies the deleted accounts only by string ids, not by full BaasAccount objects.
        /// </summary>
        CloudReturnResult ReplyToDeleteAccount(
            InstructionContext instructionContext, 
            List<string> accountIds);

        Task<CloudReturnResult> ReplyToDeleteAccountAsync(
            InstructionContext instructionContext, 
            List<string> accountIds);

        CloudReturnResult ReplyToSetAccountAccess(
            InstructionContext instructionContext, 
            AccountAccessInfo accountAccessInfo);

        Task<CloudReturnResult> ReplyToSetAccountAccessAsync(
            InstructionContext instructionContext, 
            AccountAccessInfo accountAccessInfo);

        /// <summary>
        /// All three arguments are strings, so swapping accountId, publicKey and password at a call
        /// site still compiles; callers must pass them in this declared order.
        /// </summary>
        CloudReturnResult ReplyToForwardPassword(
            InstructionContext instructionContext, 
            string accountId, 
            string publicKey, 
            string password);

        Task<CloudReturnResult> ReplyToForwardPasswordAsync(
            InstructionContext instructionContext, 
            string accountId, 
            string publicKey, 
            string password);

        /// <summary>
        /// Takes nothing but the context, so this reply has no payload of its own.
        /// </summary>
        CloudReturnResult ReplyToRegenerateAccountPassword(InstructionContext instructionContext);

        Task<CloudReturnResult> ReplyToRegenerateAccountPasswordAsync(InstructionContext instructionContext);

        CloudReturnResult ReplyToRequestAccountBackupLocation(
            InstructionContext instructionContext,
            List<AccountBackupLocationResponse> accountBackupLocationResponse);

        Task<CloudReturnResult> ReplyToRequestAccountBackupLocationAsync(
            InstructionContext instructionContext,
            List<AccountBackupLocationResponse> accountBackupLocationResponse);

        /// <summary>
        /// Reports the outcome only as a bool, with no detail object.
        /// </summary>
        CloudReturnResult ReplyToUpdateAccountBackupLocation(
            InstructionContext instructionContext,
            bool success);

        Task<CloudReturnResult> ReplyToUpdateAccountBackupLocationAsync(
            InstructionContext instructionContext,
            bool success);

        CloudReturnResult ReplyToOnGetAllOffsiteServerAccounts(
            InstructionContext instructionContext,
            List<BaasAccount> baasAccounts);

        Task<CloudReturnResult> ReplyToOnGetAllOffsiteServerAccountsAsync(
            InstructionContext instructionContext,
            List<BaasAccount> baasAccounts);

        CloudReturnResult ReplyToVerifyOffsiteServerAccountPassword(
            InstructionContext instructionContext,
            bool success);

        Task<CloudReturnResult> ReplyToVerifyOffsiteServerAccountPasswordAsync(
            InstructionContext instructionContext,
            bool success);
    }
}
