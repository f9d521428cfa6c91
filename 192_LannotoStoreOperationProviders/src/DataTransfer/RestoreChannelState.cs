/*
 * Holds a write sequence counter that is shared across threads. Increments and reads go through
 * Interlocked, so a 64-bit value is read whole even on 32-bit platforms.
 */
using System.Threading;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    internal class RestoreChannelState
    {
        private long writeSequence;

        public long WriteSequence
        {
            get
            {
                return Interlocked.Add(ref this.writeSequence, 0);
            }
        }

        public void IncrementWriteSequence()
        {
            Interlocked.Increment(ref this.writeSequence);
        }
    }
}
