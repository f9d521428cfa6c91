/*
 * Maps repository interface types to delegates that build them, so a provider can create
 * repositories on demand. The default mapping captures the provider passed in, so each repository
 * it builds gets that provider along with the context and database supplied at call time. A lookup
 * returns null when the type has no entry, and the caller decides how to fail.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Providers.ReplicationSummary.Repositories;

namespace Lannoto.Providers.ReplicationSummary.Factories
{
    public class RepositoryFactory
    {
        /// <summary>
        /// Keyed by the requested interface type. Each delegate returns an untyped object that the
        /// caller must cast.
        /// </summary>
        private readonly IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> repositoryFactories;

        public RepositoryFactory(IRepositoryProvider repositoryProvider)
        {
            repositoryFactories = GetConfigRepositoryFactories(repositoryProvider);
        }

        /// <summary>
        /// The dictionary is stored without copying, so later changes the caller makes to it are
        /// seen by lookups.
        /// </summary>
        public RepositoryFactory(IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> factories)
        {
            repositoryFactories = factories;
        }

        /// <summary>
        /// Each lambda closes over repositoryProvider, so repositories built later reach back to
        /// the same provider instance.
        /// </summary>
        private IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> GetConfigRepositoryFactories(IRepositoryProvider repositoryProvider)
        {
            return new Dictionary<Type, Func<IDatabaseContext, IDatabase, object>>
            {
                { typeof(IInfrastructureSummary), (dbContext, database) => new Infrastructure(dbContext, database, repositoryProvider) },
                { typeof(IReplication),(dbContext, database) => new Repositories.Replication(dbContext,database, repositoryProvider) },
                { typeof(IReplicationTargetHost),(dbContext, database) => new ReplicationTargetHost(dbContext,database, repositoryProvider) }
            };
        }
        public Func<IDatabaseContext, IDatabase, object> GetRepositoryFactory<T>()
        {
            // TryGetValue leaves factory null on a miss, so GetRepositoryFactory<string>() returns
            // null instead of throwing.
            repositoryFactories.TryGetValue(typeof(T), out var factory);
            return factory;
        }
    }
}
