/*
 * Provides a reader-writer lock built on a BetterMonitor: any number of readers may hold it
 * together, while a writer first books the lock, which stops new readers and other writers, then
 * waits for current readers and any active writer to leave. All fields are read and changed only
 * inside lock(monitor), and changes that can let waiters proceed call PulseAll. Waits take a
 * Deadline and CancellationToken and the Try methods return false when a wait fails. Dispose wakes
 * every waiter so it throws ObjectDisposedException, and TryAcquire methods wrap a successful
 * entry in a holder whose Dispose exits it.
 */
using System;
using System.Threading;

namespace Lannoto.Common.Core.BetterThreading
{
    public sealed class ReaderWriterLockUnbound : IDisposable
    {
        private readonly BetterMonitor monitor = new BetterMonitor();
        private int readerCount = 0;
        /// <summary>
        /// True while one writer sits between booking and acquiring; it blocks new readers and
        /// other writers from booking.
        /// </summary>
        private bool isWriterBooked = false;
        private bool isWriterAcquired = false;
        private bool isDisposed = false;

        private void ThrowIfDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("ReaderWriterLockUnbound");
            }
        }

        public bool TryEnterReadLock(Deadline deadline, CancellationToken cancellation)
        {
            lock (monitor)
            {
                if (readerCount < 0)
                {
                    throw new InvalidStateException(string.Format("{0} readers", readerCount));
                }

                // Readers also wait on a booked writer, so a stream of new readers cannot starve a
                // writer that is waiting for current readers to drain.
                while ((isWriterBooked || isWriterAcquired) && !isDisposed)
                {
                    if (!monitor.Wait(deadline, cancellation))
                    {
                        return false;
                    }
                }

                ThrowIfDisposed();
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
                    throw new InvalidStateException("Reader not acquired");
                }

                readerCount--;

                // Only the last reader leaving can let a booked writer proceed, so waiters are
                // woken just then.
                if (readerCount == 0)
                {
                    monitor.PulseAll();
                }
            }
        }

        public IDisposable TryAcquireReadLock(Deadline deadline, CancellationToken cancellation)
        {
            if (!TryEnterReadLock(deadline, cancellation))
            {
                // Null means the wait failed, so callers must check before disposing the result.
                return null;
            }

            return new ReaderLockHolder(this);
        }

        public bool TryEnterWriteLock(Deadline deadline, CancellationToken cancellation)
        {
            lock (monitor)
            {
                // Only one writer may hold the booking; later writers wait here until the finally
                // below clears it.
                while (isWriterBooked && !isDisposed)
                {
                    if (!monitor.Wait(deadline, cancellation))
                    {
                        return false;
                    }
                }

                ThrowIfDisposed();
                isWriterBooked = true;

                // The finally clears the booking on success, failed wait or disposal alike, and
                // wakes waiters; on success isWriterAcquired still keeps them out.
                try
                {
                    while ((isWriterAcquired || readerCount > 0) && !isDisposed)
                    {
                        if (!monitor.Wait(deadline, cancellation))
                        {
                            return false;
                        }
                    }

                    ThrowIfDisposed();
                    isWriterAcquired = true;

                    return true;
                }
                finally
                {
                    isWriterBooked = false;
                    monitor.PulseAll();
                }
            }
        }

        public void ExitWriteLock()
        {
            lock (monitor)
            {
                if (!isWriterAcquired)
                {
                    throw new InvalidStateException("Writer not acquired");
                }

                isWriterAcquired = false;
                monitor.PulseAll();
            }
        }

        public IDisposable TryAcquireWriteLock(Deadline deadline, CancellationToken cancellation)
        {
            if (!TryEnterWriteLock(deadline, cancellation))
            {
                return null;
            }

            return new WriterLockHolder(this);
        }

        public void Dispose()
        {
            lock (monitor)
            {
                // A second Dispose does nothing.
                if (!isDisposed)
                {
                    isDisposed = true;
                    monitor.PulseAll();
                }
            }
        }

        sealed class ReaderLockHolder : IDisposable
        {
            ReaderWriterLockUnbound _lock;

            internal ReaderLockHolder(ReaderWriterLockUnbound aLock)
            {
                _lock = aLock;
            }

            public void Dispose()
            {
                // Clearing _lock makes repeated Dispose calls exit the lock only once.
                if (_lock != null)
                {
                    _lock.ExitReadLock();
                    _lock = null;
                }
            }
        }

        sealed class WriterLockHolder : IDisposable
        {
            ReaderWriterLockUnbound _lock;

            internal WriterLockHolder(ReaderWriterLockUnbound aLock)
            {
                _lock = aLock;
            }

            public void Dispose()
            {
                if (_lock != null)
                {
                    _lock.ExitWriteLock();
                    _lock = null;
                }
            }
        }
    }
}
