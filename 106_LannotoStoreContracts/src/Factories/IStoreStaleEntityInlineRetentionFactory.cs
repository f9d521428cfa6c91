/*
 * Declares a factory for IStoreStaleEntityInlineRetention instances, built from a backup location,
 * a primary-backup flag and a realm id, and releasable afterwards.
 */
using System;

using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.Factories
{
    public interface IStoreStaleEntityInlineRetentionFactory : IReleaseComponent<IStoreStaleEntityInlineRetention>
    {
        IStoreStaleEntityInlineRetention GetStoreStaleEntityInlineRetention(
            BackupLocation backupLocation,
            bool isPrimaryBackup,
            Guid realmId
        );
    }
}
