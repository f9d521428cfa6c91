/*
 * Converts between stored UserAccount records and the AccountBrief DTO in both directions. The
 * full outbound overload adds the backup location, an optional replication location and
 * replication links, and derives the enable flags from them. The short overload fills only
 * identity and credentials. The inbound mappers pick the credential hash type from
 * GrantedToEntityId. MapUsername and MapPassword read from a credential by dispatching on its
 * CredentialType.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class UserAccountMapper
    {
        /// <summary>
        /// Map useraccount from model to OSS account with replication links
        /// </summary>
        public static AccountBrief MapAccount(this UserAccount account, BackupLocation location, BackupLocation replicationLocation = null, List<AccountHostLinkEx> links = null)
        {
           
            // Where is lazy, so each Count() below walks the links again; a null links argument
            // leaves both filters null and both flags false.
            var HyperVLinks = links != null ? links.Where(x => x.HostType == Vmb.SharedContracts.Data.Config.HostType.HyperV) : null;
            var VmwareLinks = links != null ? links.Where(x => x.HostType == Vmb.SharedContracts.Data.Config.HostType.ESXi) : null;
            // An empty GrantedToEntityId becomes null, and Username and Password throw
            // NotSupportedException for a credential type other than the two handled.
            var brief = new AccountBrief
            {
                Id = account.ID,
                DisplayName = account.DisplayName,
                GrantedToEntityId = string.IsNullOrEmpty(account.GrantedToEntityId) ? null : account.GrantedToEntityId,
                CredentialId = account.Credentials.ID,
                Username = MapUsername(account.Credentials),
                Password = MapPassword(account.Credentials),
                ManagedByCmc = account.ManagedByCmc,
                BackupLocation = location.MapLocation(),
                ReplicationBackupLocation = replicationLocation.MapLocation(),
                ReplicationLinks = new List<AccountHostLinkBrief>(),
                //parameters for client +related calcs
                OffsiteCopiesEnabled = location != null ? true : false,
                HyperVReplicationEnabled = HyperVLinks != null && HyperVLinks.Count() > 0 ? true : false,
                VmwareReplicationEnabled = VmwareLinks != null && VmwareLinks.Count() > 0 ? true : false
            };

            // ReplicationLinks was already set to an empty list, so a null links argument gives an
            // empty list rather than null.
            if (links != null)
            {
                // Each link is copied in order, including ones whose host type matches neither
                // flag.
                foreach (var link in links)
                {
                    brief.ReplicationLinks.Add(new AccountHostLinkBrief
                    {
                        BackupLocation = link.BackupLocation.MapLocation(),
                        HostLabel = link.HostLabel,
                        HostAddress = link.HostAddress,
                        HostType = link.HostType,
                        Id = link.Id,
                        IsDefault = link.IsDefault,
                        ReplicationHostId = link.ReplicatonHostId
                    });
                }
            }
            return brief;
        }

        public static AccountBrief MapAccount(this UserAccount account)
        {
            // Neither backup location nor replication links are mapped, and the enable flags keep
            // their defaults.
            var brief = new AccountBrief
            {
                Id = account.ID,
                DisplayName = account.DisplayName,
                GrantedToEntityId = string.IsNullOrEmpty(account.GrantedToEntityId) ? null : account.GrantedToEntityId,
                CredentialId = account.Credentials.ID,
                ManagedByCmc = account.ManagedByCmc,
                Username = MapUsername(account.Credentials),
                Password = MapPassword(account.Credentials),
                BackupLocation = null,
            };
            return brief;
        }

        public static UserAccount MapAccount(this AccountBrief account)
        {
            // A granted account gets Rijndael credentials; otherwise HashType.Lannoto is used.
            // MapCredentails applies the same rule.
            if (!string.IsNullOrEmpty(account.GrantedToEntityId))
            {
                // DisplayName and Username are trimmed and would throw if null; Password is passed
                // unchanged.
                return new UserAccount
                {
                    ID = account.Id,
                    DisplayName = account.DisplayName.Trim(),
                    GrantedToEntityId = account.GrantedToEntityId,
                    Credentials = new UserAccountCredential(account.CredentialId, account.Username.Trim(), account.Password, HashType.Rijndael)
                };
            }

            // Reached only when GrantedToEntityId is null or empty, so the conditional below
            // always stores null.
            return new UserAccount
            {
                ID = account.Id,
                DisplayName = account.DisplayName.Trim(),
                GrantedToEntityId = string.IsNullOrEmpty(account.GrantedToEntityId) ? null : account.GrantedToEntityId,
                Credentials = new UserAccountCredential(account.CredentialId, account.Username.Trim(), account.Password, HashType.Lannoto)
            };
        }

        /// <summary>
        /// Builds only the credential, choosing Rijndael or Lannoto by GrantedToEntityId just as
        /// MapAccount does.
        /// </summary>
        public static UserAccountCredential MapCredentails(this AccountBrief account)
        {

            if (!string.IsNullOrEmpty(account.GrantedToEntityId))
            {
                return new UserAccountCredential(account.CredentialId, account.Username.Trim(), account.Password, HashType.Rijndael);
            }

            return new UserAccountCredential(account.CredentialId, account.Username.Trim(), account.Password, HashType.Lannoto);
        }

        public static string MapUsername(Credential credential)
        {

            // The cast must match CredentialType: a credential whose type tag does not fit its
            // concrete class throws InvalidCastException.
            switch (credential.CredentialType)
            {
            case CredentialTypes.UserAccount:
                return ((UserAccountCredential)credential).Username;
            case CredentialTypes.Network:
                return ((NetworkCredential)credential).Username;
            default:
                throw new System.NotSupportedException();
            }
        }

        public static string MapPassword(Credential credential)
        {

            // Follows the same dispatch as MapUsername and returns the stored password field as it
            // is.
            switch (credential.CredentialType)
            {
            case CredentialTypes.UserAccount:
                return ((UserAccountCredential)credential).Password;
            case CredentialTypes.Network:
                return ((NetworkCredential)credential).Password;
            default:
                throw new System.NotSupportedException();
            }
        }
    }
}
