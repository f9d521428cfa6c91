/*
 * Declares a factory for store query operations, built either from a backup location, a
 * primary-backup flag and a realm id, or from a realm folder path alone.
 */
using System;

using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.Factories
{
    public interface IStoreQueryOperationFactory : IReleaseComponent<IStoreQueryOperation>
    {
        IStoreQueryOperation GetStoreQueryOperation(BackupLocation backupLocation,
                                                    bool isPrimaryBackup,
                                                    Guid realmId);

        IStoreQueryOperation GetUnconfiguredStoreQueryOperation(string realmFolder);
    }
}
