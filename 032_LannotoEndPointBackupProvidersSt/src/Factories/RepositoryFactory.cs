/*
 * Maps each repository interface type to a delegate that builds its implementation from a context
 * and a database, and hands that delegate out by type. The default map is built from a repository
 * provider and registers only IResults; the Results instance it creates is given that same
 * provider. The other constructor takes a ready-made map instead.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.StorageHistory.Interfaces;
using Lannoto.EndPointBackup.Providers.StorageHistory.Repositories;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Providers.StorageHistory.Factories
{
    public class RepositoryFactory
    {
        /// <summary>
        /// Keyed by the type that callers ask for through GetRepositoryFactory&lt;T&gt;, which is
        /// the interface type and not the concrete class.
        /// </summary>
        private readonly IDictionary<Type, Func<IBaseContext<IStorageHistoryUow>, IDatabase, object>> repositoryFactories;

        private IDictionary<Type, Func<IBaseContext<IStorageHistoryUow>, IDatabase, object>> GetRepositoryFactories(IRepositoryProvider<IStorageHistoryUow> repositoryProvider)
        {
            return new Dictionary<Type, Func<IBaseContext<IStorageHistoryUow>, IDatabase, object>>
            {
                {typeof(IResults), (dbContext, database) => new Results(dbContext, database,repositoryProvider) }
            };
        }

        public RepositoryFactory(IRepositoryProvider<IStorageHistoryUow> repositoryProvider)
        {
            repositoryFactories = GetRepositoryFactories(repositoryProvider);
        }


        public RepositoryFactory(IDictionary<Type, Func<IBaseContext<IStorageHistoryUow>, IDatabase, object>> factories)
        {
            repositoryFactories = factories;
        }

        /// <summary>
        /// Returns null instead of throwing when T has no entry, because TryGetValue leaves the out
        /// value at its default; RepositoryProvider turns that null into an exception.
        /// </summary>
        public Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> GetRepositoryFactory<T>()
        {
            Func<IBaseContext<IStorageHistoryUow>, IDatabase, object> factory;
            repositoryFactories.TryGetValue(typeof(T), out factory);
            return factory;
        }
    }
}
