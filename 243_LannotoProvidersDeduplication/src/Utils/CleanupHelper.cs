using System;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// Runs an unlock action when disposed, so it can be used in a using block.
    /// Example:
    /// using (new CleanupHelper(unlockAction, logger))
    /// {
    ///     DoWork();
    /// }
    /// </summary>
    public class CleanupHelper : ILocked, IDisposable
    {
        private Action unlockAction;
        public readonly ILogProvider Logger;
        public readonly bool UnlockJustOnce;

        public CleanupHelper(Action unlockAction, ILogProvider logger, bool unlockJustOnce = false)
        {
            this.unlockAction = unlockAction;
            Logger = logger;
            UnlockJustOnce = unlockJustOnce;
        }

        public void Dispose()
        {
            try
            {
                Unlock();
            }
            catch (Exception ex)
            {
                // Dispose logs instead of throwing, so a failing unlock does not replace an
                // exception leaving the using block.
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to unlock", ex);
            }
        }

        /// <summary>
        /// Runs the unlock action; when UnlockJustOnce is set, it runs only the first time.
        /// </summary>
        public void Unlock()
        {
            // Exchange clears the field atomically, so concurrent Unlock or Dispose calls run the
            // action at most once. Without the flag the action runs on every call.
            Action action = UnlockJustOnce ?
                Interlocked.Exchange(ref unlockAction, null) :
                unlockAction;

            // A null action was passed, or it was already taken.
            if (action == null)
            {
                return;
            }

            action();
        }
    }
}
