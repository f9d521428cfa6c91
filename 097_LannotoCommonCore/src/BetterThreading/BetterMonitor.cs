using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Common.Core.BetterThreading
{
    /// <summary>
    /// BetterMonitor is safer for use in loops than Monitor. BetterMonitor is intended for single-
    /// threaded polling loops only.
    /// 
    /// PulseAll() can only be called without taking a lock (aka, by itself).
    /// 
    /// Then, any number of waiters (threads who call Wait()) will lock, and then wait until someone calls PulseAll,
    /// or their valid CancellationToken is cancelled.
    /// 
    /// PulseAll always wakes up all current waiters.
    /// </summary>
    public class BetterMonitor
    {
        #region Constructors

        public BetterMonitor()
        {
        }

        #endregion

        #region Private implementation

        // Pulses a monitor on a separate task (e.g. prevent locking this one)
        private static void PulseAllOnSeparateTask(object monitor)
        {
            Task.Run(delegate 
            {
#pragma warning disable RCS1066 // Use conditional expression for return statement.
                // Monitor.PulseAll throws unless the caller owns the lock. Taking it here also
                // blocks until the waiting thread has released it inside Monitor.Wait.
                lock (monitor)
                    Monitor.PulseAll(monitor);
#pragma warning restore RCS1066 // Use conditional expression for return statement.
            });
        }

        #endregion

        #region Public API

        /// <summary>
        /// Waits on the provided monitor until the CancellationToken becomes cancelled
        /// 
        /// As soon as the CancellationToken is marked cancelled (IsCancellationRequested is true),
        /// the monitor is forced to draw a pulse, ending the wait.
        /// 
        /// THIS IS NOT THE SAME AS MONITOR WAIT, WHICH DOES NOT SUPPORT CANCELLATION.
        /// 
        /// This function must be called while holding the provided monitor's lock.
        /// 
        /// PulseAll() can be called by multiple threads simultaneously and all waiters or
        /// Wait() calls will all be woken up.
        /// 
        /// </summary>
        /// <returns>
        /// True if a pulse was received and the monitor should be re-checked, or
        /// False if the token becomes cancelled.
        /// </returns>
        public static bool Wait(object monitor, CancellationToken token)
        {
            // An already-cancelled token returns before any registration or wait takes place.
            if (token.IsCancellationRequested)
                return false;

            // The pulse is queued on another task, not issued here. The callback can run at once
            // on this thread if the token is cancelled between the check above and Register. The
            // task cannot take the lock until Monitor.Wait below releases it, so the pulse always
            // lands after the wait has begun. Disposing the registration stops later cancellations
            // from pulsing a monitor nobody waits on.
            using (token.Register(() => PulseAllOnSeparateTask(monitor), useSynchronizationContext: false))
            {
                Monitor.Wait(monitor);
                // The result reflects the token after waking. A normal pulse that arrives while
                // cancellation is requested still reports false.
                return !(token.IsCancellationRequested);
            }
        }

        /// <summary>
        /// Waits until PulseAll() is called by any thread, or until the CancellationToken becomes 
        /// cancelled (by default, this forces a PulseAll to be issued, thereby breaking the wait)
        /// 
        /// This function must be called while holding the provided monitor's lock.
        /// </summary>
        /// <returns>
        /// True if a pulse was received and the monitor should be re-checked, or
        /// False if the token becomes cancelled.
        /// </returns>
        public bool Wait(CancellationToken token)
        {
            // This instance is the lock object, so callers must hold lock(this instance) around
            // this call.
            return Wait(this, token);
        }

        /// <summary>
        /// Wakes up all threads which are currently waiting on this Monitor.
        /// 
        /// This function must NOT be called within a lock.
        /// </summary>
        /// <summary>
        /// Waits until pulsed, cancelled or past the deadline; false when cancelled or timed out.
        /// </summary>
        public bool Wait(Deadline deadline, CancellationToken token)
        {
            if (token.IsCancellationRequested || deadline.Expired)
                return false;

            using (token.Register(() => PulseAllOnSeparateTask(this), useSynchronizationContext: false))
            {
                return Monitor.Wait(this, deadline.RemainingNonNegative) && !token.IsCancellationRequested;
            }
        }

        public void PulseAll()
        {
            // Waiters hold this lock except while inside Monitor.Wait, so this blocks until they
            // are waiting.
            lock (this)
                Monitor.PulseAll(this);
        }

        /// <summary>
        /// Hybrid of Wait(CancellationToken) and Monitor.Wait(obj, ms)
        /// 
        /// Wait for a pulse, or until the token is cancelled, whichever comes first.
        /// 
        /// If the token (either during the wait or just after the wait) is cancelled, an
        /// exception of type OperationCanceledException is thrown.
        /// 
        /// Otherwise, control is returned to the caller after either being pulsed,
        /// or the timeout is exceeded.
        /// 
        /// This function must be called while holding the provided monitor's lock.
        /// </summary>
        public void WaitOrThrow(CancellationToken token, string errorMessage = null) 
        {
            // False from Wait means the token was cancelled, not that the wait timed out.
            if (!Wait(token))
                throw new OperationCanceledException(errorMessage, token);
        }

        #endregion
    }
}
