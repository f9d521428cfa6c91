/*
 * Lazily builds and caches one repository per requested type, all sharing one database context and
 * one database. GetRepository returns the cached instance if there is one. Otherwise
 * MakeRepository builds it, using the caller's delegate or the default factory table, and stores
 * the result. SetRepository can seed or replace an entry ahead of time.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;

namespace Lannoto.Providers.OffsiteServer.Config.Factories
{
    public class RepositoryProvider : IRepositoryProvider
    {
        private IDatabaseContext dbContext;
        private IDatabase       connectionProvider;

        /// <summary>
        /// Keyed by typeof(T) as requested, so asking through a different interface gives a
        /// separate instance.
        /// </summary>
        protected Dictionary<Type, object> Repositories { get; } = new Dictionary<Type, object>();

        private readonly RepositoryFactory repositoryFactory;

        public RepositoryProvider(IDatabase connectionProvider, IDatabaseContext configContext)
        {
            this.connectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
            this.dbContext = configContext ?? throw new ArgumentNullException(nameof(configContext));

            // Passing this lets the repositories the factory builds reach sibling repositories
            // through this same cache.
            this.repositoryFactory = new RepositoryFactory(this);
        }

        /// <summary>
        /// The factory argument is only used on a cache miss. A cached instance is returned even
        /// when a different factory is supplied.
        /// </summary>
        public virtual T GetRepository<T>(Func<IDatabaseContext, IDatabase, object> factory = null)
            where T : class
        {
            this.Repositories.TryGetValue(typeof(T), out object repository);
            if (repository != null)
            {
                return (T)repository;
            }

            return this.MakeRepository<T>(factory, this.dbContext, this.connectionProvider);
        }

        /// <summary>
        /// Storing null counts as a miss, so the next GetRepository call builds a new instance.
        /// </summary>
        public void SetRepository<T>(T repository)
        {
            this.Repositories[typeof(T)] = repository;
        }

        protected virtual T MakeRepository<T>(Func<IDatabaseContext, IDatabase, object> factory,
                                              IDatabaseContext dbContext, IDatabase database)
        {
            // An explicit factory takes precedence over the default table. For example,
            // GetRepository<IGlobals>(null) falls back to the table's Globals delegate.
            Func<IDatabaseContext, IDatabase, object> factoryForT = factory ?? this.repositoryFactory.GetRepositoryFactory<T>();

            if (factoryForT == null)
            {
                throw new NotImplementedException("No factory for repository type, " + typeof(T).FullName);
            }

            // If the delegate returns an object of another type, the cast throws and nothing is
            // cached.
            T repository = (T)factoryForT(dbContext, database);

            // Uses the indexer, so any entry already stored for T is overwritten.
            this.Repositories[typeof(T)] = repository;
            return repository;
        }
    }
}
