/*
 * Factory contract that builds a data verification manager from a store and a realm path provider,
 * paired with a Release method.
 */
namespace Lannoto.Store.Foundation.Contracts.Factories
{
    using Lannoto.Store.Contracts;
    public interface IDataVerificationManagerFactory
    {
        IDataVerificationManager GetDataVerificationManager(
            IStore store,
            IRealmPathProvider localFolderPathProvider,
            EntityIdentifier entity = null);

        void Release(IDataVerificationManager dataVerificationManager);
    }
}
