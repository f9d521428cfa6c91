/*
 * Caches one repository instance per requested type for a fixed connection and context.
 * GetRepository returns the cached instance if there is one. Otherwise it builds one through an
 * explicit delegate or the RepositoryFactory default mapping and stores it, so later calls get the
 * same object. SetRepository puts an instance into the cache directly and replaces any existing
 * entry.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.ReplicationSummary;


namespace Lannoto.Providers.ReplicationSummary.Factories
{
    public class RepositoryProvider : IRepositoryProvider
    {
        public IDatabaseContext DbContext { get; set; }
        public IDatabase ConnectionProvider { get; set; }

        /// <summary>
        /// Cache keyed by type argument, shared by GetRepository, MakeRepository and SetRepository.
        /// </summary>
        protected Dictionary<Type, object> Repositories { get; private set; } = new Dictionary<Type, object>();

        private readonly RepositoryFactory repositoryFactory;

        public RepositoryProvider(IDatabase connectionProvider, IDatabaseContext dbContext)
        {
            ConnectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
            DbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
            // The factory only captures this inside its lambdas, and both properties are assigned
            // above, so repositories built later see them set.
            repositoryFactory = new RepositoryFactory(this);
        }

        /// <summary>
        /// A cached null, such as one stored by SetRepository&lt;T&gt;(null), counts as a miss and
        /// causes a rebuild. The factory argument is ignored whenever a cached instance exists.
        /// </summary>
        public virtual T GetRepository<T>(Func<IDatabaseContext, IDatabase, object> factory = null) where T : class
        {
            Repositories.TryGetValue(typeof(T), out var repo);
            return (repo as T) ?? MakeRepository<T>(factory, DbContext, ConnectionProvider);
        }

        protected virtual T MakeRepository<T>(Func<IDatabaseContext, IDatabase, object> factory, IDatabaseContext dbContext, IDatabase database)
        {
            // An explicit delegate takes precedence over the default mapping.
            var store = factory ?? repositoryFactory.GetRepositoryFactory<T>();
            if (store == null)
            {
                throw new NotImplementedException($"No factory for repository type, {typeof(T).FullName}");
            }

            // The cast throws InvalidCastException if the delegate returns an object that is not a
            // T.
            var newRepo = (T)store(dbContext, database);
            // The indexer overwrites, so an existing key never causes a duplicate-key exception.
            Repositories[typeof(T)] = newRepo;
            return newRepo;
        }

        /// <summary>
        /// The key is the static type argument T, not the runtime type of the object passed in.
        /// </summary>
        public void SetRepository<T>(T repository)
        {
            Repositories[typeof(T)] = repository;
        }
    }
}
