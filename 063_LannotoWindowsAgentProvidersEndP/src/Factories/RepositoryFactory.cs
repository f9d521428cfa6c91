/*
 * Maps a repository interface type to a delegate that builds that repository from a context and a
 * database, so callers can look up a builder by type.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Interfaces;
using Lannoto.WindowsAgent.Providers.EndPointCatalogue.Repositories;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue.Factories
{
    public class RepositoryFactory
    {
        private readonly IDictionary<Type, Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object>> repositoryFactories;

        /// <summary>
        /// The default registry has a single entry, ICatalogue, whose delegate captures the given
        /// provider and passes it to each new Catalogue.
        /// </summary>
        private IDictionary<Type, Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object>> GetConfigRepositoryFactories(IRepositoryProvider<ICatalogueStoreUow> repositoryProvider)
        {
            return new Dictionary<Type, Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object>>
            {
                {typeof(ICatalogue), (dbContext, database) => new Catalogue(dbContext, database, repositoryProvider)}
            };
        }

        public RepositoryFactory(IRepositoryProvider<ICatalogueStoreUow> repositoryProvider) { repositoryFactories = GetConfigRepositoryFactories(repositoryProvider); }

        /// <summary>
        /// Stores the given map by reference, so entries added to it later are also found.
        /// </summary>
        public RepositoryFactory(IDictionary<Type, Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object>> factories) { repositoryFactories = factories; }

        public Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object> GetRepositoryFactory<T>()
        {
            // An unregistered T leaves factory null, so null is returned rather than an exception
            // thrown.
            repositoryFactories.TryGetValue(typeof(T), out Func<IBaseContext<ICatalogueStoreUow>, IDatabase, object> factory);
            return factory;
        }
    }
}
