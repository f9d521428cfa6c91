/*
 * Hands out repositories for the storage history unit of work and caches each one by the type it
 * was requested as, so repeated requests reuse the same instance. DbContext and Database reach a
 * repository only when it is first built, so they must be set before the first GetRepository call;
 * StorageHistoryContext sets them in CreateUnitOfWork.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.StorageHistory.Interfaces;
using Lannoto.EndPointBackup.Providers.StorageHistory.Repositories;

namespace Lannoto.EndPointBackup.Providers.StorageHistory.Factories
{
    public class RepositoryProvider : IRepositoryProvider<IStorageHistoryUow>
    {
        private readonly RepositoryFactory repositoryFactory;

        public IDatabase Database { get; set; }

        public IBaseContext<IStorageHistoryUow> DbContext { get; set; }

        protected Dictionary<Type, object> Repositories { get; private set; }

        public RepositoryProvider()
        {
            Repositories = new Dictionary<Type, object>();
            // Passing this lets the Results repository built by the factory reach back to this
            // same provider.
            repositoryFactory = new RepositoryFactory(this);
        }

        public virtual T GetRepository<T>(Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> factory = null) where T : class
        {
            object repository;
            Repositories.TryGetValue(typeof(T), out repository);
            if (repository != null)
            {
                return (T)repository;
            }
            // A factory passed in is used only on a cache miss; once a type is cached, any later
            // factory argument is ignored.
            return MakeRepository<T>(factory, DbContext, Database);
        }

        protected virtual T MakeRepository<T>(Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> factory, IBaseContext<IStorageHistoryUow> dbContext, IDatabase database)
        {
            Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> factory1 = factory ?? repositoryFactory.GetRepositoryFactory<T>();

            if (factory1 == null)
            {
                throw new NotImplementedException("No factory for repository type " + typeof(T).FullName + ".");
            }

            var repo = (T)factory1(dbContext, database);
            Repositories[typeof(T)] = repo;
            return repo;
        }

        public void SetRepository<T>(T repository)
        {
            // Overwrites any cached entry, so a later GetRepository<T> returns this object without
            // calling a factory.
            Repositories[typeof(T)] = repository;
        }
    }
}
