/*
 * Counts plaintext bytes passing through the tube and reports the running count with the total to
 * a callback, roughly once per whole percent of progress, plus on the first block and when the
 * count equals the total.
 */
using System;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    internal class TubeSecondaryTargetFireProgress : TubeConnector
    {
        private const int FireProgressPercentage = 1;
        private long bytesProcessed;
        private readonly Action<long, long> fireProgressOperation;
        private readonly long totalBytesToProcess;
        private double nextFiredPercentage;

        public TubeSecondaryTargetFireProgress(Tube innerTube, Action<long, long> actionFireProgress, long totalBytes)
		: base(innerTube)
        {
            this.fireProgressOperation = actionFireProgress;
            this.totalBytesToProcess = totalBytes;
            this.bytesProcessed = 0;
        }

        /// <summary>
        /// Calculate downloading progress.
        /// </summary>
        protected override void ProcessBlock(BlockInfo block)
        {
            if (block == null)
            {
                return;
            }

            // Adds each block's PlaintextLength; null blocks have already returned above and add
            // nothing.
            Interlocked.Add(ref this.bytesProcessed, block.PlaintextLength);

            var percent = ((double)this.bytesProcessed / this.totalBytesToProcess) * 100;

            // Fire event if:
            // 1) This is the first run
            // 2) We have processed the last block
            // 3) We have surpassed the preconfigured percent value to be reached
            if ((this.nextFiredPercentage <= 0) || (this.bytesProcessed == this.totalBytesToProcess) || (percent > this.nextFiredPercentage))
            {
                // Example: 3.7% gives Truncate 3 plus 1, so the next event waits until progress
                // exceeds 4%. The first block always fires because nextFiredPercentage starts at
                // 0.
                this.nextFiredPercentage = Math.Truncate(percent) + FireProgressPercentage;

                this.fireProgressOperation?.Invoke(this.bytesProcessed, this.totalBytesToProcess);
            }
        }
    }
}
