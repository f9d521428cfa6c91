/*
 * Provides the per-key locking used by the consistent service. LockData holds a key's
 * reader-writer lock, its attached data bytes and the time it was last released. LockHolder pairs
 * a LockData with the mode it was taken in, so releasing always uses the matching exit.
 * ReaderWriterLockUnbound admits any number of readers or one writer using a single monitor. A
 * booked writer stops new readers until it has the lock or times out. A purge path takes the write
 * lock without waiting and reads the last release time.
 */
using System;
using System.Threading;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Services.Dedup.S3
{
    internal class LockData
    {
        /// <summary>
        /// Sentinel release time meaning the key is in use, so no meaningful release time exists.
        /// </summary>
        public readonly static DateTime MaxDateTimeUtc = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

        private readonly ReaderWriterLockUnbound readerWriterLock = new ReaderWriterLockUnbound();

        public readonly string Key;
        public byte[] Data;
        /// <summary>
        /// Set to the creation time, to MaxDateTimeUtc on acquire, and to the current UTC time on
        /// release. AcquirePurgeLock returns it.
        /// </summary>
        public DateTime ReleaseTimeUtc;

        public LockData(string key)
        {
            Key = key;
            ReleaseTimeUtc = DateTime.UtcNow;
        }

        public override string ToString()
        {
            return "Key " + Key;
        }

        #region Lock methods

        /// <summary>
        /// Returns false when the lock is not obtained before the timeout. Only Read and Write are
        /// accepted.
        /// </summary>
        public bool AcquireLock(LockMode lockMode, TimeSpan timeout)
        {
            bool acquired;
            switch (lockMode)
            {
                case LockMode.Read:
                    acquired = readerWriterLock.TryEnterReadLock(timeout);
                    break;

                case LockMode.Write:
                    acquired = readerWriterLock.TryEnterWriteLock(timeout);
                    break;

                default:
                    throw new NotSupportedException();
            }

            ReleaseTimeUtc = MaxDateTimeUtc; // While locked, data can change and time cannot be determined
            return acquired;
        }

        internal void ReleaseLock(LockMode lockMode)
        {
            // Saved so that a failed exit, such as "Reader not acquired", leaves the previous
            // release time in place.
            DateTime originalReleaseTimeUtc = ReleaseTimeUtc;
            try
            {
                ReleaseTimeUtc = DateTime.UtcNow;
                switch (lockMode)
                {
                    case LockMode.Read:
                        readerWriterLock.ExitReadLock();
                        break;

                    case LockMode.Write:
                        readerWriterLock.ExitWriteLock();
                        break;

                    default:
                        throw new NotSupportedException();
                }
            }
            catch
            {
                ReleaseTimeUtc = originalReleaseTimeUtc;
                throw;
            }
        }

        /// <summary>
        /// Returns null when any reader or writer holds or has booked the lock, because a zero
        /// timeout never waits. On success the caller holds the write lock and must call
        /// ReleasePurgeLock.
        /// </summary>
        internal DateTime? AcquirePurgeLock()
        {
            // We're only looking at ReleaseTimeUtc
            // As such avoid resetting it, so it can be used by the purge process
            if (!readerWriterLock.TryEnterWriteLock(TimeSpan.Zero))
            {
                return null; // locked
            }

            return ReleaseTimeUtc;
        }

        internal void ReleasePurgeLock()
        {
            readerWriterLock.ExitWriteLock();
        }

        #endregion Lock methods
    }

    /// <summary>
    /// The mode is fixed at construction, so ReleaseLock always exits the same kind of lock that
    /// AcquireLock entered.
    /// </summary>
    internal class LockHolder
    {
        public readonly LockMode LockMode;
        public readonly LockData LockData;

        public LockHolder(LockMode lockMode, LockData lockData)
        {
            LockMode = lockMode;
            LockData = lockData;
        }

        public bool AcquireLock(TimeSpan timeout)
        {
            return LockData.AcquireLock(LockMode, timeout);
        }

        public void ReleaseLock()
        {
            LockData.ReleaseLock(LockMode);
        }
    }

    /// <summary>
    /// Supports unlimited readers and a single writer
    /// It is implemented using the single monitor object, signalling using PulseAll
    /// </summary>
    internal class ReaderWriterLockUnbound
    {
        private int readerCount;
        /// <summary>
        /// True while a writer waits for readers to drain. New readers block on it, so a stream of
        /// readers cannot keep a writer out.
        /// </summary>
        private bool isWriterBooked;
        private bool isWriterAcquired;

        private readonly object monitor = new object();

        public bool TryEnterReadLock(TimeSpan timeout)
        {
            // The deadline is computed before entering the monitor, so time spent waiting for the
            // monitor counts against the timeout. UtcNow plus timeout must stay within DateTime's
            // range, otherwise the addition throws.
            DateTime deadline = DateTime.UtcNow + timeout;

            lock (monitor)
            {
                // Attempt to acquire lock

                if (readerCount < 0)
                {
                    throw new InvalidOperationException(string.Format("{0} readers", readerCount));
                }

                while (isWriterBooked || isWriterAcquired)
                {
                    if (!MonitorWait(deadline))
                    {
                        return false;
                    }
                }

                readerCount++;

                return true;
            }
        }

        public void ExitReadLock()
        {
            lock (monitor)
            {
                if (readerCount < 1)
                {
                    throw new InvalidOperationException("Reader not acquired");
                }

                readerCount--;

                // PulseAll, not Pulse, because a booked writer waiting for readerCount to reach 0
                // and readers or writers waiting for other states all share this monitor. Each
                // woken thread rechecks its own condition.
                Monitor.PulseAll(monitor);
            }
        }

        /// <summary>
        /// Works in two phases: first wait until no other writer is booked, then book and wait for
        /// the current writer and all readers to leave.
        /// </summary>
        public bool TryEnterWriteLock(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;

            lock (monitor)
            {
                // Only one thread can book the writer (with the lock) at a time
                while (isWriterBooked)
                {
                    if (!MonitorWait(deadline))
                    {
                        return false;
                    }
                }

                // Book the writer
                isWriterBooked = true;
                try
                {
                    // Attempt to acquire lock

                    while (isWriterAcquired || readerCount > 0)
                    {
                        if (!MonitorWait(deadline))
                        {
                            return false;
                        }
                    }

                    isWriterAcquired = true;
                    return true;
                }
                finally
                {
                    // Runs on success and on timeout. After success, isWriterAcquired blocks
                    // readers and writers in place of the booking.
                    isWriterBooked = false;
                }
            }
        }

        public void ExitWriteLock()
        {
            lock (monitor)
            {
                if (!isWriterAcquired)
                {
                    throw new InvalidOperationException("Writer not acquired");
                }

                isWriterAcquired = false;

                Monitor.PulseAll(monitor);
            }
        }

        /// <summary>
        /// Waits for a pulse or until the deadline, releasing the monitor meanwhile. It returns
        /// false only when the deadline has already passed, so after a timed-out wait the caller's
        /// loop rechecks its condition and the next call returns false. Example: with 70 ms left it
        /// waits at most 70 ms.
        /// </summary>
        private bool MonitorWait(DateTime deadline)
        {
            TimeSpan wait = deadline - DateTime.UtcNow;
            if (wait <= TimeSpan.Zero)
            {
                return false;
            }

            Monitor.Wait(monitor, wait);

            return true;
        }
    }
}
