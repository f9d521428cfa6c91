/*
 * Reads the store blocks covering a caller-supplied list of source offsets and hands them, in list
 * order, to a bounded output queue as a producer stage. For each offset it looks up the covering
 * block through the store's mapping and fills in its data. It then wraps the block with the
 * requested offset, a running sequence number and a last-block flag, and enqueues it. Payload
 * bytes are totalled so GetBytesRead can report progress. Cancellation propagates unchanged, while
 * any other failure is logged with the byte count reached and rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Resources.Strings;

namespace Lannoto.WindowsAgent.Providers.DataTransfer.Components
{
    internal class TransferUnitReadFileRestore : TransferUnit
    {
        /// <summary>
        /// Running total of payload bytes already enqueued, returned by GetBytesRead while or after
        /// DoWork runs.
        /// </summary>
        private long totalBytesRead = 0L;
        private readonly IStore storeProvider;
        private readonly string diskMetadata = string.Empty;
        private readonly List<long> offsets;

        public TransferUnitReadFileRestore(
            BlockingCollection<BlockInfoEx> outputQueue,
            IStore storeProvider,
            string diskMetadata,
            List<long> offsets,
            CancellationToken cancelToken,
            ITraceSource logger
            ) : base(null, outputQueue, cancelToken, logger)
        {
            this.diskMetadata = diskMetadata;
            this.storeProvider = storeProvider;
            this.offsets = offsets;
        }

        public override long GetBytesRead()
        {
            return totalBytesRead;
        }

        public override void DoWork()
        {
            log.Info("Starting DoWork()", this);
            int sequenceId = 0;
            Dictionary<int, Stream> diskVolumeStreams = new Dictionary<int, Stream>();
            try
            {
                // On an empty list LastOrDefault gives 0, but the loop then does not run, so
                // nothing is flagged. With offsets {0, 4096, 8192}, only the block for 8192 gets
                // LastBlock = true, and so would any earlier repeat of 8192.
                long lastOffset = offsets.LastOrDefault();

                foreach (long offset in offsets)
                {
                    BlockInfo block = storeProvider.MappingOperations.FindBlockCoveringOffset(diskMetadata, offset);
                    storeProvider.PopulateBlockData(block);

                    BlockInfoEx blockexrestore = new BlockInfoEx(block)
                    {
                        RequestedOffset = offset,
                        SequenceId = sequenceId++,
                        LastBlock = offset == lastOffset
                    };

                    // TryAdd waits up to Constants.QueueTimeout for space in the bounded queue. A
                    // false result means the consumer did not drain it in time and ends the unit
                    // with a timeout exception, while cancellation surfaces as
                    // OperationCanceledException.
                    if (!outputQueue.TryAdd(blockexrestore, Constants.QueueTimeout, cancelToken))
                    {
                        throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));

                    }

                    // Bytes are counted only after a successful enqueue, so the total never
                    // includes a block that failed to reach the queue.
                    if (blockexrestore.Payload != null)
                    {
                        totalBytesRead += blockexrestore.Payload.Length;
                    }
                }

                log.Info("Closing gracefully...", this);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.Info($"Cannot read from repository at position: {totalBytesRead}", ex);
                throw ex;
            }
            finally
            {
                foreach (var volumeStream in diskVolumeStreams)
                {
                    volumeStream.Value.Close();
                }
            }
        }

        private VolumeDetails GetVolumeDetailsFromOffset(long offsetInSource)
        {
            return null;
        }

        private long GetNextVolumeOffset(VolumeDetails volumeDetails)
        {
            return 0;
        }
    }
}
