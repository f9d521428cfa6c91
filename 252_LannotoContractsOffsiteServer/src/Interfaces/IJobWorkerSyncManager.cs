/*
 * Coordinates job workers. It checks and sets job activation, reports on exclusive operations, and
 * hands out per-realm read or write locks as IDisposable handles, each acquired within a timeout.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.OffsiteServer.Data.Jobs;
using System;

namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
  public interface IJobWorkerSyncManager
  {
    ActivateJobStatus IsActivatedAndActivateIfNot(Job job, ActiveJobCheckerType checkerType);
    ActivateJobStatus IsExclusiveJobRunning();
    void Deactivate(Job job, ActiveJobCheckerType checkerType);
    IDisposable AcquireRealmReadLock(Guid realmId, TimeSpan timeout);
    IDisposable AcquireRealmWriteLock(Guid realmId, TimeSpan timeout);
  }
}
