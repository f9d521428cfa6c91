/*
 * Declares a disposable unit of work that exposes the infrastructure, replication and target-host
 * repositories behind one SaveChanges call.
 */
using System;

namespace Lannoto.Contracts.Interfaces.ReplicationSummary
{
    public interface IReplicationSummaryUow: IDisposable
    {
        void SaveChanges();
        IInfrastructureSummary Infrastructure { get; }
        IReplication Replication { get; }
        IReplicationTargetHost ReplicationTargetHost { get; }
    }
}
