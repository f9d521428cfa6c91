/*
 * Serves the lock and deleted-block calls of one client connection. Initialize authenticates the
 * job, binds the instance to a location manager and hooks the channel's Closed and Faulted events.
 * The lock methods take locks through that manager and record each held lock in locationLocks, so
 * Shutdown or a channel close can release whatever the client left behind. The realm methods need
 * SetRealm first, and EnterDeletingBlocksMode must come before LeaveDeletingBlocksMode. Failures
 * are logged and rethrown unchanged to the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Store.Services.Contracts;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Services.Dedup.S3
{
    /// <summary>
    /// Per connection instance of the Consistent Service
    /// </summary>
    internal class ConsistentService : IConsistentService
    {
        // May be accessed while locked, but not changed
        private readonly object locationLocksMutex = new object();
        /// <summary>
        /// Keys this connection currently holds, compared ordinally (case-sensitive). An entry is
        /// added only after its lock is acquired and removed only after it is released, so the
        /// count equals the locks still held.
        /// </summary>
        private Dictionary<string, LockHolder> locationLocks =
            new Dictionary<string, LockHolder>(StringComparer.Ordinal);

        /// <summary>
        /// Set once by Initialize, and only after authentication succeeds. A non-null value makes
        /// any later Initialize call fail.
        /// </summary>
        private string jobId;
        /// <summary>
        /// Non-null only after Initialize completes. The lock methods check it to refuse calls on
        /// an uninitialised connection.
        /// </summary>
        private ConsistentLocationManager locationManager;
        private ILogProvider logger;
        private IJobAuthenticator authenticator;

        /// <summary>
        /// True between a successful EnterDeletingBlocksMode and a successful
        /// LeaveDeletingBlocksMode, so cleanup knows whether to leave the mode on the client's
        /// behalf.
        /// </summary>
        private bool deletingBlocksMode;
        /// <summary>
        /// Set once by SetRealm. Every deleted-block method refuses to run while it is null.
        /// </summary>
        private ConsistentRealmManager realmManager;

        #region Lifetime management

        public void Initialize(string jobId, string authToken, string backupLocationId)
        {
            try
            {
                // Both are assigned before any check, so the catch block can log validation and
                // authentication failures.
                logger = Service.wcfConsistentServiceLogger;
                authenticator = Service.authenticator;

                if (String.IsNullOrWhiteSpace(jobId))
                {
                    throw new ArgumentNullException("jobId");
                }
                // Initialize may succeed only once per connection. A second call is rejected even
                // when it names the same job.
                if (this.jobId != null)
                {
                    throw new InvalidOperationException("Already initialised (job)");
                }
                if (locationManager != null)
                {
                    throw new InvalidOperationException("Already initialised (manager)");
                }

                // Authentication runs before any state is stored. A failed attempt leaves the
                // instance untouched, so Initialize can be called again.
                if (!authenticator.AuthenticateJob(jobId, authToken))
                {
                    throw new InvalidOperationException("Authentication Failure");
                }

                // From here on jobId is set. If a later step throws, a retry fails with "Already
                // initialised (job)" rather than running again.
                this.jobId = jobId;
                logger.Trace(this, MethodBase.GetCurrentMethod(),
                    "Initializing " + jobId + ", location " + backupLocationId);

                // Ties cleanup to the WCF channel's lifetime: when the channel closes, the same
                // cleanup as Shutdown runs even if the client never calls Shutdown.
                // OperationContext.Current is available here because Initialize runs as a service
                // operation.
                OperationContext.Current.Channel.Closed += OnChannelClosed;
                OperationContext.Current.Channel.Faulted += OnChannelFaulted;

                // Last step of Initialize. Only once it returns do the lock methods stop reporting
                // "Not initialised".
                locationManager = ConsistentManager.Instance.GetOrCreateLocationManager(backupLocationId);
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Returns how many locks the client still held at shutdown, which is 0 when every acquired
        /// key was released explicitly.
        /// </summary>
        public int Shutdown()
        {
            try
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Shutdown " + jobId);

                // Failures here are only logged, so the locks below are still released.
                SafeLeaveDeletingBlocksMode();
                return ReleaseStaleLocks();
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Only logs. Locks and deleting-blocks mode are released in OnChannelClosed or Shutdown,
        /// not here.
        /// </summary>
        private void OnChannelFaulted(object sender, EventArgs e)
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Channel faulted " + jobId);
        }

        private void OnChannelClosed(object sender, EventArgs e)
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Channel closed " + jobId);

            // Both steps tolerate having already run: after Shutdown the mode flag is false and
            // the dictionary is empty, so a later close finds nothing to do.
            SafeLeaveDeletingBlocksMode();
            ReleaseStaleLocks();
        }

        /// <summary>
        /// Leaves deleting-blocks mode only if this connection entered it, and swallows failures so
        /// the caller can go on to release locks.
        /// </summary>
        private void SafeLeaveDeletingBlocksMode()
        {
            if (deletingBlocksMode)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Leaving deleting blocks mode " + jobId);
                try
                {
                    LeaveDeletingBlocksMode();
                }
                catch (Exception x)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to leave deleting blocks mode", x);
                }
            }
        }

        /// <summary>
        /// Releases every lock the connection still holds and returns how many there were. The
        /// mutex is held for the whole loop, so no other call on this instance can add or remove
        /// entries meanwhile.
        /// </summary>
        private int ReleaseStaleLocks()
        {
            lock (locationLocksMutex)
            {
                int staleLocksCount = locationLocks.Count;

                logger.Trace(this, MethodBase.GetCurrentMethod(),
                    string.Format("Found {0} stale locks", staleLocksCount));

                if (staleLocksCount > 0)
                {
                    foreach (LockHolder staleLock in locationLocks.Values)
                    {
                        try
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(),
                                string.Format("Releasing stale lock: {0}", staleLock.LockData));

                            // A failed release is logged and skipped. Example: with 3 entries
                            // where the second throws, the method still returns 3.
                            staleLock.ReleaseLock();
                        }
                        catch (Exception e)
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                        }
                    }
                    // Clears all entries, including any whose release threw, so those holders are
                    // no longer tracked.
                    locationLocks.Clear();
                }
                return staleLocksCount;
            }
        }

        #endregion Lifetime management


        #region Lock methods

        /// <summary>
        /// Returns an empty LockResult when the lock was not obtained within the timeout, or a
        /// result carrying the lock's current data bytes when it was. The connection may hold at
        /// most one lock per key.
        /// </summary>
        public LockResult AcquireLock(LockMode lockMode, string key, TimeSpan timeout)
        {
            try
            {
                if (locationManager == null)
                {
                    throw new InvalidOperationException("Not initialised");
                }

                if (String.IsNullOrWhiteSpace(key))
                {
                    throw new ArgumentNullException("key");
                }

                // A zero timeout is allowed and means a single attempt without waiting.
                if (timeout < TimeSpan.Zero)
                {
                    throw new ArgumentException("Timeout cannot be negative", "timeout");
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(),
                    String.Format("{0} Acquiring {1} on {2}", jobId, lockMode, key));

                LockHolder lockHolder;
                lock (locationLocksMutex)
                {
                    // Rejects a second lock on a key this connection already holds. The mutex is
                    // released before the possibly long wait below.
                    if (locationLocks.ContainsKey(key))
                    {
                        throw new InvalidOperationException("Process has already locked key " + key);
                    }
                }

                // The timeout may not be reflective of the actual elapsed time between 'trying to acquire' and 'actually acquired'
                // However, since this command is executed serially per key, nothing else is acquiring the lock concurrently
                // As such, there's no need to account for elapsed time within the timeout

                // Actually get the lock while not locking 
                lockHolder = locationManager.AcquireBackupLocationLock(lockMode, key, timeout);
                // A null holder means the location manager could not grant the lock in time.
                // Nothing is recorded in that case.
                if (lockHolder == null)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Not acquired");
                    return new LockResult();
                }

                // Add the lock holder to the collection
                lock (locationLocksMutex)
                {
                    try
                    {
                        // If the same key was added between the check above and this point, Add
                        // throws. The lock just obtained is then released and the exception
                        // rethrown, so no lock is left held without being tracked.
                        locationLocks.Add(key, lockHolder);
                    }
                    catch (Exception x)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to add lock holder for key " + key,
                            x);
                        try
                        {
                            lockHolder.ReleaseLock();
                        }
                        catch (Exception e)
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(),
                                "Failed to release lock for key " + key, e);
                        }
                        throw;
                    }
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Acquired");
                return new LockResult(lockHolder.LockData.Data);
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Returns false when this connection does not hold the key. A null key makes
        /// Dictionary.TryGetValue throw ArgumentNullException, which is logged and rethrown.
        /// </summary>
        public bool ReleaseLock(string key)
        {
            try
            {
                if (locationManager == null)
                {
                    throw new InvalidOperationException("Not initialised");
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), jobId + " Releasing on " + key);

                lock (locationLocksMutex)
                {
                    LockHolder lockHolder;
                    if (!locationLocks.TryGetValue(key, out lockHolder))
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Not released");
                        return false;
                    }

                    // Released before the entry is removed: if ReleaseLock throws, the key stays
                    // in locationLocks and is retried by Shutdown or the channel close.
                    lockHolder.ReleaseLock();
                    locationLocks.Remove(key);

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Released");
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Replaces the data attached to a key this connection holds with a write lock, and returns
        /// the previous bytes, which may be null. The bytes are stored on the shared LockData, not
        /// on the holder, so they remain after this holder releases.
        /// </summary>
        public byte[] SetLockData(string key, byte[] lockData)
        {
            try
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), jobId + " Setting lock data on " + key);

                lock (locationLocksMutex)
                {
                    LockHolder lockHolder;
                    if (!locationLocks.TryGetValue(key, out lockHolder))
                    {
                        throw new InvalidOperationException("Process did not lock key " + key);
                    }

                    // Read holders may only see the data, which AcquireLock returns in its
                    // LockResult. Changing it requires the exclusive mode.
                    if (lockHolder.LockMode != LockMode.Write)
                    {
                        throw new InvalidOperationException("Exclusive lock is required for key " + key);
                    }

                    byte[] previousLockData = lockHolder.LockData.Data;
                    lockHolder.LockData.Data = lockData;
                    return previousLockData;
                }
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Deletes the named keys through the location manager and returns the count it reports. A
        /// null or empty array returns 0 without calling the manager.
        /// </summary>
        public uint DeleteLocks(string[] keys)
        {
            try
            {
                if (locationManager == null)
                {
                    throw new InvalidOperationException("Not initialised");
                }

                int keysCount = keys == null ? 0 : keys.Length;
                logger.Trace(this, MethodBase.GetCurrentMethod(),
                    string.Format("{0} Deleting {1} locks", jobId, keysCount));

                if (keysCount == 0)
                {
                    return 0;
                }

                return locationManager.DeleteBackupLocationLocks(keys);
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        public uint DeleteLocksByPrefix(string keyPrefix)
        {
            try
            {
                if (locationManager == null)
                {
                    throw new InvalidOperationException("Not initialised");
                }

                // An empty prefix is rejected, while a whitespace prefix such as " " is passed on
                // to the location manager.
                if (String.IsNullOrEmpty(keyPrefix)) // Don't use IsNullOrWhitespace
                {
                    throw new ArgumentException("Prefix required");
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(),
                    jobId + " Deleting keys starting with '" + keyPrefix + "'");

                return locationManager.DeleteBackupLocationLocksByPrefix(keyPrefix);
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        #endregion Lock methods

        #region Misc methods

        /// <summary>
        /// Server local time with its UTC offset, so clients can measure time against the service
        /// clock.
        /// </summary>
        public DateTimeOffset GetNow()
        {
            // No logging, as this is called quite frequently
            try
            {
                return DateTimeOffset.Now;
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        public TimeSpan GetTimeout()
        {
            // No logging, as this is called quite frequently
            try
            {
                // Read from the service overrides on every call, so a changed override applies to
                // the next call.
                return Service.GetDedupServiceOverrides(logger).ConsistentServiceTimeout;
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Binds the connection to one realm for the deleted-block methods. It does not require
        /// Initialize, and it may be called only once.
        /// </summary>
        public void SetRealm(Guid realmId)
        {
            try
            {
                // Guid.Empty is treated as a missing realm id.
                if (realmId == Guid.Empty)
                {
                    throw new ArgumentNullException();
                }

                if (realmManager != null)
                {
                    throw new InvalidOperationException("SetRealm was already called");
                }

                realmManager = ConsistentManager.Instance.GetOrCreateRealmManager(realmId);
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        #endregion Misc methods

        #region Deleting block methods

        /// <summary>
        /// Enters deleting-blocks mode through the realm manager at most once per connection.
        /// </summary>
        public void EnterDeletingBlocksMode()
        {
            try
            {
                if (realmManager == null)
                {
                    throw new InvalidOperationException("Call SetRealm first");
                }
                if (deletingBlocksMode)
                {
                    throw new InvalidOperationException("EnterDeletingBlocksMode already called");
                }

                realmManager.EnterDeletingBlocksMode();
                // The flag is set only after the realm manager call succeeds. If that call throws,
                // the connection stays outside the mode.
                deletingBlocksMode = true;
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Must pair with a prior EnterDeletingBlocksMode on this connection, and is also called by
        /// SafeLeaveDeletingBlocksMode during cleanup.
        /// </summary>
        public void LeaveDeletingBlocksMode()
        {
            try
            {
                if (realmManager == null)
                {
                    throw new InvalidOperationException("Call SetRealm first");
                }
                if (!deletingBlocksMode)
                {
                    throw new InvalidOperationException("Call EnterDeletingBlocksMode first");
                }

                realmManager.LeaveDeletingBlocksMode();
                // If the realm manager call throws, the flag stays true, so cleanup tries to leave
                // the mode again.
                deletingBlocksMode = false;
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Forwards the checksums to the realm manager. It does not check deletingBlocksMode.
        /// </summary>
        public void AddDeletedBlocks(byte[][] blockChecksums)
        {
            try
            {
                if (realmManager == null)
                {
                    throw new InvalidOperationException("Call SetRealm first");
                }

                realmManager.AddDeletedBlocks(blockChecksums);
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        /// <summary>
        /// Asks the realm manager whether the checksum was recorded as deleted. It needs only
        /// SetRealm.
        /// </summary>
        public bool WasBlockDeleted(byte[] blockChecksum)
        {
            try
            {
                if (realmManager == null)
                {
                    throw new InvalidOperationException("Call SetRealm first");
                }

                return realmManager.WasBlockDeleted(blockChecksum);
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        public bool HasDeletedBlocks()
        {
            try
            {
                if (realmManager == null)
                {
                    throw new InvalidOperationException("Call SetRealm first");
                }

                return realmManager.HasDeletedBlocks();
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed", e);
                throw;
            }
        }

        #endregion Deleting block methods
    }
}
