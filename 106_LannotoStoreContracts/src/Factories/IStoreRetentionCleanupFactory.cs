/*
 * Declares a factory that creates a retention cleanup session for one realm at a backup location,
 * with a primary-backup flag, and releases it afterwards.
 */
using System;
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.Factories
{
    public interface IStoreRetentionCleanupFactory : IReleaseComponent<IStoreRetentionCleanupSession>
    {
        IStoreRetentionCleanupSession GetStoreRetentionCleanup(BackupLocation backupLocation,
                                                               bool isPrimaryBackup,
                                                               Guid realmId);
    }
}
