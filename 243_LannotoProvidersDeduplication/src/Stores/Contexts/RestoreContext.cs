/*
 * Counts corrupted blocks met during a restore, possibly from several threads, and throws once the
 * count passes limitErrors; a negative limit means no limit. The first corruption that stays
 * within the limit also invokes the warning callback, at most once.
 */
namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
    using System;
    using System.Threading;

    using Lannoto.Common.Core;

    public class RestoreContext
    {
        private readonly Action corruptionWarningFunc;
        private readonly int limitErrors;
        private int corruptBlocksEncountered;
        private bool warningAdded = false;

        public RestoreContext(int limitErrors, Action corruptionWarningFunc)
        {
            this.limitErrors = limitErrors;
            // A null callback becomes a no-op, which also keeps the lock target in AddWarning
            // non-null.
            this.corruptionWarningFunc = corruptionWarningFunc ?? (() => { });
        }
        
        public void CorruptedBlockEncountered(Exception ex)
        {
            int corruptedBlocksEncountered = Interlocked.Increment(ref this.corruptBlocksEncountered);
            // Example with limitErrors 2: the third call gets 3, decrements back to 2 and throws,
            // so the over-limit block is not counted.
            if (this.limitErrors >= 0 && corruptedBlocksEncountered > this.limitErrors)
            {
                Interlocked.Decrement(ref this.corruptBlocksEncountered);
                throw new Exception("ALTERR_RESTORECORRUPTION_002", ex);
            }
            this.AddWarning();
        }

        public int CorruptBlocks => this.corruptBlocksEncountered;

        private void AddWarning()
        {
            if (this.warningAdded)
            {
                return;
            }

            // Double-checked: the flag is set before the callback runs, so a throwing callback is
            // swallowed and never retried.
            lock (this.corruptionWarningFunc)
            {
                if (this.warningAdded == false)
                {
                    try
                    {
                        this.warningAdded = true;
                        this.corruptionWarningFunc();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
