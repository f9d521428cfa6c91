/*
 * Base for the config repositories: stores a required database context, used to create commands,
 * and an unchecked repository provider, and makes each subclass copy record columns onto an entity
 * in Map.
 */
using System;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Providers.Config.Repositories
{
    public abstract class Repository<TEntity> where TEntity : new()
    {
        protected IRepositoryProvider RepositoryProvider;

        protected IDatabaseContext Context { get; private set; }
        protected abstract void Map(System.Data.IDataRecord record, TEntity entity);

        protected Repository(IDatabaseContext context, IRepositoryProvider repositoryProvider)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            Context = context;
            RepositoryProvider = repositoryProvider;
        }
    }
}
