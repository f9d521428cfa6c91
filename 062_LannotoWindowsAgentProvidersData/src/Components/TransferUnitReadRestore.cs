/*
 * Streams every mapped block of a disk image from the store into a bounded output queue for
 * restore. Blocks that belong to excluded volumes, or whose data cannot be read, are sent as zero
 * blocks instead. Volume membership is tracked by offset: nextVolumeOffset marks the source offset
 * at which the next volume lookup happens and is -1 once the last volume is reached, so the volume
 * list is searched only near boundaries. Read failures are recorded in the shared
 * DataTransferProvider.FailedBlocks list and tolerated until its count exceeds
 * CorruptBlockThreshold. Each emitted block carries a sequence number and a last-block flag, and
 * enqueued payload bytes are totalled for GetBytesRead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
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
    internal class TransferUnitReadRestore : TransferUnit
    {
        private long totalBytesRead = 0L;
        private readonly IStore storeProvider;
        private readonly string diskMetadata = string.Empty;
        private readonly List<Contracts.Data.Hardware.VolumeDetails> volumeDetails;
        private readonly List<string> excludedVolumes;

        public TransferUnitReadRestore(
            BlockingCollection<BlockInfoEx> outputQueue,
            IStore storeProvider,
            string diskMetadata,
            List<VolumeDetails> volumeDetails,
            List<string> excludedVolumes,
            CancellationToken cancelToken,
            ITraceSource logger
            ) : base(null, outputQueue, cancelToken, logger)
        {
            this.diskMetadata = diskMetadata;
            this.storeProvider = storeProvider;
            this.volumeDetails = volumeDetails;
            this.excludedVolumes = excludedVolumes;
        }

        public override long GetBytesRead()
        {
            return totalBytesRead;
        }

        public override void DoWork()
        {
            log.Info("Starting DoWork()", this);
            int sequenceId = 0;

            // Starting at 0 makes the first block trigger a volume lookup.
            long nextVolumeOffset = 0;
            bool previousVolumeExcluded = false;

            Dictionary<int, Stream> diskVolumeStreams = new Dictionary<int, Stream>();
            try
            {
                var blocks = storeProvider.MappingOperations.GetMappedBlocks(diskMetadata);

                // If there are no mapped blocks, Last throws, and the general catch below logs and
                // rethrows it.
                var lastBlock = blocks.Last();

                foreach (var block in blocks)
                {
                    if ((nextVolumeOffset != -1) &&
                        (block.OffsetInSource >= nextVolumeOffset))
                    {
                        VolumeDetails currentVolumeDetails = GetVolumeDetailsFromOffset(block.OffsetInSource);
                        if (currentVolumeDetails == null)
                        {
                            throw new Exception("No volume found for current block.");
                        }
                        // A block sitting exactly on nextVolumeOffset clears exclusion and moves
                        // nextVolumeOffset up by one, so the following block triggers a fresh
                        // lookup that decides exclusion. As a result, the block straddling a
                        // boundary is kept even when a neighbouring volume is excluded.
                        if (block.OffsetInSource == nextVolumeOffset)
                        {
                            previousVolumeExcluded = false;
                            nextVolumeOffset++;
                        }
                        else
                        {
                            previousVolumeExcluded = excludedVolumes.Contains(currentVolumeDetails.VolumeName, StringComparer.OrdinalIgnoreCase);
                            //Calculate next volume offset
                            nextVolumeOffset = GetNextVolumeOffset(currentVolumeDetails);
                            if (nextVolumeOffset != -1)
                            {
                                // Snaps the next volume's start to the offset of the block
                                // covering it, so the equality test above can match a real block.
                                // For example, a volume starting at 10000 with blocks at 8192 and
                                // 12288 gives nextVolumeOffset = 8192.
                                nextVolumeOffset = storeProvider.MappingOperations.FindBlockCoveringOffset(diskMetadata, nextVolumeOffset).OffsetInSource;
                            }
                        }
                    }

                    // Exclusion stays in force for every following block until the next lookup
                    // changes it.
                    if (previousVolumeExcluded)
                    {
                        block.MakeZeroBlock();
                    }

                    // Zero blocks, whether mapped that way or zeroed for exclusion, skip the store
                    // read entirely.
                    if (!block.IsZero)
                    {
                        try
                        {
                            storeProvider.PopulateBlockData(block);
                        }
                        catch (Exception ex)
                        {
                            log.Info("", ex.Message, this);

                            // FailedBlocks is a static list on DataTransferProvider, shared beyond
                            // this unit. With a threshold of 10, the first ten failures are zeroed
                            // and skipped, and the eleventh aborts the restore.
                            DataTransferProvider.FailedBlocks.Add(block.OffsetInSource);

                            if (DataTransferProvider.FailedBlocks.Count > Contracts.Constants.CorruptBlockThreshold)
                            {
                                throw new WindowsAgentInvalidDataException(
                                    new ErrorInfo(
                                        nameof(WindowsAgentStrings.ReaderExceptionRestoreError),
                                        typeof(WindowsAgentStrings),
                                        block.OffsetInSource.ToString()),
                                    ex);
                            };

                            // A failed block below the threshold is sent as zeros so the sequence
                            // stays unbroken.
                            block.MakeZeroBlock();

                        }
                    }

                    BlockInfoEx blockOut = new BlockInfoEx(block)
                    {
                        SequenceId = sequenceId++,
                        LastBlock = block.OffsetInSource == lastBlock.OffsetInSource
                    };

                    if (!outputQueue.TryAdd(blockOut, Constants.QueueTimeout, cancelToken))
                    {
                        throw new WindowsAgentTimeoutException("InvalidProgramError", typeof(WindowsAgentStrings));
                    }

                    if (blockOut.Payload != null)
                    {
                        totalBytesRead += blockOut.Payload.Length;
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
            // Scans from the end and returns the first volume whose StartingOffset is at or below
            // the offset, which relies on the list being in ascending StartingOffset order. With
            // starts 0, 1000 and 5000, offset 3000 returns the volume at 1000, and an offset below
            // every start returns null.
            for (int i = volumeDetails.Count - 1; i >= 0; i--)
            {
                var currentVolumeDetails = volumeDetails[i];
                if (offsetInSource >= currentVolumeDetails.StartingOffset)
                {
                    return currentVolumeDetails;
                }
            }
            return null;
        }

        //returns offset of next volume, -1 if none found
        private long GetNextVolumeOffset(VolumeDetails volumeDetails)
        {
            long nextVolumeOffset = 0;

            int currentIndex = this.volumeDetails.IndexOf(volumeDetails);

            // The last volume has no successor, so -1 is returned and DoWork stops doing further
            // volume lookups.
            if (currentIndex >= this.volumeDetails.Count - 1)
            {
                nextVolumeOffset = -1;
            }
            else
            {
                currentIndex++;
                nextVolumeOffset = this.volumeDetails[currentIndex].StartingOffset;
            }

            return nextVolumeOffset;
        }
    }
}
