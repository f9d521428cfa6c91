/*
 * Hands out IStore instances, either configured by backup location and realm id or unconfigured
 * from a realm folder. Stores are returned through Release.
 */
using System;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Foundation.Contracts.Factories
{
    public interface IStoreFactory
    {
        IStore GetStore(BackupLocation backupLocation, Guid realmId);
        IStore GetUnconfiguredStore(string realmFolder);
        void Release(IStore store);
    }
}
