/*
 * Declares a provider that holds settable database context and connection properties and returns
 * or stores repositories by type, optionally built through a factory.
 */
using Lannoto.Contracts.Interfaces.Database;
using System;

namespace Lannoto.Contracts.Interfaces.ReplicationSummary
{
    public interface IRepositoryProvider
    {
        IDatabaseContext DbContext { get; set; }

        IDatabase ConnectionProvider { get; set; }

        T GetRepository<T>(Func<IDatabaseContext, IDatabase, object> factory = null) where T : class;

        void SetRepository<T>(T repository);
    }
}
