/*
 * Holds one cache database instance and refreshes it from another IConfigCacheDatabase snapshot.
 * Load overwrites each listed property with the incoming value. Upsert overwrites only the parts
 * the incoming snapshot carries, and Get returns the held instance itself. Collections are swapped
 * as wholes, never merged item by item, so any reader holding the same instance sees the new
 * collections on its next query. SyncVersionGuidMatches compares the held sync GUID with a given
 * one.
 */
using System;
using System.Linq;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Providers.Config.Cache.Repositories
{
    public class ConfigurationDatabaseLoader : IDatabaseLoader<IConfigCacheDatabase>
    {
        private readonly IConfigCacheDatabase configurtationDatabase;

        public ConfigurationDatabaseLoader(IConfigCacheDatabase configurtationDatabase)
        {
            if (configurtationDatabase == null) throw new ArgumentNullException(nameof(configurtationDatabase));
            this.configurtationDatabase = configurtationDatabase;
        }

        /// <summary>
        /// Full replacement: anything null or empty in the source becomes null or empty in the
        /// cache too. This is the only method here that sets SyncVersionGuid, BackupAgentAddress
        /// and VmwareGuestCredential.
        /// </summary>
        public void Load(IConfigCacheDatabase database)
        {
            configurtationDatabase.BackupAgentAddress = database.BackupAgentAddress;
            configurtationDatabase.SyncVersionGuid = database.SyncVersionGuid;
            configurtationDatabase.BackupLocationPool = database.BackupLocationPool;
            configurtationDatabase.BackupSchedule = database.BackupSchedule;
            configurtationDatabase.Cluster = database.Cluster;
            configurtationDatabase.Host = database.Host;
            configurtationDatabase.License = database.License;
            configurtationDatabase.MasterEncryptionKey = database.MasterEncryptionKey;
            configurtationDatabase.VirtualMachine = database.VirtualMachine;
            configurtationDatabase.ResetFlag = database.ResetFlag;
            configurtationDatabase.Globals = database.Globals;
            configurtationDatabase.StoreService = database.StoreService;
            configurtationDatabase.VmwareGuestCredential = database.VmwareGuestCredential;
            configurtationDatabase.ProxyConfig = database.ProxyConfig;
        }

        public void Upsert(IConfigCacheDatabase database)
        {
            // A collection is taken only when it is non-null and non-empty, so an empty incoming
            // collection never clears cached entries. For example, a snapshot holding only Globals
            // replaces Globals and leaves schedules, hosts and the rest as they were.
            if (database.BackupLocationPool != null && database.BackupLocationPool.Any())
            {
                configurtationDatabase.BackupLocationPool = database.BackupLocationPool;
            }

            if (database.BackupSchedule != null && database.BackupSchedule.Any())
            {
                configurtationDatabase.BackupSchedule = database.BackupSchedule;
            }

            if (database.Cluster != null && database.Cluster.Any())
            {
                configurtationDatabase.Cluster = database.Cluster;
            }

            if (database.Host != null && database.Host.Any())
            {
                configurtationDatabase.Host = database.Host;
            }

            if (database.License != null && database.License.Any())
            {
                configurtationDatabase.License = database.License;
            }

            if (database.MasterEncryptionKey != null && database.MasterEncryptionKey.Any())
            {
                configurtationDatabase.MasterEncryptionKey = database.MasterEncryptionKey;
            }

            if (database.VirtualMachine != null && database.VirtualMachine.Any())
            {
                configurtationDatabase.VirtualMachine = database.VirtualMachine;
            }

            if (database.ResetFlag != null && database.ResetFlag.Any())
            {
                configurtationDatabase.ResetFlag = database.ResetFlag;
            }

            if (database.Globals != null && database.Globals.Any())
            {
                configurtationDatabase.Globals = database.Globals;
            }

            // StoreService and ProxyConfig have no emptiness check and are replaced whenever they
            // are non-null.
            if (database.StoreService != null)
            {
                configurtationDatabase.StoreService = database.StoreService;
            }

            if (database.ProxyConfig != null)
            {
                configurtationDatabase.ProxyConfig = database.ProxyConfig;
            }
        }

        public IConfigCacheDatabase Get()
        {
            return configurtationDatabase;
        }
        public bool SyncVersionGuidMatches(Guid syncVersionGuid)
        {
            // Upsert never changes this GUID, so after an Upsert it still holds the value from the
            // snapshot last passed to Load.
            return configurtationDatabase.SyncVersionGuid == syncVersionGuid;
        }
    }
}
