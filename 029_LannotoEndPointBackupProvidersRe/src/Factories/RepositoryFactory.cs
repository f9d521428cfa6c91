/*
 * Maps repository interface types to delegates that build a repository from a context and a
 * database. The default constructor registers one entry, IResults to Results, and captures the
 * given provider so every Results it builds receives it. A caller such as RepositoryProvider
 * fetches the delegate through GetRepositoryFactory<T> and invokes it itself.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.ResultStore.Repositories;
using Lannoto.EndPointBackup.Providers.ResultStore.Interfaces;

namespace Lannoto.EndPointBackup.Providers.ResultStore.Factories
{
    public class RepositoryFactory
    {
        /// <summary>
        /// Keyed by the requested interface type; values return object, so the caller casts the
        /// result to T.
        /// </summary>
        private readonly IDictionary<Type, Func<IBaseContext<IResultStoreUow>, IDatabase, object>> repositoryFactories;

        private IDictionary<Type, Func<IBaseContext<IResultStoreUow>, IDatabase, object>> GetConfigRepositoryFactories(IRepositoryProvider<IResultStoreUow> repositoryProvider)
        {
            return new Dictionary<Type, Func<IBaseContext<IResultStoreUow>, IDatabase, object>>
            {
                {typeof (IResults), (dbContext, database) => new Results(dbContext, database, repositoryProvider)},
            };
        }

        /// <summary>
        /// Construct a Factory with a Dictionary
        /// </summary>
        public RepositoryFactory(IRepositoryProvider<IResultStoreUow> repositoryProvider)
        {
            repositoryFactories = GetConfigRepositoryFactories(repositoryProvider);
        }

        /// <summary>
        /// Construct a Factory with a custom Dictionary
        /// </summary>
        public RepositoryFactory(IDictionary<Type, Func<IBaseContext<IResultStoreUow>, IDatabase, object>> factories)
        {
            // The caller's dictionary is kept by reference, so later changes to it show up in
            // lookups.
            repositoryFactories = factories;
        }

        /// <summary>
        ///  Gets the function that creates the repository (of type T).
        /// </summary>
        public Func<IBaseContext<IResultStoreUow>, IDatabase, object> GetRepositoryFactory<T>()
        {
            Func<IBaseContext<IResultStoreUow>, IDatabase, object> factory;
            // An unregistered T leaves factory null, so callers get null rather than an exception
            // and must check it.
            repositoryFactories.TryGetValue(typeof(T), out factory);
            return factory;
        }
    }
}
