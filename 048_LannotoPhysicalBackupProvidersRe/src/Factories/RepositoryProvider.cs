/*
 * Hands out repositories for the result-store unit of work, building each one on first request and
 * reusing it afterwards. Repositories are cached per requested type. Builders come from the caller
 * or from a RepositoryFactory that is given this provider. DbContext and Database should be set
 * before the first build, because they are handed to the builder at that moment.
 */
namespace Lannoto.PhysicalBackup.Providers.ResultStore.Factories
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Common.Database.Contract.Interface;
    using Interfaces;

    public class RepositoryProvider : IRepositoryProvider<IResultStoreUow>
    {
        private readonly RepositoryFactory _repositoryFactory;

        protected Dictionary<Type, object> Repositories { get; private set; }

        public IBaseContext<IResultStoreUow> DbContext { get; set; }
        public IDatabase Database { get; set; }

        public RepositoryProvider()
        {
            _repositoryFactory = new RepositoryFactory(this);
            Repositories = new Dictionary<Type, object>();
        }

        /// <summary>
        /// A cached null counts as missing, so a type stored as null through SetRepository gets
        /// rebuilt. Once a type is cached, any factory passed here is ignored.
        /// </summary>
        public virtual T GetRepository<T>(Func<IBaseContext<IResultStoreUow>, IDatabase, object> factory = null) where T : class
        {
            Repositories.TryGetValue(typeof(T), out var repo);

            if (repo != null)
            {
                return (T)repo;
            }

            return MakeRepository<T>(factory, DbContext, Database);
        }

        protected virtual T MakeRepository<T>(Func<IBaseContext<IResultStoreUow>, IDatabase, object> factory, IBaseContext<IResultStoreUow> dbContext, IDatabase database)
        {
            var f = factory ?? _repositoryFactory.GetRepositoryFactory<T>();
            if (f == null)
            {
                // Thrown instead of returning null, for example for any type other than IResults
                // when no factory is passed.
                throw new NotImplementedException("No factory for repository type, " + typeof(T).FullName);
            }

            var repo = (T)f(dbContext, database);
            Repositories[typeof(T)] = repo;
            return repo;
        }

        public void SetRepository<T>(T repository)
        {
            Repositories[typeof(T)] = repository;
        }
    }
}
