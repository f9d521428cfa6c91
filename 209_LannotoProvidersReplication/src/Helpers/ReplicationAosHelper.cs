/*
 * Resolves a customer account's replication target: its username, display name, id, backup
 * location and, for recovery hosts, a datastore name and host record. Both public methods call one
 * private lookup, passing either a username or an account id and leaving the other null. All reads
 * happen inside one config unit of work, and the result is assembled after that unit of work is
 * disposed.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Linq;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;

namespace Lannoto.Providers.Replication.Helpers
{
    public static class ReplicationAosHelper
    {
        /// <summary>
        /// gets replication location details by username
        /// </summary>
        public static ReplicationLocationDetails GetReplicationLocationDetailsByAccountName(string accountName, string replicationHostId, HostType hostType, IConfigProvider configProvider, ILogProvider logProvider)
        {
            return GetReplicationLocationDetailsByAccountId(null, accountName, replicationHostId, hostType, configProvider, logProvider);
        }

        /// <summary>
        /// gets replication location details by customer id
        /// </summary>
        public static ReplicationLocationDetails GetReplicationLocationDetailsByAccountId(string accountId, string replicationHostId, HostType hostType, IConfigProvider configProvider, ILogProvider logProvider)
        {
            return GetReplicationLocationDetailsByAccountId(accountId, null, replicationHostId, hostType, configProvider, logProvider);
        }

        /// <summary>
        /// gets replication location details
        /// </summary>
        private static ReplicationLocationDetails GetReplicationLocationDetailsByAccountId(string accountId, string accountName, string replicationHostId, HostType hostType, IConfigProvider configProvider, ILogProvider logProvider)
        {
            UserAccount userAccount = null;
            string name;
            string displayName;
            string id;
            BackupLocation backupLocation;

            var replicationHostDetails = new ReplicationHostDetails();

            using (var configUow = configProvider.GetConfigUow(true))
            {
                // A non-null accountName selects the username lookup; otherwise the account is
                // fetched by id.
                userAccount = accountName != null ? configUow.UserAccounts.GetByUsername(accountName, true) : configUow.UserAccounts.Get(accountId, true);

                // Since && binds tighter than ||, a link matches when its host id equals
                // replicationHostId. It also matches when replicationHostId is null or whitespace
                // and the link is a default Local one. Example: with replicationHostId null, the
                // first link with HostType Local and IsDefault set is taken.
                var accountHostLinkData = configUow.AccountHostLinks.GetByAccountId(userAccount.ID).FirstOrDefault(rephost => rephost.ReplicatonHostId == replicationHostId || string.IsNullOrWhiteSpace(replicationHostId) && rephost.HostType == HostType.Local && rephost.IsDefault);
                BackupLocation backupLocationToCheck = null;

                // Recovery requires a host id and a matching link, and fills HostDetails from
                // them. It leaves backupLocationToCheck null, so the account's own location is
                // returned.
                if (hostType == HostType.Recovery)
                {
                    if (replicationHostId == null || accountHostLinkData == null)
                    {
                        logProvider.TraceDebug($"Could not retrieve account host link details of host type {hostType}");
                        throw new Exception("ALTERR_AOSSERVICE_030");
                    }

                    replicationHostDetails.DatastoreName = configUow.BackupLocations.Get(accountHostLinkData.BackupLocationFk).Description;
                    replicationHostDetails.Host = configUow.ReplicationHosts.Get(replicationHostId);
                }
                else if (accountHostLinkData != null)
                {
                    backupLocationToCheck = configUow.BackupLocations.Get(accountHostLinkData.BackupLocationFk);
                }

                // The account's own location is read first and is replaced only by a link-supplied
                // one. Other host types without a matching link keep the account's location and
                // get an empty HostDetails.
                configUow.UserAccountLocations.GetBackupLocation(userAccount.ID, out backupLocation);
                if (backupLocationToCheck != null)
                {
                    backupLocation = backupLocationToCheck;
                }

                name = (userAccount.Credentials as Vmb.SharedContracts.Data.Config.UserAccountCredential).Username;
                displayName = userAccount.DisplayName;
                id = userAccount.ID;
            }

            return new ReplicationLocationDetails
            {
                CustomerUserName = name,
                CustomerDisplayName = displayName,
                CustomerId = id,
                BackupLocation = backupLocation,
                HostDetails = replicationHostDetails
            };
        }
    }
}
