namespace Lannoto.PhysicalBackup.Providers.ResultStore.Factories
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Common.Database.Contract.Interface;
    using Interfaces;
    using Repositories;

    /// <summary>
    /// Maps each repository interface type to the delegate that builds it from a context and a
    /// database.
    /// </summary>
    public class RepositoryFactory
    {
        private readonly IDictionary<Type, Func<IBaseContext<IResultStoreUow>, IDatabase, object>> repositoryFactories;

        /// <summary>
        /// Each delegate captures the provider, so the repositories it builds can reach the other
        /// repositories through it.
        /// </summary>
        private IDictionary<Type, Func<IBaseContext<IResultStoreUow>, IDatabase, object>> GetConfigRepositoryFactories(
            IRepositoryProvider<IResultStoreUow> repositoryProvider)
        {
            // Dictionaries with the repository that are needed for the ResultStore database
            // Every time you add a new repository in IResultStoreUow, it must be added in all bellow dictionaries
            return new Dictionary<Type, Func<IBaseContext<IResultStoreUow>, IDatabase, object>>
            {
                {typeof (IResults), (dbContext, database) => new Results(dbContext, database, repositoryProvider)}
            };
        }

        public RepositoryFactory(IRepositoryProvider<IResultStoreUow> repositoryProvider)
        {
            repositoryFactories = this.GetConfigRepositoryFactories(repositoryProvider);
        }

        // Allow consumer of factory to supply their own factories. Useful for testing.
        public RepositoryFactory(IDictionary<Type, Func<IBaseContext<IResultStoreUow>, IDatabase, object>> factories)
        {
            this.repositoryFactories = factories;
        }

        /// <summary>
        /// Returns null for an unregistered type instead of throwing; the caller decides how to
        /// handle the missing factory.
        /// </summary>
        public Func<IBaseContext<IResultStoreUow>, IDatabase, object> GetRepositoryFactory<T>()
        {
            this.repositoryFactories.TryGetValue(typeof(T), out var factory);
            return factory;
        }
    }
}
