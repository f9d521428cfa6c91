/*
 * Base class for repositories that run commands through a shared database context and can reach
 * sibling repositories through the repository provider. The constructor rejects a null context or
 * provider. `ToList` runs a command and builds one entity per result row. Each subclass fills that
 * entity from the row's columns by overriding `Map`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;

namespace Lannoto.Providers.OffsiteServer.Config.Repositories
{
    /// <summary>
    /// The `new()` constraint is what lets `ToList` create a blank entity for each row before `Map`
    /// fills it in.
    /// </summary>
    public abstract class Repository<TEntity> where TEntity : new()
    {
        protected Repository(IDatabaseContext context, IRepositoryProvider repositoryProvider)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (repositoryProvider == null)
            {
                throw new ArgumentNullException(nameof(repositoryProvider));
            }
            
            Context = context;
            RepositoryProvider = repositoryProvider;
        }

        protected IDatabaseContext Context { get; private set; }
        
        protected IRepositoryProvider RepositoryProvider;
        
        /// <summary>
        /// Every row is read into a list before returning, so the reader is disposed before the
        /// caller sees any entity. A query with no rows returns an empty list, not null.
        /// </summary>
        protected IEnumerable<TEntity> ToList(IDbCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                var list = new List<TEntity>();
                while (reader.Read())
                {
                    var entity = new TEntity();
                    Map(reader, entity);
                    list.Add(entity);
                }
                return list;
            }
        }

        protected abstract void Map(IDataRecord record, TEntity entity);
    }
}
