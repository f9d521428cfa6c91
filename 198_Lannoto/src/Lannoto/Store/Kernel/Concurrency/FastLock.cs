/*
 * Spin lock over one int, where 0 is free, 1 is held and int.MinValue marks it disposed. Waiters
 * loop on compare-exchange and yield with Sleep(0), checking for disposal on each failed try.
 */
using System;
using System.Threading;
namespace Lannoto.Store.Kernel.Concurrency
{
    public sealed class FastLock : IDisposable
    {
        private int _state;
        public void AcquireLock()
        {
            while (Interlocked.CompareExchange(ref this._state, 1, 0) != 0)
            {
                this.ThrowIfDisposed();
                Thread.Sleep(0);
            }
        }
        public void ReleaseLock()
        {
            // Releasing a lock that is not held throws, or throws ObjectDisposedException if the
            // lock was disposed.
            if (Interlocked.CompareExchange(ref this._state, 0, 1) != 1)
            {
                this.ThrowIfDisposed();
                throw new InvalidOperationException("Lock not acquired");
            }
        }
        public void Dispose()
        {
            Interlocked.Exchange(ref this._state, int.MinValue);
        }
        private void ThrowIfDisposed()
        {
            if (this._state == int.MinValue)
            {
                throw new ObjectDisposedException("FastLock");
            }
        }
    }
}
