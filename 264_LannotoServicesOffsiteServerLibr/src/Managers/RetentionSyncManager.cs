/*
 * Hands out per-realm reader/writer locks as disposable handles. Each realm's lock is created on
 * first request and removed once no caller is waiting on or holding it. The realm dictionary is
 * guarded by locking on itself. A pending-operation counter, changed under that lock on every path
 * through the handles, keeps an entry alive from the moment a caller registers until its handle is
 * disposed or its wait fails. Waiting on a realm lock happens outside the dictionary lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    public class RetentionSyncManager
    {
        private readonly Dictionary<Guid, RealmRetentionSyncManager> realmStates = new Dictionary<Guid, RealmRetentionSyncManager>();

        public class RealmRetentionSyncManager
        {
            private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

            public readonly RetentionSyncManager parent;
            public readonly Guid RealmId;
            /// <summary>
            /// Counts callers that have registered for this realm and not yet released or given up;
            /// Cleanup removes the realm when it reaches zero.
            /// </summary>
            public long PendingOperations;

            public RealmRetentionSyncManager(RetentionSyncManager parent, Guid realmId)
            {
                this.parent = parent;
                RealmId = realmId;
            }

            /// <summary>
            /// Must run with the outer dictionary lock held, as the handle's Dispose arranges,
            /// because it changes PendingOperations and may remove the realm entry.
            /// </summary>
            public void ReleaseReadLock()
            {
                _lock.ExitReadLock();
                PendingOperations--;
                Cleanup();
            }

            public void ReleaseWriteLock()
            {
                _lock.ExitWriteLock();
                PendingOperations--;
                Cleanup();
            }

            /// <summary>
            /// Returns null on timeout and on any exception from the lock, such as a recursive
            /// entry on the same thread, which NoRecursion forbids. The caller then undoes its
            /// registration.
            /// </summary>
            public IDisposable AcquireReadLock(TimeSpan timeout)
            {
                try
                {
                    return _lock.TryEnterReadLock(timeout) ? new ReadLock(this) : null;
                }
                catch
                {
                    return null;
                }
            }

            public IDisposable AcquireWriteLock(TimeSpan timeout)
            {
                try
                {
                    return _lock.TryEnterWriteLock(timeout) ? new WriteLock(this) : null;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// At zero the entry is removed and its lock disposed, so a later request for the realm
            /// builds a fresh instance. For example, with two readers the first release leaves one
            /// pending and keeps the entry, and the second release removes it.
            /// </summary>
            public void Cleanup()
            {
                if (PendingOperations > 0)
                    return;

                parent.Cleanup(RealmId);
                _lock.Dispose();
            }

            private class ReadLock : IDisposable
            {
                private bool disposed;
                private readonly RealmRetentionSyncManager parent;
                private readonly object disposeLock = new object();

                public ReadLock(RealmRetentionSyncManager parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// The disposed flag ensures repeated Dispose calls release the lock only once.
                /// </summary>
                public void Dispose()
                {
                    lock (disposeLock)
                    {
                        if (disposed)
                            return;

                        disposed = true;
                        // Routed through the outer manager so the release and any cleanup happen
                        // under the dictionary lock.
                        parent.parent.ReleaseReadLock(parent);
                    }
                }
            }

            private class WriteLock : IDisposable
            {
                private bool disposed;
                private readonly RealmRetentionSyncManager parent;
                private readonly object disposeLock = new object();

                public WriteLock(RealmRetentionSyncManager parent)
                {
                    this.parent = parent;
                }

                public void Dispose()
                {
                    lock (disposeLock)
                    {
                        if (disposed)
                            return;

                        disposed = true;
                        parent.parent.ReleaseWriteLock(parent);
                    }
                }
            }
        }

        private void ReleaseReadLock(RealmRetentionSyncManager locker)
        {
            lock (realmStates)
            {
                locker.ReleaseReadLock();
            }
        }

        private void ReleaseWriteLock(RealmRetentionSyncManager locker)
        {
            lock (realmStates)
            {
                locker.ReleaseWriteLock();
            }
        }

        private void Cleanup(Guid realmId) => realmStates.Remove(realmId);

        public IDisposable AcquireReadLock(Guid realmId, TimeSpan timeout)
        {
            RealmRetentionSyncManager locker;

            // Registering under the dictionary lock before waiting stops a concurrent release from
            // removing this entry while this caller waits on it.
            lock (realmStates)
            {
                if (!realmStates.TryGetValue(realmId, out locker))
                {
                    locker = new RealmRetentionSyncManager(this, realmId);

                    realmStates.Add(realmId, locker);
                }

                locker.PendingOperations++;
            }

            // The wait happens outside the dictionary lock, so the current holder can still
            // release and callers on other realms are not held up.
            var result = locker.AcquireReadLock(timeout);

            // On failure the registration is undone, and the realm is removed if nobody else is
            // pending.
            if (result == null)
                lock (realmStates)
                {
                    locker.PendingOperations--;
                    locker.Cleanup();
                }

            return result;
        }

        /// <summary>
        /// Follows the same register, wait and undo-on-failure steps as AcquireReadLock, but for
        /// exclusive access.
        /// </summary>
        public IDisposable AcquireWriteLock(Guid realmId, TimeSpan timeout)
        {
            RealmRetentionSyncManager locker;

            lock (realmStates)
            {
                if (!realmStates.TryGetValue(realmId, out locker))
                {
                    locker = new RealmRetentionSyncManager(this, realmId);

                    realmStates.Add(realmId, locker);
                }

                locker.PendingOperations++;
            }

            var result = locker.AcquireWriteLock(timeout);

            if (result == null)
                lock (realmStates)
                {
                    locker.PendingOperations--;
                    locker.Cleanup();
                }

            return result;
        }
    }
}
