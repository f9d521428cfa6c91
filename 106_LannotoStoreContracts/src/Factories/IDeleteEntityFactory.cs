/*
 * Declares a factory that builds an IDeleteEntity for a backup location, target type and realm,
 * and releases what it built.
 */
using System;

using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.Factories
{
    public interface IDeleteEntityFactory : IReleaseComponent<IDeleteEntity>
    {
        IDeleteEntity GetDeleteEntity(BackupLocation backupLocation,
                                      BackupTargetTypes backupTargetType,
                                      Guid realmId);
    }
}
