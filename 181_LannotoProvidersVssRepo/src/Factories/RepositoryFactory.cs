using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Contracts.Interfaces.VSS.Repo.Repositories;
using Lannoto.Providers.VssRepo.Repositories;

namespace Lannoto.Providers.VssRepo.Factories
{
    /// <summary>
    /// Maps a repository interface type to the function that builds it from a context and a
    /// database.
    /// </summary>
    public class RepositoryFactory
    {
        private readonly IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> repositoryFactories;

        /// <summary>
        /// Build the default dictionary of repository factories for config db
        /// </summary>
        /// <returns>The dictionary of repository factory functions</returns>
        private IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> GetConfigRepositoryFactories(IRepositoryProvider repositoryProvider)
        {
            // ISnapshotRequests is the only type mapped by default; a request for any other type
            // gets null from GetRepositoryFactory.
            return new Dictionary<Type, Func<IDatabaseContext, IDatabase, object>>
                {
                { typeof(ISnapshotRequests), (dbContext, database) => new SnapshotRequests(dbContext, database, repositoryProvider) }
            };
        }

        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="repositoryProvider">RepositoryProvider</param>
        public RepositoryFactory(IRepositoryProvider repositoryProvider)
        {
            repositoryFactories = GetConfigRepositoryFactories(repositoryProvider);
        }


        /// <summary>
        /// Specialized ctor for unit tests
        /// </summary>
        /// <param name="factories">factories</param>
        public RepositoryFactory(IDictionary<Type, Func<IDatabaseContext, IDatabase, object>> factories)
        {
            // The dictionary is used as given; a null here fails only when GetRepositoryFactory is
            // called.
            repositoryFactories = factories;
        }

        /// <summary>
        /// Get the repository factory function for the given repository type
        /// </summary>
        /// <typeparam name="T">Repository type</typeparam>
        /// <returns>The repository factory function</returns>
        public Func<IDatabaseContext, IDatabase, object> GetRepositoryFactory<T>()
        {
            Func<IDatabaseContext, IDatabase, object> factory;

            // The bool result is ignored; a missing type leaves factory null, and callers must
            // check for that.
            repositoryFactories.TryGetValue(typeof(T), out factory);
            return factory;
        }
    }
}
