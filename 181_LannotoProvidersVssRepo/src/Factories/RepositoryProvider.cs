using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.VSS.Repo;

namespace Lannoto.Providers.VssRepo.Factories
{
    /// <summary>
    /// A specific but basic RepositoryProvider. (not intended for a robust domain model).
    /// This implementation caches the repositories it makes.
    /// </summary>
    public class RepositoryProvider : IRepositoryProvider
    {
        /// <summary>
        /// Repository Factory
        /// </summary>
        private readonly RepositoryFactory repositoryFactory;

        /// <summary>
        ///     Gets or Sets the DbContext
        /// </summary>
        public IDatabaseContext DbContext { get; set; }

        /// <summary>
        ///     Holds the IDatabase interface for the job operations.
        /// </summary>
        public IDatabase connectionProvider { get; set; }

        /// <summary>
        ///     Backing store for the repositories in this provider
        /// </summary>
        protected Dictionary<Type, object> Repositories { get; private set; } = new Dictionary<Type, object>();

        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="connectionProvider">connectionProvider</param>
        /// <param name="dbContext">ctx</param>
        public RepositoryProvider(IDatabase connectionProvider, IDatabaseContext dbContext)
        {
            // Both are set before the factory is made, since the factory keeps a reference to this
            // provider.
            this.connectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
            DbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
            // Passing this lets repositories built by the factory reach other repositories through
            // the same provider.
            repositoryFactory = new RepositoryFactory(this);
        }

        /// <summary>
        ///     Get/make a specific repository for the entity TENTITY
        /// </summary>
        /// <typeparam name="T">The TEntity type for the desired repository</typeparam>
        /// <param name="factory">Factory to use for making a repository</param>
        /// <returns>The repository</returns>
        public T GetRepository<T>(Func<IDatabaseContext, IDatabase, object> factory = null) where T : class
        {
            // Look for cached repo for this entity type
            Repositories.TryGetValue(typeof(T), out var repo);
            // A repository already cached for T is returned, and any factory passed in is then
            // ignored.
            if (repo != null)
                return (T)repo;

            // Make it with the factory passed to this method or the default factory for the entity type.
            return MakeRepository<T>(factory, DbContext, connectionProvider);
        }

        /// <summary>
        /// Make the specific repository
        /// </summary>
        /// <typeparam name="T">T</typeparam>
        /// <param name="factory">factory</param>
        /// <param name="dbContext">dbContext</param>
        /// <param name="database">database</param>
        /// <returns>The repository typed as 'object'</returns>
        protected T MakeRepository<T>(Func<IDatabaseContext, IDatabase, object> factory, IDatabaseContext dbContext, IDatabase database)
        {
            // A passed-in factory wins over the default from RepositoryFactory.
            var f = factory ?? repositoryFactory.GetRepositoryFactory<T>();
            // With no factory for T, this throws NotImplementedException naming T instead of
            // returning null.
            if (f == null)
                throw new NotImplementedException("No factory for repository type, " + typeof(T).FullName);

            // The cast throws InvalidCastException if the factory builds an object that is not a
            // T.
            var repo = (T)f(dbContext, database);
            // Caching here means later GetRepository calls for T reuse this instance and its
            // context.
            Repositories[typeof(T)] = repo;

            return repo;
        }

        /// <summary>
        /// To add a repo 
        /// </summary>
        /// <param name="repository">repository</param>
        /// <typeparam name="T">The specific type of repository</typeparam>
        public void SetRepository<T>(T repository)
        {
            // Replaces any cached repository for T, so later GetRepository calls return this one
            // and no factory runs.
            Repositories[typeof(T)] = repository;
        }
    }
}
