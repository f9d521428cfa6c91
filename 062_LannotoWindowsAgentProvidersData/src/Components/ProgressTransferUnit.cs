/*
 * Reports transfer progress as a whole percentage for a transfer unit that either reads a stream
 * into a queue or drains a queue into a stream; each constructor wires one of those two directions
 * into the base class. Subclasses set totalTransferSize and call UpdateProgress as blocks move.
 * Progress is the sum of the base class's written and read byte counts over totalTransferSize, and
 * an event is raised only when the percentage changes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    /// <summary>
    /// A basic data transfer unit for readers and writers
    /// </summary>
    internal abstract class ProgressTransferUnit : TransferUnit
    {
        private readonly ProgressEventHandler progressEventHandler;
        /// <summary>
        /// Counts throttled UpdateProgress calls; forced calls do not advance it.
        /// </summary>
        protected long blockCount = 0;
        protected long totalTransferSize;
        /// <summary>
        /// Starts at -1 so the first evaluated update always raises an event, even at 0 percent.
        /// </summary>
        private int currentPercentage = -1;
        protected JobCodes jobCode;
        public ProgressTransferUnit(string streamName, Stream inputStream,
            BlockingCollection<BlockInfoEx> outputQueue, CancellationToken cancelToken, ITraceSource logger,
            JobCodes jobCode, ProgressEventHandler progressEventHandler)
            : base(streamName, inputStream, outputQueue, cancelToken, logger)
        {
            this.jobCode = jobCode;
            this.progressEventHandler = progressEventHandler;
        }

        public ProgressTransferUnit(string streamName, BlockingCollection<BlockInfoEx> inputQueue,
            Stream outputStream, CancellationToken cancelToken, ITraceSource logger,
            JobCodes jobCode, ProgressEventHandler progressEventHandler)
            : base(streamName, inputQueue, outputStream, cancelToken, logger)
        {
            this.jobCode = jobCode;
            this.progressEventHandler = progressEventHandler;
        }

        private long GetBytesTransferred()
        {
            return this.GetBytesWritten() + this.GetBytesRead();
        }
        
        /// <summary>
        /// Evaluates on the 1st, 11th, 21st… call because the post-increment tests the old count
        /// (0, 10, 20). A forced call skips the count and always evaluates.
        /// </summary>
        protected void UpdateProgress(bool forceUpdate = false)
        {
            //throttle the update call to every 10 calls
            if (forceUpdate ||
                (this.blockCount++ % 10 == 0))
            {
                // For example, 512 of 2048 bytes gives (512 / 2048) × 100 = 25.
                int percentage =
                    (int) (((double) GetBytesTransferred() / this.totalTransferSize) * 100);

                // To avoid failing the whole backup because progress is incorrectly reported as > 100,
                // we are setting the progress to 0.
                if (percentage > 100 || percentage < 0)
                {
                    percentage = 0;
                }

                if (currentPercentage != percentage)
                {
                    currentPercentage = percentage;

                    var args = new ProgressEventArgs(this.jobCode, streamName, currentPercentage, 0, true);
                    this.progressEventHandler?.Invoke(this, args);
                }
            }
        }
    }
}
