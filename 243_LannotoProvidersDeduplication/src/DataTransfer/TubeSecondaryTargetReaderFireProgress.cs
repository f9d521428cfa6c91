using System;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	/// <summary>
    /// An update progress method for copy mapping data. We only emit events once every 10 seconds (in order to throttle).
    /// Make sure to provide the total amount of blocks in the stream being processed, as we don't read the header for this.
    /// </summary>
	internal class TubeSecondaryTargetReaderFireProgress : TubeConnector
    {
        private const int SecondsFireEvent = 10;
        private readonly Action<long, long> fireProgressOperation;

        private long totalBlocksInMappingFile = -1;
        private Func<long> getTotalBlockFunc;
        private long totalBlocksProcessed;
        private DateTime nextEventTime; 
        
        public TubeSecondaryTargetReaderFireProgress(Tube innerTube, Action<long, long> actionFireProgress, Func<long> getTotalBlocksFunction)
		: base(innerTube)
        {
            this.fireProgressOperation = actionFireProgress;
            this.getTotalBlockFunc = getTotalBlocksFunction;
            this.totalBlocksProcessed = 0;
        }

        public override void Open()
        {
            // Set fireevent on first run.
            this.nextEventTime = DateTime.UtcNow.AddSeconds(-SecondsFireEvent);

            base.Open();
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if ((block == null) || block.IsBlank)
            {
                // ignore
                return;
            }

            if (this.totalBlocksInMappingFile < 0)
            {
                this.totalBlocksInMappingFile = this.getTotalBlockFunc == null ? 0 : this.getTotalBlockFunc();
            }

            Interlocked.Increment(ref this.totalBlocksProcessed);

            if ((DateTime.UtcNow > this.nextEventTime) || this.totalBlocksProcessed == this.totalBlocksInMappingFile)
            {
                this.nextEventTime = this.nextEventTime.AddSeconds(SecondsFireEvent);

                if (this.totalBlocksProcessed <= this.totalBlocksInMappingFile)
                {
                    // normal case.
                    this.fireProgressOperation?.Invoke(this.totalBlocksProcessed, this.totalBlocksInMappingFile);
                }
                else
                {
                    // We can get a greater value than what was read in the initial mapping file due to multiple threads.
                    this.fireProgressOperation?.Invoke(this.totalBlocksInMappingFile, this.totalBlocksInMappingFile);
                }
            }
        }
    }
}
