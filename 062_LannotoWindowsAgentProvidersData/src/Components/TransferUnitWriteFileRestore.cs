/*
 * Restores a stream by writing blocks taken from a shared queue to the output stream in sequence
 * order. DoWork is the consuming loop. Blocks that arrive ahead of the expected SequenceId wait in
 * a local cache, and each time the expected block arrives it is written and the cache is drained
 * of any blocks that now follow on. Zero or payload-less blocks only move the stream position
 * forward. The counters DoWork fills are read back through GetBytesWritten, GetZeroBytesWritten
 * and DumpStats.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Resources.Strings;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    internal class TransferUnitWriteFileRestore : ProgressTransferUnit
    {
        /// <summary>
        /// Adds every block's PlaintextLength, zero blocks included, so it is the logical size
        /// restored rather than the bytes physically written.
        /// </summary>
        private Int64 totalBytesWritten;
        /// <summary>
        /// This amount is also contained in totalBytesWritten.
        /// </summary>
        private Int64 totalZeroBytesWritten;
        /// <summary>
        /// Set when DoWork starts; DumpStats measures its duration from here.
        /// </summary>
        private DateTime startTime;

        public TransferUnitWriteFileRestore(string streamName, Int64 totalTransferSize, BlockingCollection<BlockInfoEx> inputQueue, Stream outputStream,
            CancellationToken cancelToken, ITraceSource logger, ProgressEventHandler progressEventHandler = null)
            : base(streamName, inputQueue, outputStream, cancelToken, logger, JobCodes.Restore, progressEventHandler)
        {
            this.totalTransferSize = totalTransferSize;
        }

        public override Int64 GetBytesWritten()
        {
            return totalBytesWritten;
        }

        public override Int64 GetZeroBytesWritten()
        {
            return totalZeroBytesWritten;
        }

        public override void DoWork()
        {
            log.Info("Starting DoWork()");
            startTime = DateTime.Now;
            Int64 nextExpectedSequence = 0;
            Int32 maxCacheCount = 0;
            DateTime startExecution = DateTime.Now;
            List<BlockInfoEx> blockCache = new List<BlockInfoEx>();

            try
            {
                while (true)
                {
                    // If no block arrives within Constants.QueueTimeout, the timeout exception is
                    // raised and then wrapped by the general catch below, while cancellation of
                    // cancelToken surfaces as OperationCanceledException.
                    if (!inputQueue.TryTake(out BlockInfoEx blockInfo, Constants.QueueTimeout, cancelToken))
                    {
                        // The reader should have sent something before Constants.QueueTimeout expired.
                        throw new WindowsAgentTimeoutException("InvalidDataFromPreviousBackup", typeof(WindowsAgentStrings));
                    }

                    // For example, arrivals 1, 2, 0 put 1 and 2 in the cache (maxCacheCount 2)
                    // until block 0 comes and the drain loop below writes them.
                    if (nextExpectedSequence != blockInfo.SequenceId)
                    {
                        blockCache.Add(blockInfo);
                        if (blockCache.Count > maxCacheCount)
                            maxCacheCount = blockCache.Count;
                        continue;
                    }

                    if (blockInfo.IsZero || blockInfo.Payload == null)
                    {
                        // Nothing is written for a zero block; seeking past its length leaves that
                        // range untouched, so the output stream must support setting Position.
                        outputStream.Position += blockInfo.PlaintextLength;
                        totalZeroBytesWritten += blockInfo.PlaintextLength;
                    }
                    else
                    {
                        // For example, RequestedOffset 4096 and OffsetInSource 0 give skipBytes
                        // 4096, so only the payload from that point onward is written.
                        Int32 skipBytes = (Int32)(blockInfo.RequestedOffset - blockInfo.OffsetInSource);
                        outputStream.Write(blockInfo.Payload, skipBytes, blockInfo.Payload.Length - skipBytes);
                    }
                    totalBytesWritten += blockInfo.PlaintextLength;

                    UpdateProgress(false);

                    nextExpectedSequence++;
                    bool lastBlockIsReceived = blockInfo.LastBlock;
                    // Continuing the example: after 0 is written, nextExpectedSequence becomes 1,
                    // then 1 and 2 are found, written and removed, leaving it at 3. The loop stops
                    // at the first gap.
                    while (blockCache.Count > 0)
                    {
                        BlockInfoEx cachedBlock = blockCache.FirstOrDefault(block => nextExpectedSequence == block.SequenceId);
                        if (cachedBlock == null)
                        {
                            break;
                        }

                        if (cachedBlock.IsZero || cachedBlock.Payload == null)
                        {
                            outputStream.Position += cachedBlock.PlaintextLength;
                            totalZeroBytesWritten += cachedBlock.PlaintextLength;
                        }
                        else
                        {
                            outputStream.Write(cachedBlock.Payload, 0, cachedBlock.Payload.Length);
                        }
                        totalBytesWritten += cachedBlock.PlaintextLength;

                        UpdateProgress(false);
                        nextExpectedSequence++;
                        blockCache.Remove(cachedBlock);

                        // The flag always reflects the most recently written block, so the loop
                        // ends only once the final block has actually been written in order.
                        lastBlockIsReceived = cachedBlock.LastBlock;
                    }

                    if (lastBlockIsReceived)
                    {
                        break;
                    }
                }

                UpdateProgress(true);

                log.Info($"Closing gracefully. Max cache count = {maxCacheCount}");
                log.Info("Operation completed in " + ((Int64)DateTime.Now.Subtract(startExecution).TotalSeconds) + " seconds");
            }
            catch (OperationCanceledException)
            {
                // Rethrown unchanged so cancellation is not turned into a WriterException by the
                // catch below.
                throw;
            }
            catch (Exception ex)
            {

                log.Info($"Cannot write to restore destination at position {totalBytesWritten}.");
                // totalBytesWritten is passed as the message argument, giving the position reached
                // when the failure happened.
                throw new WriterException("CannotCreateVirtualDisk", typeof(WindowsAgentStrings), ex, new[] { totalBytesWritten.ToString() });
            }
        }

        public override void DumpStats()
        {
            log.Info($"Writer Stats: Total data written:         {totalBytesWritten} bytes");
            log.Info($"Writer Stats: Total zero bytes written:   {totalZeroBytesWritten} bytes");
            log.Info($"Writer Stats: Duration:                   {(Int64)DateTime.Now.Subtract(startTime).TotalSeconds} seconds");
        }
    }
}
