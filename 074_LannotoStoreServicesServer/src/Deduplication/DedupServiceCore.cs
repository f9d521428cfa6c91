/*
 * Serves one deduplication session for a single realm. StartSession must run first. It resolves
 * the realm from the operation's parameters and gets that realm's tracking handler from the
 * DeduplicationManager, and lookups, tracking and untracking are then forwarded to that handler.
 * Untracking is counted under a mutex: only the first StartUntracking and the stop that balances
 * it notify the manager, and untracking calls are refused while the count is not positive.
 * StopSession, also reached through Dispose, ends any active untracking and hands the handler's
 * manager back to the DeduplicationManager for a pending save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Operations;

namespace Lannoto.Store.Services.Server.Deduplication
{
    internal sealed class DedupServiceCore : IDeduplicationService, IDisposable
    {
        /// <summary>
        /// Shared by every instance. Once this much time has passed since a session's first
        /// rebuilding call, its rebuilding track calls start reporting the rebuild event to the
        /// manager.
        /// </summary>
        private static TimeSpan rebuildTime = TimeSpan.FromMinutes(5);

        private readonly DeduplicationManager dedupManager;
        private readonly OperationManager operationManager;
        private ITrackingHandler trackingHandler;
        private Guid realmId;
        /// <summary>
        /// Null until the first rebuilding track call. It is created then and never replaced, so it
        /// measures time since that first call.
        /// </summary>
        private Deadline deadline;

        /// <summary>
        /// Number of outstanding StartUntracking calls. StopSession drives it far below zero so
        /// that later untracking calls fail.
        /// </summary>
        private int untrackingCount;
        private readonly object untrackingMutex = new object();

        public DedupServiceCore(DeduplicationManager dedupManager, OperationManager operationManager)
        {
            this.dedupManager = dedupManager;
            this.operationManager = operationManager;
        }

        #region IDeduplicationService implementation

        public void StartSession(ServiceAuthDetails authDetails, Guid operationId)
        {
            // StopSession clears the handler but keeps realmId, so after a stopped session the
            // second check still refuses a restart.
            if (trackingHandler != null)
            {
                throw new InvalidOperationException("Session was already initialized");
            }

            if (realmId != Guid.Empty)
            {
                throw new InvalidOperationException("StartSession was already called");
            }

            OperationData operationData = this.operationManager.GetOperation(operationId);
            // A missing operation and parameters of another type both yield Guid.Empty. realmId
            // then stays empty, so a failed call can be retried.
            this.realmId = (operationData?.Parameters as RealmOperationParameters)?.RealmId ?? Guid.Empty;
            if (this.realmId == Guid.Empty)
            {
                throw new ArgumentException("Realm ID cannot be deduced");
            }

            Tracer.Info($"Initializing dedup service core for realm {this.realmId}", this, nameof(StartSession));
            this.trackingHandler = this.dedupManager.CreateOrGetTrackingHandler(this.realmId);
        }

        public Lannoto.Store.Contracts.Blocks.BlockDedup LookupBlock(byte[] hash)
        {
            if (hash == null)
            {
                throw new ArgumentException(nameof(hash));
            }

            return this.trackingHandler.LookupBlock(hash);
        }

        public void TrackBlock(TrackBlockInfo block, bool rebuilding = false)
        {
            // Both the checksum and the address must be present; if either is null, the call is
            // rejected before any state changes.
            if (block.PlaintextChecksum == null || block.BlockAddress == null)
            {
                throw new ArgumentException(nameof(block));
            }

            if (rebuilding)
            {
                // The first rebuilding call starts the five-minute timer. After it expires, every
                // later rebuilding call updates the realm's last rebuild event. For example, calls
                // at minutes 0, 3 and 6 update only at minute 6.
                if (this.deadline == null)
                {
                    this.deadline = new Deadline(rebuildTime);
                }
                else if (this.deadline.Expired)
                {
                    Tracer.Info("Updating last rebuild time", this, nameof(TrackBlock));
                    this.dedupManager.UpdateLastRebuildEvent(this.realmId);
                }
            }

            this.trackingHandler.TrackBlock(block, rebuilding);
        }

        public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false)
        {
            // Uses the same rebuild timing as TrackBlock, but checks it once per batch rather than
            // once per block. Blocks are not validated here.
            if (rebuilding)
            {
                if (this.deadline == null)
                {
                    this.deadline = new Deadline(rebuildTime);
                }
                else if (this.deadline.Expired)
                {
                    Tracer.Info("Updating last rebuild time", this, nameof(TrackBlocks));
                    this.dedupManager.UpdateLastRebuildEvent(this.realmId);
                }
            }

            foreach (var block in blocks)
            {
                this.trackingHandler.TrackBlock(block, rebuilding);
            }
        }

        public bool StartUntracking()
        {
            lock (this.untrackingMutex)
            {
                ++this.untrackingCount;
                // The count went from 0 to 1, so only this caller switches the manager into
                // untracking and gets true. Nested callers get false.
                if (this.untrackingCount == 1)
                {
                    this.dedupManager.StartUntracking(this.realmId);
                    return true;
                }

                if (this.untrackingCount > 0)
                {
                    return false;
                }

                // Reached only after StopSession has set the count negative. The increment is
                // undone so that the large negative value stays in place.
                --this.untrackingCount;
                throw new InvalidStateException("Mismatched calls to StartUntracking/StopUntracking");
            }
        }

        public bool StopUntracking()
        {
            lock (this.untrackingMutex)
            {
                --this.untrackingCount;
                // A count back at 0 means the last outstanding start was matched, so only this
                // call ends untracking in the manager.
                if (this.untrackingCount == 0)
                {
                    this.dedupManager.StopUntracking(this.realmId);
                    return true;
                }

                if (this.untrackingCount > 0)
                {
                    return false;
                }

                // A stop with no matching start, or one made after StopSession, is undone and
                // reported, so the count never goes negative this way.
                ++this.untrackingCount;
                throw new InvalidStateException("Mismatched calls to StartUntracking/StopUntracking");
            }
        }

        public void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks)
        {
            if (this.realmId == Guid.Empty)
            {
                throw new InvalidStateException("Session is not started");
            }

            // Holding the mutex keeps untracking from being stopped in the middle of this batch.
            lock (this.untrackingMutex)
            {
                if (this.untrackingCount <= 0)
                {
                    throw new InvalidStateException("Untracking is not started");
                }

                this.trackingHandler.UntrackBlocks(blocks);
            }
        }

        public void UntrackBlocksByFreeSpace(int ppfId, IEnumerable<UInt32ClosedInterval> freeSpaceIntervals)
        {
            if (this.realmId == Guid.Empty)
            {
                throw new InvalidStateException("Session is not started");
            }

            lock (this.untrackingMutex)
            {
                if (this.untrackingCount <= 0)
                {
                    throw new InvalidStateException("Untracking is not started");
                }

                // If the amount of intervals exceeds 5000, it will split the request into chuncks of 5000, otherwise it will not split
                IEnumerable<List<UInt32ClosedInterval>> intervalsChunks = Split(freeSpaceIntervals, 5000);
                // For example, 12,000 intervals reach the handler as chunks of 5,000, 5,000 and
                // 2,000, all under the same lock.
                long numberOfRemoved = 0;
                foreach (List<UInt32ClosedInterval> chunck in intervalsChunks)
                {
                    numberOfRemoved += this.trackingHandler.UnTrackBlocksByFreeIntervals(ppfId, chunck);
                }
            }
        }

        public void StopSession()
        {
            try
            {
                lock (this.untrackingMutex)
                {
                    // The large negative value makes any later StartUntracking or StopUntracking
                    // throw and any untracking call be refused. The manager is told to stop only
                    // if untracking was active at this point.
                    int oldCount = this.untrackingCount;
                    this.untrackingCount = -999999;
                    if (oldCount > 0)
                    {
                        this.dedupManager.StopUntracking(this.realmId);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Error while stopping session", ex, this, nameof(StopSession));
            }
            finally
            {
                // Runs even if stopping untracking failed. Setting the handler to null means
                // repeated calls, such as Dispose after an explicit StopSession, hand the manager
                // off only once.
                if (this.trackingHandler != null)
                {
                    this.dedupManager.AddTrackedBlocksManagerToPendingSave(this.realmId, this.trackingHandler.GetManager());
                    this.trackingHandler = null;
                }
            }
        }

        public void RebuildCompleted(bool success)
        {
            String successString = success ? "success" : "failed";
            Tracer.Info("Received rebuild completed: " + successString, this, nameof(RebuildCompleted));
            if (success)
            {
                // Reported for this session's realm. realmId is Guid.Empty if StartSession never
                // succeeded.
                this.dedupManager.RebuildCompleted(this.realmId);
                Tracer.Info("Set rebuild completed", this, nameof(RebuildCompleted));
            }
            else
            {
                this.dedupManager.SetRebuildError(this.realmId);
                Tracer.Info("Set rebuild error", this, nameof(RebuildCompleted));
            }
        }

        public Contracts.RebuildState CheckRealmRebuildStatus(bool rebuilding)
        {
            // Forwards the caller's rebuilding flag together with this session's realm. The
            // DeduplicationManager decides the state.
            return this.dedupManager.GetRebuildRequiredStatus(this.realmId, rebuilding);
        }

        #endregion IDeduplicationService implementation

        /// <summary>
        /// Groups items lazily into lists of at most size items. A new list is allocated after each
        /// yield, so a returned chunk is never reused. Null or empty input yields nothing, and a
        /// trailing partial list is yielded only if it is non-empty.
        /// </summary>
        private static IEnumerable<List<T>> Split<T>(IEnumerable<T> itemsList, int size)
        {
            if (itemsList == null)
            {
                yield break;
            }

            List<T> partition = new List<T>(size);
            foreach (T item in itemsList)
            {
                partition.Add(item);
                if (partition.Count == size)
                {
                    yield return partition;
                    partition = new List<T>(size);
                }
            }

            if (partition.Any())
            {
                yield return partition;
            }
        }

        #region IDisposable Implmentation
        /// <summary>
        /// When a service instance dies (normally or abnormally)
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Any failure is traced rather than thrown, so disposal always completes.
                this.StopSession();
            }
            catch (Exception exception)
            {
                Tracer.Warn("Failed to dispose dedup service core", exception, this, nameof(Dispose));
            }
        }
        #endregion IDisposable Implmentation
    }
}
