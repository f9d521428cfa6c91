/*
 * Gives one client session keyed locks within a lock group. Init authenticates the caller and
 * binds the session to the group's shared LockManager. After that, AcquireLock and ReleaseLock
 * work through that manager and record each held lock in _locks under its key. Close releases
 * every lock still recorded and unbinds the session, so Init can be called again. AcquireLock and
 * ReleaseLock trace every exception and return it as ErrorInfo inside the LockResult instead of
 * throwing. HeartBeat forwards a heartbeat to the lock data of each lock this session holds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Resource.Properties;

namespace Lannoto.Store.Services.Server.Locking
{
    internal class LockingService : ILockingService, IHeartBeat
    {
        #region Private Members

        private readonly LockManagerFactory _lockManagerFactory;

        /// <summary>
        /// Null before Init and after Close. The core methods and ReleaseStaleLocks throw while it
        /// is null, and Init throws while it is set.
        /// </summary>
        private LockManager _lockManager;
        private IAuthManager _authManager;

        /// <summary>
        /// Holds only the locks of this session, one holder per key.
        /// </summary>
        private readonly ConcurrentDictionary<string, LockHolder> _locks = new ConcurrentDictionary<string, LockHolder>();

        #endregion Private Members

        #region Ctor

        public LockingService(LockManagerFactory lockManagerFactory, IAuthManager authManager)
        {
            _lockManagerFactory = lockManagerFactory;
            _authManager = authManager;
        }

        #endregion Ctor

        #region ILockingService

        /// <summary>
        /// Success is false with null ErrorInfo when the manager grants no lock, and false with
        /// ErrorInfo when an exception occurs, such as not initialized or duplicate key.
        /// </summary>
        public LockResult AcquireLock(string key, LockMode lockMode, TimeSpan timeout)
        {
            bool success = false;
            ErrorInfo errorInfo = null;

            try
            {
                success = AcquireLockCore(key, lockMode, timeout);
            }
            catch (Exception ex)
            {
                Tracer.Error("Error while acquiring lock on key " + key, ex);
                errorInfo = new ErrorInfo("LockingServiceError", typeof(Resources), ex.Message);
            }

            return new LockResult
                {
                    Success = success,
                    ErrorInfo = errorInfo
                };
        }

        private bool AcquireLockCore(string key, LockMode lockMode, TimeSpan timeout)
        {
            if (_lockManager == null)
                throw new InvalidOperationException("Locking service not initialized");

            // don't acquire locks on duplicate keys
            if (_locks.TryGetValue(key, out var existingLock))
                throw new InvalidOperationException("Lock on key " + key + " already exists");

            Tracer.Info($"Acquiring {lockMode} lock on key {key}");

            // A null holder means the manager did not grant the lock within the timeout.
            var lockHolder = _lockManager.AcquireLock(key, lockMode, timeout);

            if (lockHolder == null)
            {
                Tracer.Warn("Could not acquire lock on key " + key);
                return false;
            }

            // Two concurrent acquires of the same key in this session can both pass the earlier
            // check. GetOrAdd keeps only the first holder, and the loser releases the lock it just
            // obtained before failing, so no granted lock is left without an entry.
            if (!ReferenceEquals(_locks.GetOrAdd(key, lockHolder), lockHolder))
            {
                Tracer.Error("Lock holder of key " + key + " already exists. Releasing lock...");

                lockHolder.ReleaseLock();

                throw new InvalidOperationException("Lock holder of key " + key + " already exists");
            }

            return true;
        }

        public void Close()
        {
            if (_lockManager != null)
            {
                Tracer.Info("Closing locking service session");

                // Runs before _lockManager is cleared, because the release path throws once it is
                // null.
                ReleaseStaleLocks();

                _lockManager = null;
            }
        }

        public void Init(ServiceAuthDetails authDetails, string lockGroupId)
        {
            if (_lockManager != null)
                throw new InvalidOperationException("Locking service already initialized");

            // Authentication comes before binding, so a session only gets its group's manager
            // after Authenticate returns.
            _authManager.Authenticate(authDetails);

            Tracer.Info("Initializing locking service session. Lock group ID: " + lockGroupId);
            _lockManager = _lockManagerFactory.GetOrCreate(lockGroupId);
        }

        public LockResult ReleaseLock(string key)
        {
            bool success = false;
            ErrorInfo errorInfo = null;

            try
            {
                success = ReleaseLockCore(key);
            }
            catch (Exception ex)
            {
                Tracer.Error("Error while releasing lock on key " + key, ex);
                errorInfo = new ErrorInfo("LockingServiceError", typeof(Resources), ex.Message);
            }

            return new LockResult
                {
                    Success = success,
                    ErrorInfo = errorInfo
                };
        }

        private bool ReleaseLockCore(string key)
        {
            if (_lockManager == null)
                throw new InvalidOperationException("Locking service not initialized");

            Tracer.Info("Releasing lock on key " + key);

            // The entry is removed before ReleaseLock runs, so if the release throws, the key is
            // already gone from _locks and the error comes back as ErrorInfo.
            if (_locks.TryRemove(key, out var lockHolder))
            {
                lockHolder.ReleaseLock();

                Tracer.Info($"Released {lockHolder.LockMode} lock on key {key}");
                return true;
            }

            // An unknown key, including one already released, yields false with no ErrorInfo.
            Tracer.Warn("Could not find lock " + key);
            return false;
        }

        private void ReleaseStaleLocks()
        {
            if (_lockManager == null)
                throw new InvalidOperationException("Locking service not initialized");

            Tracer.Info("Releasing stale locks");

            int successfullyDeletedLocks = 0;

            // ToArray takes a snapshot of the keys, because each release removes its entry from
            // _locks during the loop.
            foreach (var lockKey in _locks.Keys.ToArray())
                try
                {
                    // ReleaseLock catches its own exceptions and reports them in its result. The
                    // count goes up only when that result tests true.
                    if (ReleaseLock(lockKey))
                        successfullyDeletedLocks++;
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Error while releasing lock on key " + lockKey, ex);
                }

            Tracer.Info($"Released {successfullyDeletedLocks} stale locks");
        }

        public void HeartBeat()
        {
            Tracer.Debug("Handling heartbeat");

            // Iterate using .ToArray() to prevent the "Source collection was modified" exception
            foreach (var lockData in _locks.Select(kvp => kvp.Value.LockData).ToArray())
            {
                // Each lock's heartbeat is guarded on its own, so one failure still lets the
                // remaining locks get theirs.
                try
                {
                    lockData.HeartBeat();
                }
                catch (Exception e)
                {
                    Tracer.Warn($"Failed to set heartbeat on key {lockData.Key}", e);
                }
            }
        }

        #endregion ILockingService
    }
}
