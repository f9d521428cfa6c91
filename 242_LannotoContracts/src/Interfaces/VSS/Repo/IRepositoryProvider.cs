/*
 * Supplies typed repositories built on the shared context and connection, optionally through a
 * factory receiving both; SetRepository registers a ready instance.
 */
using Lannoto.Contracts.Interfaces.Database;
using System;

namespace Lannoto.Contracts.Interfaces.VSS.Repo
{
    public interface IRepositoryProvider
    {
        IDatabaseContext DbContext { get; set; }
        IDatabase connectionProvider { get; set; }
        T GetRepository<T>(Func<IDatabaseContext, IDatabase, Object> factory = null) where T : class;
        void SetRepository<T>(T repository);
    }
}
