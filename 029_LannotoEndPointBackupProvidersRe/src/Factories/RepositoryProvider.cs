using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.ResultStore.Interfaces;

namespace Lannoto.EndPointBackup.Providers.ResultStore.Factories
{
    /// <summary>
    /// Service provider that supplies a repository with a new Context (i.e. UoW)
    /// </summary>
    public class RepositoryProvider : IRepositoryProvider<IResultStoreUow>
    {
        private readonly RepositoryFactory repositoryFactory;

        /// <summary>
        /// Cache with at most one repository instance per requested type, shared by every caller of
        /// this provider.
        /// </summary>
        protected Dictionary<Type, object> Repositories { get; private set; }

        public IBaseContext<IResultStoreUow> DbContext { get; set; }
        public IDatabase Database { get; set; }

        /// <summary>
        /// Constructor that initializes with runtime repository factories
        /// </summary>
        public RepositoryProvider()
        {
            // Passing this before Repositories is assigned is fine because the factory only stores
            // the reference; nothing reads the cache until GetRepository is called.
            repositoryFactory = new RepositoryFactory(this);

            Repositories = new Dictionary<Type, object>();
        }

        /// <summary>
        /// Provides repository instances of the specified type.
        /// </summary>
        public virtual T GetRepository<T>(Func<IBaseContext<IResultStoreUow>, IDatabase, object> factory = null) where T : class
        {
            // Look for cached repo in dictionary
            object repoInstance;
            // The cache key is typeof(T), so the same object requested as an interface and as a
            // class is cached under two separate keys.
            Repositories.TryGetValue(typeof(T), out repoInstance);

            // Once a type is cached, a factory passed on later calls is ignored. The cached
            // instance is also not rebuilt when DbContext or Database change.
            if (repoInstance != null)
            {
                return (T)repoInstance;
            }

            // No repository. Make one using the factory
            return MakeRepository<T>(factory, DbContext, Database);
        }


        /// <summary>
        /// Create the repository using the factory or the factory for that repo type
        /// </summary>
        protected virtual T MakeRepository<T>(Func<IBaseContext<IResultStoreUow>, IDatabase, object> factory, IBaseContext<IResultStoreUow> dbContext, IDatabase database)
        {
            // Get the matching repository factory
            var repositoryFactory = factory ?? this.repositoryFactory.GetRepositoryFactory<T>();
            // Neither the explicit factory nor a registered one exists for T.
            if (repositoryFactory == null)
            {
                throw new NotImplementedException("No factory for repository type, " + typeof (T).FullName);
            }

            // Make the repository and cache it
            var repo = (T)repositoryFactory(dbContext, database);
            // Overwrites any earlier entry for this type, the same way SetRepository does.
            Repositories[typeof(T)] = repo;
            return repo;
        }
        /// <summary>
        /// Replaces or seeds the cached instance, for example with a test double. Later
        /// GetRepository calls for T return it without consulting any factory.
        /// </summary>
        public void SetRepository<T>(T repository)
        {
            Repositories[typeof(T)] = repository;
        }
    }
}
