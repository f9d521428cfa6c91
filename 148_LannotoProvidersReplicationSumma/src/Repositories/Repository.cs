/*
 * Base for repositories that share one database context and turn query results into entity
 * objects. Subclasses supply Map to fill an entity from a row, and ToList runs it over each row of
 * a command's reader.
 */
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using System;
using System.Collections.Generic;
using System.Data;
using Lannoto.Common.Tracing;

namespace Lannoto.Providers.ReplicationSummary.Repositories
{
    public abstract class Repository<TEntity> where TEntity : new()
    {
        /// <summary>
        /// May be null; only the context is checked.
        /// </summary>
        protected IRepositoryProvider RepositoryProvider;
        protected IDatabaseContext Context
        {
            get;
            private set;
        }

        protected abstract void Map(IDataRecord record, TEntity entity);

        protected Repository(IDatabaseContext context, IRepositoryProvider repositoryProvider)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            this.Context = context;
            this.RepositoryProvider = repositoryProvider;
        }

        /// <summary>
        /// Reads all rows into a list before the reader is disposed and creates a new TEntity for
        /// each row; no rows gives an empty list.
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
    }
}
