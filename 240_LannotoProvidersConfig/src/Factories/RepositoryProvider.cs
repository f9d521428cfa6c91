/*
 * Hands out one repository instance per requested type. It builds each one on first request
 * through a delegate, either passed in or taken from its RepositoryFactory, and caches it for
 * later calls.
 */
namespace Lannoto.Providers.Config.Factories
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Interfaces.Config;

    public class RepositoryProvider : IRepositoryProvider
    {
        private readonly RepositoryFactory repositoryFactory;
        private readonly IDatabase connectionProvider;
        private readonly IDatabaseContext dbContext;

        /// <summary>
        /// Cache keyed by the requested type T; entries come from MakeRepository or SetRepository.
        /// </summary>
        protected Dictionary<Type, object> Repositories { get; private set; } = new Dictionary<Type, object>();

        public RepositoryProvider(IDatabase connectionProvider, IDatabaseContext configContext)
        {
            this.connectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
            this.dbContext = configContext ?? throw new ArgumentNullException(nameof(configContext));
            // Passing this lets every built repository reach back into this provider for other
            // repositories.
            this.repositoryFactory = new RepositoryFactory(this);
        }

        public virtual T GetRepository<T>(Func<IDatabaseContext, IDatabase, object> factory = null) where T : class
        {
            // On a cache hit the factory argument is ignored; a cached null entry counts as a miss
            // and is rebuilt.
            this.Repositories.TryGetValue(typeof(T), out var repo);
            if (repo != null)
            {
                return (T)repo;
            }

            return MakeRepository<T>(factory, this.dbContext, this.connectionProvider);
        }

        protected virtual T MakeRepository<T>(Func<IDatabaseContext, IDatabase, object> factory, IDatabaseContext dbContext, IDatabase database)
        {
            // Get a Repository factory delegate
            var factoryForT = factory ?? this.repositoryFactory.GetRepositoryFactory<T>();
            if (factoryForT == null)
            {
                throw new NotImplementedException($"No factory for repository type, {typeof(T).FullName}");
            }

            // A delegate that returns an object not convertible to T throws InvalidCastException
            // here, before anything is cached.
            T repo = (T)factoryForT(dbContext, database);
            this.Repositories[typeof(T)] = repo;
            return repo;
        }

        public void SetRepository<T>(T repository)
        {
            // Overwrites any cached instance, so later GetRepository<T> calls return this one
            // without using a factory.
            this.Repositories[typeof(T)] = repository;
        }
    }
}
