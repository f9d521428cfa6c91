/*
 * Counts corrupt blocks met during a restore across threads, enforces an optional limit and fires
 * a warning callback once.
 */
using System;
using System.Threading;

namespace Lannoto.Common.DataTransfer.Tubes
{
    public class RestoreContext
    {
        readonly private Action corruptionWarningFunc;
        readonly int limitErrors;

        public RestoreContext(int limitErrors, Action corruptionWarningFunc)
        {
            this.limitErrors = limitErrors;
            // A no-op default keeps the lock object in AddWarning non-null.
            this.corruptionWarningFunc = corruptionWarningFunc ?? (() => { });
        }

        int corruptBlocksEncountered;
        bool warningAdded;

        public void CorruptedBlockEncountered(Exception ex)
        {
            var count = Interlocked.Increment(ref corruptBlocksEncountered);
            // A negative limit means no limit. Example with a limit of 2: the third call reaches
            // 3, is decremented back to 2 and throws, so CorruptBlocks never exceeds the limit.
            if (limitErrors >= 0 && count > limitErrors)
            {
                Interlocked.Decrement(ref corruptBlocksEncountered);
                throw new Exception("ALTERR_RESTORECORRUPTION_002", ex);
            }

            AddWarning();
        }

        public int CorruptBlocks => corruptBlocksEncountered;

        private void AddWarning()
        {
            // Double-checked locking: the flag is set before the callback runs, so a callback that
            // throws is never retried and its exception is swallowed.
            if (warningAdded)
                return;

            lock (corruptionWarningFunc)
            {
                if (warningAdded)
                    return;

                try
                {
                    warningAdded = true;
                    corruptionWarningFunc();
                }
                catch
                {
                }
            }
        }
    }
}
