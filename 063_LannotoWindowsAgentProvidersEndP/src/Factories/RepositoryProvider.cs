/*
 * Caches one repository per requested type, building it on first request from a caller-supplied
 * delegate or from the factory registry, with the DbContext and Database current at that moment.
 * Set both properties before the first request for a type, because later changes do not reach a
 * repository already cached.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue.Factories
{
    public class RepositoryProvider : IRepositoryProvider<ICatalogueStoreUow>
    {
        readonly RepositoryFactory repositoryFactory;

        protected Dictionary<Type, object> Repositories { get; private set; }
        public IBaseContext<ICatalogueStoreUow> DbContext { get; set; }
        public IDatabase Database { get; set; }

        public RepositoryProvider()
        {
            // Passing this before Repositories is assigned is harmless, since the registry only
            // captures it inside delegates that run later.
            repositoryFactory = new RepositoryFactory(this);
            Repositories = new Dictionary<Type, object>();
        }

        public virtual T GetRepository<T>(Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object> factory = null) where T : class
        {
            // A cached null counts as missing, so the repository is built again; on a cache hit
            // the passed factory is ignored.
            Repositories.TryGetValue(typeof(T), out object repository);
            if (repository != null) { return (T) repository; }
            return MakeRepository<T>(factory, DbContext, Database);
        }

        protected virtual T MakeRepository<T>(Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object> factory, IBaseContext<ICatalogueStoreUow> dbContext, IDatabase database)
        {
            Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object> f = factory ?? repositoryFactory.GetRepositoryFactory<T>();
            if (f == null) { throw new NotImplementedException("No factory for repository type, " + typeof(T).FullName); }
            T repo = (T) f(dbContext, database);
            Repositories[typeof(T)] = repo;
            return repo;
        }

        public void SetRepository<T>(T repository) { Repositories[typeof(T)] = repository; }
    }
}
