/*
 * Factory contract that builds a link solo manager from a backup location, a store and a realm
 * path provider, paired with a Release method.
 */
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Foundation.Contracts.Factories
{
    public interface ILinkSoloManagerFactory
    {
        ILinkSoloManager GetLinkSoloManager(BackupLocation location, IStore store, IRealmPathProvider realmPathProvider);

        void Release(ILinkSoloManager linkSoloManager);
    }
}
