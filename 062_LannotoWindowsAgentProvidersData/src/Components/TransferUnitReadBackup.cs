using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Resources.Strings;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    /// <summary>
    /// Reads the change ranges of a source stream and queues them in blocks of at most
    /// BlockSizeInBytes, retrying failed reads and substituting zero blocks for unreadable ones.
    /// </summary>
    internal class TransferUnitReadBackup : ProgressTransferUnit
    {
        /// <summary>
        /// 2 MiB per block; the last block of a range is shorter, e.g. a 5 MiB range yields 2, 2
        /// and 1 MiB blocks.
        /// </summary>
        private const long BlockSizeInBytes = 2097152L;

        private long totalBytesRead = 0L;
        private readonly long lastChangeRangeOffset;
        /// <summary>
        /// Keys are start offsets and values are lengths, kept in ascending key order.
        /// </summary>
        private readonly SortedDictionary<long, long> changeRanges;
        private readonly ReaderState readerState;
        private readonly int numCorruptedBlocksOverride;

        private ManualResetEventSlim StopReadingBlocksEvent => readerState.StopReaderEvent;

        //number of times to try reading a block before giving up.
        private int retries = 5;

        public TransferUnitReadBackup(
            string streamName,
            Stream inputStream,
            BlockingCollection<BlockInfoEx> outputQueue,
            SortedDictionary<long, long> changeRanges,
            CancellationToken cancelToken,
            ITraceSource logger,
            ReaderState readerState,
            ProgressEventHandler progressEventHandler = null,
            int numCorruptedBlocksOverride = 0)
            : base(
                streamName,
                inputStream,
                outputQueue,
                cancelToken,
                logger,
                JobCodes.BackupRead,
                progressEventHandler)
        {
            this.changeRanges = changeRanges;
            this.readerState = readerState;
            // Last() throws on an empty dictionary, so at least one change range is required.
            lastChangeRangeOffset = changeRanges.Last().Key;
            this.numCorruptedBlocksOverride = numCorruptedBlocksOverride;

            // Progress total is the sum of all range lengths, not the stream length.
            this.totalTransferSize = changeRanges.Sum(c => c.Value);
        }

        public override long GetBytesRead()
        {
            return totalBytesRead;
        }


        public override void DoWork()
        {
            log.Info("Starting DoWork()...", this);
            long readStartPosition = 0;
            long pointerPosition = 0;
            long totalInputLength = inputStream.Length;
            log.Info($"Stream length: {totalInputLength}", this);

            log.Info($"Change ranges count: {changeRanges.Count}", this);
            log.Info($"Change ranges size: {this.totalTransferSize}", this);

            int changeRangeLoopIteration = 0;
            int previousChangeRangeLoopIteration = -1;
            long currentUpperBoundary = 0;

            KeyValuePair<long, long> currentChangeRange = new KeyValuePair<long, long>();

            // Stands in for a block that could not be read: queues zeros of the size that block
            // would have had, advances past it and restores the retry budget.
            void QueueZeroBlock()
            {
                int zeroBlockSize = (int)Math.Min(BlockSizeInBytes, currentUpperBoundary - pointerPosition);
                // Only the final block of the final range is flagged as the last block.
                bool isLastZeroBlockInRange = currentChangeRange.Key == lastChangeRangeOffset && !(pointerPosition + zeroBlockSize < currentUpperBoundary);
                QueueBlock(new byte[zeroBlockSize], pointerPosition, isLastZeroBlockInRange);
                pointerPosition += zeroBlockSize;
                ResetRetryCount();
            }

            int conuptedblockindex = 0;

            // Each failed read restarts this loop; the for loop below resumes at the same range
            // and pointerPosition instead of starting over.
            while (true)
            {
                try
                {
                    for (; changeRangeLoopIteration < changeRanges.Count; changeRangeLoopIteration++)
                    {
                        readStartPosition = pointerPosition;

                        // Only a new range resets the start position; on a retry of the same range
                        // the read resumes at pointerPosition.
                        if (previousChangeRangeLoopIteration != changeRangeLoopIteration)
                        {
                            previousChangeRangeLoopIteration = changeRangeLoopIteration;
                            currentChangeRange = changeRanges.ElementAt(changeRangeLoopIteration);
                            readStartPosition = currentChangeRange.Key;

                            currentUpperBoundary = currentChangeRange.Key + currentChangeRange.Value;
                        }

                        log.Info($"Handling change range: {currentChangeRange.Key}/{currentChangeRange.Value}", this);

                        // Seeking again on every pass repositions the stream after a failed or
                        // partial read.
                        pointerPosition = inputStream.Seek(readStartPosition, SeekOrigin.Begin);
                        readStartPosition = pointerPosition;

                        //Start reading change ranges blocks
                        while (pointerPosition < currentUpperBoundary)
                        {
                            UpdateProgress(false);
                            // Blocks while the reader is paused, and throws
                            // OperationCanceledException if the token is cancelled while waiting.
                            StopReadingBlocksEvent.Wait(cancelToken);

                            byte[] buff = new byte[Math.Min(
                                      BlockSizeInBytes,
                                      currentUpperBoundary - pointerPosition)];

                            int sizeToRead = buff.Length;

                            // Forces the first numCorruptedBlocksOverride blocks through the
                            // failure path; the counter only rises once retries are exhausted, so
                            // each forced block is tried six times and then zero-filled.
                            if (conuptedblockindex < numCorruptedBlocksOverride)
                            {
                                throw new IOException("IO Exception for corrupted blocks override");
                            }

                            int read = inputStream.Read(buff, 0, sizeToRead);

                            // A short read is not retried; it falls to the general catch and ends
                            // the run.
                            if (read != buff.Length)
                            {
                                throw new InvalidDataException("APB-0010");
                            }

                            // Uses the position before it is advanced, so the check means this
                            // block reaches the end of the final range.
                            bool isLastBlockInRange = currentChangeRange.Key == lastChangeRangeOffset && !(pointerPosition + read < currentUpperBoundary);
                            QueueBlock(buff, pointerPosition, isLastBlockInRange);

                            pointerPosition += read;
                            totalBytesRead += buff.Length;
                            readStartPosition = pointerPosition;
                            ResetRetryCount();
                        }
                    }

                    // Runs only after every range has been queued.
                    UpdateProgress(true);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (IOException ex)
                {
                    // Five retries follow the first attempt, so each block gets six attempts in
                    // all; every successful block resets the count.
                    if (retries > 0)
                    {
                        log.Info($"Failed to read from source at position {readStartPosition}. Retrying...", ex, this);
                        retries--;
                        continue;
                    }
                    else
                    {
                        conuptedblockindex++;

                        log.Info($"Failed to read from source at position {readStartPosition}. Giving up and moving on to next block...", ex, this);

                        // FailedBlocks is shared through DataTransferProvider, so the threshold
                        // counts failures from every unit that adds to it.
                        DataTransferProvider.FailedBlocks.Add(readStartPosition);

                        if (DataTransferProvider.FailedBlocks.Count > Contracts.Constants.CorruptBlockThreshold)
                        {
                            throw new WindowsAgentInvalidDataException(
                                new ErrorInfo(
                                    nameof(WindowsAgentStrings.TooManyFailedBlocksDetected),
                                    typeof(WindowsAgentStrings),
                                    Contracts.Constants.CorruptBlockThreshold.ToString()),
                                ex);
                        };

                        // Skips the unreadable block so the following blocks keep their offsets.
                        QueueZeroBlock();

                        continue;
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access errors are not retried; the block is zero-filled right away.
                    log.Info($"Failed to read from source at position {readStartPosition}. Giving up and moving on to next block...", ex, this);

                    DataTransferProvider.FailedBlocks.Add(readStartPosition);

                    ErrorInfo errorInfo = new ErrorInfo(
                            nameof(WindowsAgentStrings.CannotReadFromSource),
                            typeof(WindowsAgentStrings),
                            readStartPosition.ToString());

                    // The threshold here is compared with the value returned by WarningList.Add,
                    // not with the FailedBlocks count.
                    if (DataTransferProvider.WarningList.Add(errorInfo.ToJsonString()) > Contracts.Constants.CorruptBlockThreshold)
                    {
                        throw new WindowsAgentInvalidDataException(errorInfo, ex);
                    };

                    QueueZeroBlock();

                    continue;
                }
                catch (Exception ex)
                {
                    // Any other failure, including a short read, stops the run with a
                    // ReaderException.
                    log.Info($"Cannot read from source at position: {readStartPosition}", ex, this);
                    throw new Contracts.Exceptions.ReaderException(
                         "CannotReadFromSource",
                         typeof(WindowsAgentStrings),
                         readStartPosition.ToString());
                }
                break;
            }

            log.Info("Closing gracefully...", this);

            // Set only after every range has been queued.
            readerState.ReaderSentAllBlocks = true;
        }

        private void ResetRetryCount()
        {
            retries = 5;
        }

        private void QueueBlock(byte[] readBuffer, long offsetInSource, bool lastBlock)
        {
            BlockInfoEx block = new BlockInfoEx
            {
                Payload = readBuffer,
                OffsetInSource = offsetInSource,
                PlaintextLength = readBuffer.Length,
                LastBlock = lastBlock,
                SharedBlock = new Lannoto.Common.DataTransfer.Core.BlockShared()
                {
                    PlaintextLength = readBuffer.Length
                }
            };

            // A queue that stays full past QueueTimeout ends the run with a timeout exception
            // instead of waiting without limit.
            if (!outputQueue.TryAdd(block, Constants.QueueTimeout, cancelToken))
            {
                throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
            }
        }

    }
}
