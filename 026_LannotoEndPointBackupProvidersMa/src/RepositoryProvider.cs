/*
 * Supplies and caches one repository per requested type for the key vault unit of work.
 * GetRepository returns the cached instance when there is one. Otherwise MakeRepository builds one
 * with a caller-supplied delegate, or else with the RepositoryFactory entry for the type, and
 * caches it. DbContext and Database are read at that moment and stay fixed in the cached instance,
 * so they must be set before the first request for each type.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Factories;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Interfaces;

namespace Lannoto.EndPointBackup.Providers.Manager.KeyVault
{
    /// <summary>
    /// Repository Provider
    /// </summary>
    public class RepositoryProvider : IRepositoryProvider<IKeyVaultUow>
    {
        private readonly RepositoryFactory repositoryFactory;

        /// <summary>
        /// Repositories
        /// </summary>
        protected Dictionary<Type, object> Repositories { get; private set; }

        /// <summary>
        /// DbContext
        /// </summary>
        public IBaseContext<IKeyVaultUow> DbContext { get; set; }

        /// <summary>
        /// Database
        /// </summary>
        public IDatabase Database { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public RepositoryProvider()
        {
            // Passing this means repositories built from the default table receive this provider.
            this.repositoryFactory = new RepositoryFactory(this);
            this.Repositories = new Dictionary<Type, object>();
        }

        /// <summary>
        /// Get repository
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="factory"></param>
        /// <returns></returns>
        public virtual T GetRepository<T>(Func<IBaseContext<IKeyVaultUow>, IDatabase, object> factory = null) where T : class
        {
            object repo;
            this.Repositories.TryGetValue(typeof(T), out repo);
            // A factory passed in is ignored once the type is cached.
            if (repo != null)
            {
                return (T)repo;
            }
            
            return this.MakeRepository<T>(factory, this.DbContext, this.Database);
        }

        /// <summary>
        /// Make repository
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="factory"></param>
        /// <param name="dbContext"></param>
        /// <param name="database"></param>
        /// <returns></returns>
        protected virtual T MakeRepository<T>(Func<IBaseContext<IKeyVaultUow>, IDatabase, object> factory, IBaseContext<IKeyVaultUow> dbContext, IDatabase database)
        {
            var f = factory ?? this.repositoryFactory.GetRepositoryFactory<T>();
            if (f == null)
            {
                throw new NotImplementedException($"No factory for repository type, {typeof(T).FullName}");
            }
            
            // The delegate returns object, so a result that is not assignable to T throws
            // InvalidCastException here.
            var repo = (T)f(dbContext, database);
            // Indexer assignment overwrites any earlier entry instead of throwing on a duplicate
            // key.
            this.Repositories[typeof(T)] = repo;
            return repo;
        }

        /// <summary>
        /// Set repository
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="repository"></param>
        public void SetRepository<T>(T repository)
        {
            // Seeds or replaces the cached instance, so later GetRepository calls for T return it
            // without using any factory.
            this.Repositories[typeof(T)] = repository;
        }
    }
}
