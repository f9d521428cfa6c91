/*
 * Defines the VSS store: schema creation plus context and unit-of-work objects, each opened
 * read-only or writable; both are disposable, so callers should dispose them once done.
 */
using System;
using System.Data;

namespace Lannoto.Contracts.Interfaces.VSS.Repo
{
    public interface IVssRepo
    {
        void CreateSchema();
        IVssRepoContext GetDbContext(Boolean readonlyMode);
        IVssRepoUow GetVssUow(Boolean readonlyMode);
    }

    public interface IVssRepoUow : IDisposable
    {
        void SaveChanges();
        Repositories.ISnapshotRequests SnapshotRequests { get; }
    }

    public interface IVssRepoContext : IDisposable
    {
        IDbCommand CreateCommand();
        void SaveChanges();
    }
}
