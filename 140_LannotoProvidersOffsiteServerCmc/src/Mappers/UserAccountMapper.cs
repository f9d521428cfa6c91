/*
 * Converts user accounts between the offsite server's AccountBrief and the WelleRix BaaS account
 * types. Outgoing accounts are stamped with the caller's MSP and client IDs and always typed
 * Standard. Incoming accounts either bring a password and backup location for creation, or only
 * identity fields, from which the CMC-managed flag is derived.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using WelleRix.Contracts.Dto.BaasApi;
using WelleRix.Contracts.Dto.Enums.Common;
using AccountBrief = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.AccountBrief;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    public static class UserAccountMapper
    {
        /// <summary>
        /// mspId goes to EntityId and clientId to OffsiteServerId. No password is copied, and
        /// AccountType is always Standard whatever the source account holds.
        /// </summary>
        public static BaasAccount ToAosCmcUserAccount(this AccountBrief account, string mspId, string clientId)
        {
            return new BaasAccount
            {
                Id = account.Id,
                EntityId = mspId,
                OffsiteServerId = clientId,
                GrantedToEntityId = account.GrantedToEntityId,
                AccountType = BaasAccountType.Standard,
                DisplayName = account.DisplayName,
                Username = account.Username,
            };
        }

        /// <summary>
        /// The same mspId and clientId are applied to every account in the list.
        /// </summary>
        public static List<BaasAccount> ToAosCmcUserAccount(this List<AccountBrief> accounts, string mspId, string clientId)
        {
            return accounts
                .ConvertAll(x => x.ToAosCmcUserAccount(mspId, clientId))
                .ToList();
        }

        /// <summary>
        /// The given password fills both Password and ConfirmPassword, so the pair always matches.
        /// No Id is set, and BackupLocation goes through a ToBackupLocationBrief extension.
        /// </summary>
        public static AccountBrief ToAosUserAccount(this UnsafeBaasAccount unsafeBaasAccount, string password)
        {
            return new AccountBrief
            {
                BackupLocation = unsafeBaasAccount.BackupLocation.ToBackupLocationBrief(),
                Password = password,
                ConfirmPassword = password,
                DisplayName = unsafeBaasAccount.DisplayName,
                Username = unsafeBaasAccount.Username,
                GrantedToEntityId = unsafeBaasAccount.GrantedToEntityId
            };
        }

        /// <summary>
        /// ManagedByCmc is true exactly when GrantedToEntityId is non-null; no password or backup
        /// location is carried.
        /// </summary>
        public static AccountBrief ToAosUserAccount(this BaasAccount baasAccount)
        {
            return new AccountBrief
            {
                Id = baasAccount.Id,
                DisplayName = baasAccount.DisplayName,
                Username = baasAccount.Username,
                GrantedToEntityId = baasAccount.GrantedToEntityId,
                ManagedByCmc = baasAccount.GrantedToEntityId != null,
            };
        }
    }
}
