/*
 * Factory contract that builds a lifespan manager from a store and a local folder manager, paired
 * with a Release method.
 */
namespace Lannoto.Store.Foundation.Contracts.Factories
{
    public interface ILifespanManagerFactory
    {
        ILifespanManager GetLifespanManager(IStore store, ILocalFolderManager localFolderManager);

        void Release(ILifespanManager storeBackupSession);
    }
}
