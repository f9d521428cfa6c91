/*
 * Tracks one lockable item, identified by a group and a key, on top of a reader/writer lock that
 * is entered and exited through the same wrapper object. AcquireLock and ReleaseLock must be
 * called in matching pairs with the same LockMode. They keep a shared holder count and two
 * timestamps under a private monitor, so ReleaseTimeUtc reads as far-future while anyone holds the
 * lock and as the last release time once it is free. The purge pair takes the write lock without
 * touching that bookkeeping.
 */
using Lannoto.Common.Core.BetterThreading;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Services.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Store.Services.Server.Locking
{
    public sealed class LockData :
        IDisposable, IRenderableAsProperties
    {
        public readonly string GroupId;
        public readonly string Key;
        private readonly ReaderWriterLockUnbound actualLock;
        /// <summary>
        /// Number of current holders across both read and write modes; it should never go negative.
        /// </summary>
        private long acquireCount = 0;

        private DateTime acquireTimeUtc;
        private readonly object monitor = new object();
        /// <summary>
        /// Starts at construction time, so an entry that has never been acquired reports when it
        /// was created.
        /// </summary>
        private DateTime releaseTimeUtc = DateTime.UtcNow;

        public LockData(
            string groupId,
            string key
            )
        {
            GroupId = groupId;
            Key = key;

            actualLock = new ReaderWriterLockUnbound();
        }

        public void Dispose()
        {
            actualLock.Dispose();
        }

        public DateTime ReleaseTimeUtc
        {
            get
            {
                lock (monitor)
                {
                    return releaseTimeUtc;
                }
            }
        }

        /// <summary>
        /// The counter and timestamps change only when the underlying lock was actually entered; a
        /// timeout or refusal returns false and leaves them as they were.
        /// </summary>
        public bool AcquireLock(
            LockMode lockMode,
            TimeSpan timeout,
            CancellationToken token
            )
        {
            bool locked;
            switch (lockMode)
            {
                case LockMode.Read:
                    locked = actualLock.TryEnterReadLock(timeout, token);
                    break;
                case LockMode.Write:
                    locked = actualLock.TryEnterWriteLock(timeout, token);
                    break;

                default:
                    throw new NotSupportedException($"Lock mode {lockMode} not supported");
            }

            if (locked)
            {
                lock (monitor)
                {
                    acquireTimeUtc = DateTime.UtcNow;
                    if (0 == acquireCount)
                    {
                        // The first holder (count 0 to 1) sets the release time to the UTC
                        // maximum, marking the entry as busy. Example: two readers take counts
                        // 0→1→2, and only the first of them changes releaseTimeUtc.
                        releaseTimeUtc = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
                    }
                    else if (acquireCount < 0)
                    {
                        throw new InvalidOperationException($"Mismatched {nameof(AcquireLock)}, count={acquireCount}");
                    }
                    ++acquireCount;
                }
            }

            return locked;
        }

        /// <summary>
        /// Exits the underlying lock first and then updates the bookkeeping. Continuing the
        /// two-reader example, releases take the count 2→1 without a timestamp change, then 1→0 and
        /// stamp the current time.
        /// </summary>
        public void ReleaseLock(
            LockMode lockMode
            )
        {
            switch (lockMode)
            {
                case LockMode.Read:
                    actualLock.ExitReadLock();
                    break;
                case LockMode.Write:
                    actualLock.ExitWriteLock();
                    break;

                default:
                    throw new NotSupportedException($"Lock mode {lockMode} not supported");
            }

            lock (monitor)
            {
                if (acquireCount == 1)
                {
                    releaseTimeUtc = DateTime.UtcNow;
                }
                else if (acquireCount <= 0)
                {
                    throw new InvalidOperationException($"Mismatched {nameof(ReleaseLock)}, count={acquireCount}");
                }
                --acquireCount;
            }
        }

        /// <summary>
        /// Zero timeout, so this fails at once if any reader or writer holds the entry. It does not
        /// touch acquireCount or the timestamps.
        /// </summary>
        internal bool AcquirePurgeLock()
        {
            return actualLock.TryEnterWriteLock(TimeSpan.Zero, CancellationToken.None);
        }

        internal void ReleasePurgeLock()
        {
            actualLock.ExitWriteLock();
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            lock (monitor)
            {
                props[nameof(GroupId)] = GroupId;
                props[nameof(Key)] = Key;
                props["acquireTimeUtc"] = acquireTimeUtc;
                props["releaseTimeUtc"] = releaseTimeUtc;
                props["acquireCount"] = acquireCount;
            }
        }
    }
}
