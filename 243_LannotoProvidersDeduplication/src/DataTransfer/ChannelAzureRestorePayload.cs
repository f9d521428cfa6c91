/*
 * Builds a restore pipeline for deduplicated blocks. Blocks go into a queue bridge, and a parallel
 * tube hands them to a chain of tubes. In that chain, the Azure fetch tube downloads each block
 * for one cloud session, parses its 64-byte header and reads the treated payload. It then passes
 * the block on to an inner tube given the mapping database path. The final bridge raises
 * BlockTransferRestoreEvent, and errors and the Error state go through the initial queue bridge. A
 * failed fetch is retried a configured number of times, after which the block is replaced with
 * zero data.
 */
using System;
using System.Linq;
using Lannoto.Contracts.OffsiteServer.Data;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using System.IO;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class ChannelAzureRestorePayload : Bridge
    {
        private readonly Bridge initialBridge;
        private readonly BridgeFireBlockTransferRestoreEvent finalBridge;

        public ChannelAzureRestorePayload(Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IConfigurationProvider cfg,
            ICloudStorageProvider cloudProvider, Guid azureSessionId, String mappingDbPath, ILogProvider logger,
            Telemetry telemetry)
            : base(null)
        {
            Logger = logger;

            var noOp = new TubeNoOp(logger, GetType().Name, telemetry);

            // The queue bridge is where PutBlockImplementation and SetError feed in. Its terminal
            // no-op tube, buffer parallelism and block timeout all come from the configuration.
            initialBridge = new BridgeQueue(noOp, cfg.BufferDegreeOfParallelism, cfg.DedupSecondaryBlockTimeout);

            Tube fire = new TubePopulatePlaintextChecksum(null, mappingDbPath, telemetry);
            // The fetch tube is wrapped around the mapping-database tube, so the mapping-database
            // tube becomes its inner tube.
            fire = new TubeAzureFetchPayload(fire, cloudProvider, azureSessionId, cfg.AzureProcessFailBlockRetries);
            // The final bridge gets both the fetch chain and the initial bridge.
            finalBridge = new BridgeFireBlockTransferRestoreEvent(fire, initialBridge);

            // Connects the two bridges, with as many workers as cfg.AzureDegreeOfParallelism
            // allows.
            var tubeParallel = new TubeParallel(initialBridge, finalBridge, cfg.AzureDegreeOfParallelism);
            this.InnerTube = tubeParallel;
        }

        /// <summary>
        /// Forwards to the final bridge, so handlers attached here are the ones it holds.
        /// </summary>
        public EventHandler<BlockTransferRestore> BlockTransferRestoreEvent
        {
            get
            {
                return finalBridge.BlockTransferRestoreEvent;
            }

            set
            {
                finalBridge.BlockTransferRestoreEvent = value;
            }
        }

        public override void PutBlockImplementation(BlockInfo block)
        {
            this.initialBridge.PutBlock(block);
        }

        /// <summary>
        /// Records the exception on the queue bridge so the Error property reports it. If that call
        /// throws, the failure is logged and false is returned, so no second exception reaches the
        /// caller.
        /// </summary>
        protected override Boolean SetError(Exception exception)
        {
            try
            {
                this.initialBridge.PutError(exception);
                return true;
            }
            catch (Exception e)
            {
                Logger.TraceWarning(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                    "Failed to set error", e);
                return false;
            }
        }

        public override Exception Error
        {
            get
            {
                return initialBridge.Error;
            }
        }
    }

    /// <summary>
    /// Download a raw data block from azure to memory, from encrypted to treated state
    /// </summary>
    class TubeAzureFetchPayload : TubeConnector
    {
        /// <summary>
        /// Used together with azureSessionId to download each block by its Azure block ID.
        /// </summary>
        private readonly ICloudStorageProvider cloudProvider;
        private readonly Guid azureSessionId;

        /// <summary>
        /// Counts retries after the first attempt, so a block gets at most this value plus one
        /// tries; with zero or a negative value it gets a single try.
        /// </summary>
        private readonly Int32 azureProcessFailBlockRetries;

        public TubeAzureFetchPayload(Tube innerTube, ICloudStorageProvider cloudProvider, Guid azureSessionId,
            Int32 azureProcessFailBlockRetries)
            : base(innerTube)
        {
            this.cloudProvider = cloudProvider;
            this.azureSessionId = azureSessionId;

            this.azureProcessFailBlockRetries = azureProcessFailBlockRetries;
        }

        /// <summary>
        /// Only InvalidOperationException is retried; any other exception leaves this method.
        /// Example with 2 retries: attempts 1 and 2 fail with counts 1 and 2, both at or under 2,
        /// so they retry. Attempt 3 fails with a count of 3, so the block is blanked and the loop
        /// ends.
        /// </summary>
        protected override void ProcessBlock(BlockInfo block)
        {
            Int32 numberOfAttempts = 0;
            Boolean shouldRetry = false;
            do
            {
                try
                {
                    numberOfAttempts++;
                    // Reset on every attempt, so a successful attempt ends the loop.
                    shouldRetry = false;
                    ProcessBlockOnce(block);

                    if (numberOfAttempts > 1)
                    {
                        Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Retry Succeeded");
                    }
                }
                catch (InvalidOperationException e)
                {
                    shouldRetry = numberOfAttempts <= this.azureProcessFailBlockRetries;

                    if (!shouldRetry)
                    {
                        Logger.TraceWarning(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                            "Set block to zeroes with Offset Source: " + block.OffsetInSource +
                            ", Plaintext Length: " + block.PlaintextLength,
                            e);

                        // Once retries are used up, the block carries zero data onward instead of
                        // failing the pipeline.
                        SetBlockBlankData(block);
                    }
                    else
                    {
                        Logger.TraceWarning(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                            "Retrying to process the block for the " + numberOfAttempts + " / " +
                            this.azureProcessFailBlockRetries, e);
                    }
                }
            } while (shouldRetry);
        }

        /// <summary>
        /// A null or blank block is left untouched. Otherwise the whole downloaded block is
        /// buffered in memory and checked in three steps: header, payload length, then trailing
        /// bytes. Each failure throws InvalidOperationException, which ProcessBlock retries.
        /// </summary>
        protected void ProcessBlockOnce(BlockInfo block)
        {
            if (block != null && !block.IsBlank)
            {
                using (var plaintextStream = new MemoryStream())
                {
                    var azureBlockId = AzureBackupContext.AzureBlockId(block);
                    this.cloudProvider.DownloadBlock(azureSessionId, azureBlockId, plaintextStream);

                    // Rewinds after the download has written to the stream, so reading starts at
                    // the header.
                    plaintextStream.Position = 0;

                    Byte[] header = new Byte[64];
                    Int32 amountRead = plaintextStream.Read(header, 0, header.Length);
                    if (amountRead != header.Length)
                    {
                        Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                            "Header: Read " + amountRead + " bytes instead of " + header.Length + ": " +
                            BitConverter.ToString(header, 0, amountRead));
                        throw new InvalidOperationException("Incomplete block header");
                    }

                    try
                    {
                        // Parsing the header fills in block fields, including TreatedLength, which
                        // sizes the payload read below. Any parse error is wrapped as
                        // InvalidOperationException so that it can be retried.
                        Stores.Databases.RawDataFile.PopulateBlockFromHeader(block, header, Logger);
                    }
                    catch (Exception e)
                    {
                        VerifyAndTraceHeader("Failed to parse header", header, block);
                        throw new InvalidOperationException("Header miss-match", e);
                    }

                    block.Payload = new Byte[block.TreatedLength];
                    amountRead = plaintextStream.Read(block.Payload, 0, block.TreatedLength);
                    if (amountRead != block.TreatedLength)
                    {
                        Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                            "Payload: Read " + amountRead + " bytes instead of " + block.TreatedLength);
                        VerifyAndTraceHeader("Block header", header, block);
                        throw new InvalidOperationException("Incomplete block payload");
                    }

                    // If bytes remain after the payload, up to 64 of them and the first 100
                    // payload bytes are logged. The block is still accepted when the MD5 of the
                    // payload equals TreatedChecksum; otherwise it throws.
                    if (plaintextStream.Position != plaintextStream.Length)
                    {
                        Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                            "Extra block data detected: Position=" + plaintextStream.Position +
                            ", length=" + plaintextStream.Length);
                        VerifyAndTraceHeader("Block header", header, block);
                        Byte[] extraHeader = new Byte[64];
                        amountRead = plaintextStream.Read(extraHeader, 0, extraHeader.Length);
                        Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                            "Extra: " + BitConverter.ToString(extraHeader, 0, amountRead));
                        Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                            "Block Payload: " +
                            BitConverter.ToString(block.Payload.Take(100).ToArray()));

                        using (var md5 = System.Security.Cryptography.MD5.Create())
                        {
                            Byte[] computedTreatedChecksum = md5.ComputeHash(block.Payload);

                            if (Base.Collections.ByteArrayEqualityComparer.Instance.Equals(computedTreatedChecksum,
                                block.TreatedChecksum))
                            {
                                Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                                    "Treated Checksum matched, ignoring extra bytes");
                            }
                            else
                            {
                                Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                                    "Computed treated checksum: " + BitConverter.ToString(computedTreatedChecksum));
                                throw new InvalidOperationException("Block contains extra data");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only traces: it logs the header in hex and a CRC32 over all 64 bytes. A result of zero
        /// is reported as verified and anything else as invalid. It never throws.
        /// </summary>
        protected void VerifyAndTraceHeader(String message, Byte[] header, BlockInfo block)
        {
            Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                block, message + ": " + BitConverter.ToString(header));
            var checksum = Base.Utilities.Hashes.CRC32Builder.ComputeChecksum(header, 0, header.Length, UInt32.MaxValue);
            Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(),
                "Computed CRC: " + checksum.ToString("X8") + (checksum == 0 ? " Verified" : " *** INVALID ***"));
        }

        /// <summary>
        /// Assigns BlockInfo.ZeroBlockPayload and clears both checksums; TreatedLength and the
        /// other fields keep whatever the header set.
        /// </summary>
        protected void SetBlockBlankData(BlockInfo block)
        {
            block.Payload = BlockInfo.ZeroBlockPayload;
            block.TreatedChecksum = null;
            block.PlaintextChecksum = null;
        }
    }
}
