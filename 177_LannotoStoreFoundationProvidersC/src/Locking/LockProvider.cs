/*
 * Wraps ILockingService as an ILockProvider whose locks belong to a term opened for one lock
 * group. StartTerm has to be called before locks are acquired, and releasing the provider stops
 * the term. Each successful acquisition returns a Lock holding the service's token, and the
 * extension methods run a piece of work while such a lock is held, then release it.
 */
using Lannoto.Common.Utils;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Exceptions;
using Lannoto.Store.Services.Contracts;
using System;

namespace Lannoto.Store.Foundation.Providers.Common.Locking
{
    /// <summary>
    /// Low level intra-term locks
    /// </summary>
    internal sealed class LockProvider : Releasable, ILockProvider
    {
        private readonly ILockingService lockingService;
        private readonly ServiceAuthDetails serviceAuthDetails;
        private readonly string lockGroupId;

        public LockProvider(ILockingService lockingService, ServiceAuthDetails serviceAuthDetails, string lockGroupId)
        {
            this.lockingService = lockingService;
            this.serviceAuthDetails = serviceAuthDetails;
            this.lockGroupId = lockGroupId;
        }

        public void StartTerm()
        {
            lockingService.StartTerm(serviceAuthDetails, lockGroupId);
        }

        public override void Release()
        {
            lockingService.StopTerm();
        }

        public IReleasable AcquireLock(string key, LockMode lockMode, TimeSpan timeout)
        {
            // A token of 0 is treated as failure and turned into LockingServiceException; any
            // other value is kept so that the lock can be released later.
            ulong lockToken = lockingService.AcquireLock(key, lockMode, timeout);
            if (lockToken == 0)
            {
                throw new LockingServiceException($"Could not acquire {lockMode} lock on key {key}");
            }

            return new Lock(lockingService, lockToken);
        }

        /// <summary>
        /// Low level lock
        /// </summary>
        private sealed class Lock : Releasable
        {
            private readonly ILockingService _lockingService;
            private readonly ulong _lockToken;

            // For now, this allows us to mask the problem of the same lock being released multiple times.
            // During certain steps in the restore pipeline, we may release all locks before throwing an exception
            // Upon coming out of the pipeline, all locks are then released again
            private bool _released;

            public Lock(ILockingService lockingService, ulong lockToken)
            {
                _lockingService = lockingService;
                _lockToken = lockToken;
            }

            public override void Release()
            {
                // Short-circuit evaluation: once a release has returned true, later calls skip the
                // service entirely; if the service returns false, the flag stays false and the
                // next Release tries again.
                _released = _released || _lockingService.ReleaseLock(_lockToken);
            }
        }
    }

    public static class LockProviderExtensions
    {
        public static T WhileLocked<T>(this ILockProvider lockProvider, string key, LockMode lockMode, TimeSpan timeout, Func<T> doWork)
        {
            using (IReleasable heldLock = lockProvider.AcquireLock(key, lockMode, timeout))
            {
                // The lock is released right after the work returns; if doWork throws, this line
                // is skipped and only the using block's dispose runs.
                T result = doWork();
                heldLock.Release();
                return result;
            }
        }

        public static void WhileLocked(this ILockProvider lockProvider, string key, LockMode lockMode, TimeSpan timeout, Action doWork)
        {
            using (IReleasable heldLock = lockProvider.AcquireLock(key, lockMode, timeout))
            {
                // Same order as the generic overload: explicit release on success, with only the
                // using block's dispose if doWork throws.
                doWork();
                heldLock.Release();
            }
        }
    }
}
