/*
 * Drains the input queue, stores each block through the store provider and counts the bytes of
 * blocks that carry new data. Once the queue is completed, it logs timing. It then polls the
 * shared reader state every 500 ms and stops when the reader reports all blocks sent, cancellation
 * is requested or five minutes pass.
 */
using Lannoto.Common.Tracing.Sources;
using System;
using System.Threading;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Resources.Strings;
using Lannoto.Common.Core;  // StringUtilities
using System.Collections.Concurrent;
using System.Diagnostics;
using Lannoto.Store.Databases;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    internal class TransferUnitWriteBackup : TransferUnit
    {
        readonly IStore storeProvider = null;

        private readonly ReaderState readerState;

        /// <summary>
        /// Both counters change through Interlocked, so their 64-bit updates are atomic.
        /// </summary>
        Int64 totalBlocks = 0;

        Int64 totalBytesWritten = 0;

        public TransferUnitWriteBackup(BlockingCollection<BlockInfoEx> inputQueue, IStore storeProvider, ReaderState readerState, CancellationToken cancelToken, ITraceSource logger)
            : base(inputQueue, cancelToken, logger)
        {
            this.storeProvider = storeProvider;
            this.readerState = readerState;
        }

        public override void DumpStats()
        {
            log.Info(String.Format("Writer Stats: Total blocks:         {0}", totalBlocks));
            log.Info(String.Format("Writer Stats: Actual bytes written: {0}", totalBytesWritten));
        }

        public override long GetBytesWritten()
        {
            return totalBytesWritten;
        }

        /// <summary>
        /// Every block is written. Only blocks with a non-empty payload, needing treatment and
        /// found new by the dedup lookup add their payload length plus one header length to
        /// totalBytesWritten.
        /// </summary>
        private void WriteBlock(Lannoto.Common.DataTransfer.Core.BlockInfo blockInfo)
        {
            storeProvider.WriteBlock(blockInfo);

            //Make sure that we account only data that really gets transmitted over the wire, when using dedup
            //we may have the block information without any payload (because the block was already transmitted earlier)
            if (!(blockInfo.Payload == null) && !(blockInfo.Payload.Length == 0) && blockInfo.NeedsTreatment && blockInfo.SharedBlock.DedupLookupState == Lannoto.Common.DataTransfer.Core.BlockShared.LookupState.NewBlock)
            {
                Interlocked.Add(ref totalBytesWritten, blockInfo.Payload.Length + RawDataFileConstants.HeaderLength(int.MaxValue)); //add the size of the block + header
            }
        }

        public override void DoWork()
        {
            log.Info("Starting DoWork");
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            log.Info(String.Format("Saving blocks in repository location"));
            // A failed take before the queue is completed means the producer stalled past
            // Constants.QueueTimeout and aborts the unit; a completed queue ends the loop
            // normally.
            while (!inputQueue.IsCompleted)
            {
                if (inputQueue.TryTake(out var blockInfo, Constants.QueueTimeout, cancelToken))
                {
                    Interlocked.Increment(ref totalBlocks);

                    WriteBlock(blockInfo);
                    continue;
                }

                if (inputQueue.IsCompleted)
                {
                    break;
                }
                else
                {
                    // The reader should have sent something before Constants.QueueTimeout expired.
                    throw new WindowsAgentTimeoutException("InvalidDataError", typeof(WindowsAgentStrings));
                }
            }

            stopWatch.Stop();
            log.Info(String.Format("Last block received, closing gracefully."));
            log.Info(String.Format("Operation completed in " + StringUtilities.FormatTimeSpanAsHumanReadable(stopWatch.Elapsed)));
            // This rate counts only the new-data bytes tallied in WriteBlock, not every block
            // stored.
            log.Info(String.Format("Bytes per second " + (totalBytesWritten / stopWatch.Elapsed.TotalSeconds)));

            //Wait until the reader has sent all blocks
            Deadline deadline = null;
            Deadline exitDeadline = new Deadline(TimeSpan.FromMinutes(5)); //timeout just to make sure we don't stay forever
            // Ending through the five-minute cap or cancellation returns without an error.
            while (!readerState.ReaderSentAllBlocks && !cancelToken.IsCancellationRequested && !exitDeadline.Expired)
            {
                // The first pass logs the start of the wait; later passes log again each time the
                // five-second deadline expires.
                if (deadline == null)
                {
                    log.Info("Starting wait for reader to finish");
                    deadline = new Deadline(TimeSpan.FromSeconds(5));
                }
                else if (deadline.Expired)
                {
                    deadline = new Deadline(TimeSpan.FromSeconds(5));
                    log.Info(String.Format("Waiting for reader to finish"));
                }

                System.Threading.Thread.Sleep(500);
            }
        }
    }
}
