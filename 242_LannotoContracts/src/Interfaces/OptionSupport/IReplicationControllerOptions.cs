/*
 * Replication tuning: the sending thread count, a connection limit, and timeouts for queues,
 * files, sessions, attach, locks, making a VM live, rollback and seed import, plus a seed
 * keep-alive interval.
 */
using System;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IReplicationControllerOptions : IOptions
    {
        TimeSpan WaitForSeedImportTimeout { get; }
        TimeSpan QueueBlockTimeout { get; }
        int SendingThreadCount { get; }
        int SendingMaxConcurrentConnections { get; }
        TimeSpan DeQueueBlockTimeout { get; }
        TimeSpan EndFileTimeout { get; }
        TimeSpan WaitResourceTimeout { get; }
        TimeSpan EndSessionTimeout { get; }
        /// <summary>
        /// EndSession, Attach and Rollback each have a separate 2012 timeout, so callers choose
        /// which member to read.
        /// </summary>
        TimeSpan EndSessionTimeout2012 { get; }
        TimeSpan EndSessionShortTimeout { get; }
        TimeSpan AttachDiscardTimeout { get; }
        TimeSpan AttachTimeout2012 { get; }
        TimeSpan WaitLockTimeout { get; }
        TimeSpan MakeVmLiveTimeout { get; }
        TimeSpan RollbackTimeout { get; }
        TimeSpan RollbackTimeout2012 { get; }
        TimeSpan SeedImportKeepAliveSourceInterval { get; }
    }
}
