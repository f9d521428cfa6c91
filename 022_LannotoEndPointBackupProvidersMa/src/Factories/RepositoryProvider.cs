/*
 * Holds one cached repository per requested type and builds missing ones with a factory the caller
 * supplies or one looked up from RepositoryFactory. Database and DbContext are passed to a factory
 * only when it first builds a repository. Set them before the first GetRepository call for a type,
 * because the cached instance keeps whatever values it was built with.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.EndPointBackup.Providers.Manager.Config.Interfaces;

namespace Lannoto.EndPointBackup.Providers.Manager.Config.Factories
{
    public class RepositoryProvider : IRepositoryProvider<IConfigUow>
    {
        #region Private Properties

        private readonly RepositoryFactory repositoryFactory;

        #endregion

        public IDatabase Database { get; set; }

        public IBaseContext<IConfigUow> DbContext { get; set; }
        /// <summary>
        /// Cached repositories
        /// </summary>
        protected Dictionary<Type, dynamic> Repositories { get; private set; }

        public RepositoryProvider()
        {
            Repositories = new Dictionary<Type, dynamic>();
            repositoryFactory = new RepositoryFactory(this);
        }

        public virtual T GetRepository<T>(Func<IBaseContext<IConfigUow>, IDatabase, dynamic> factory = null)
            where T : class
        {
            // A type that was never cached and one cached as null both leave repo null, so both
            // fall through to building a new repository.
            Repositories.TryGetValue(typeof(T), out var repo);

            if (repo != null)
            {
                return (T)repo;
            }

            return MakeRepository<T>(factory, DbContext, Database);
        }

        protected virtual T MakeRepository<T>(Func<IBaseContext<IConfigUow>, IDatabase, dynamic> factory, IBaseContext<IConfigUow> dbContext, IDatabase database)
        {
            // A factory passed by the caller takes priority over the looked-up one. The exception
            // is thrown only when neither exists.
            var f = factory ?? repositoryFactory.GetRepositoryFactory<T>();

            if (f == null)
            {
                throw new NotImplementedException("No factory for repository type " + typeof(T).FullName + ".");
            }

            T repository = f(dbContext, database);

            // Once a repository is cached, later GetRepository calls for T return it and ignore
            // any factory they pass.
            Repositories[typeof(T)] = repository;

            return repository;
        }

        /// <summary>
        /// Overwrites or seeds the cached instance for T, so GetRepository returns it without
        /// building one.
        /// </summary>
        public void SetRepository<T>(T repository)
        {
            Repositories[typeof(T)] = repository;
        }
    }
}
