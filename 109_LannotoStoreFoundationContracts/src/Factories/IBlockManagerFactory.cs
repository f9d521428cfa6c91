/*
 * Factory contract that builds a block manager from a store and a realm path provider, paired with
 * a Release method.
 */
namespace Lannoto.Store.Foundation.Contracts.Factories
{
    public interface IBlockManagerFactory
    {
        IBlockManager GetBlockManager(IStore store, IRealmPathProvider localPathProvider);

        void Release(IBlockManager blockManager);
    }
}
