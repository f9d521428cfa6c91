/*
 * Turns the rows of a database command into entity objects: subclasses copy each record onto a new
 * entity through Map, and ToList runs the command and gathers one mapped entity per row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.VSS.Repo;

namespace Lannoto.Providers.VssRepo.Repositories
{

    public abstract class Repository<TEntity> where TEntity : new()
    {
        protected abstract void Map(IDataRecord record, TEntity entity);
        protected IDatabaseContext Context { get; private set; }
        protected IRepositoryProvider RepositoryProvider;


        protected Repository(IDatabaseContext context, IRepositoryProvider repositoryProvider)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            Context = context;
            RepositoryProvider = repositoryProvider;
        }

        /// <summary>
        /// The whole result set is read before returning, so the using block can close the reader
        /// once the list is complete; a command with no rows gives an empty list.
        /// </summary>
        protected IEnumerable<TEntity> ToList(IDbCommand command)
        {
            using (var reader = command.ExecuteReader())
            {

                var output = new List<TEntity>();

                while (reader.Read())
                {
                    var entity = new TEntity();

                    Map(reader, entity);

                    output.Add(entity);
                }

                return output;
            }
        }
    }
}
