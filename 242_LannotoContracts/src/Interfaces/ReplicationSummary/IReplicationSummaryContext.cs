/*
 * Declares a disposable database context that creates IDbCommand objects and has a SaveChanges
 * step.
 */
using System;
using System.Data;

namespace Lannoto.Contracts.Interfaces.ReplicationSummary
{
    public interface IReplicationSummaryContext : IDisposable
    {
        IDbCommand CreateCommand();
        void SaveChanges();
    }
}
