/*
 * A disposable unit of work that is ended by either Commit or Rollback.
 */
using System;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
    public interface IUnitOfWork : IDisposable
    {
        void Commit();
        void Rollback();
    }
}
