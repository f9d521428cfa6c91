/*
 * Restores one source file through a chain of connected tubes. Blocks read by a TubeRestoreReader
 * pass through a read-ahead bridge into a processing chain. That chain loads each payload, records
 * sizes and checks checksums, optionally decrypts and decompresses, and then writes the block to
 * the target unless the run only verifies. Each connector pulls from its inner tube before running
 * its own step, so the tube wrapped last acts last. Per block the order is: populate, track,
 * verify treated checksum, decrypt, decompress, verify plaintext. The channel's own ProcessBlock
 * does nothing, and on close it copies the file size into Statistics.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Compression;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    internal class ChannelRestore : TubeConnector
    {
        /// <summary>
        /// Filled in as blocks pass. The Track methods add the sizes of non-blank blocks, the
        /// constructor records the target and whether decompression is in the chain, and CloseSelf
        /// adds the file size.
        /// </summary>
        public RestoreStatistics Statistics = new RestoreStatistics();

        private readonly TubeRestoreReader tubeRestoreReader;
        private readonly RestoreContext restoreContext;
        private readonly bool skipCorrupt;

        /// <summary>
        /// Passes null to the base and assigns InnerTube only as its last step, so the channel must
        /// not be opened before construction ends. Verification without sandbox gives only
        /// populate, tracking and the treated-checksum check, with no writer. Sandbox without
        /// verification gives every stage, the compressed check when blocks are encrypted, and the
        /// writer. Neither flag gives decryption and decompression with no checksum checks, plus
        /// the writer.
        /// </summary>
        public ChannelRestore(RestoreDescriptor restoreDescriptor, IConcurrencyConfig concurrencyConfig, ITubeControllerOptions tubeControllerOptions, IMappingDatabase mappingDatabase, IStoreRestoreSession storeRestoreSession, SourceFile sourceFile, Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.ITargetDescriptor target, Operation op, IControlEvents control, Telemetry telemetry, RestoreContext restoreContext, bool fetchPayloadsConcurrently, bool sandbox, bool verification, bool excludeZeros = true, bool skipCorrupt = false)
            : base(null)
        {
            this.restoreContext = restoreContext;
            this.skipCorrupt = skipCorrupt;
            Statistics.TargetDescriptor = target;

            tubeRestoreReader = new TubeRestoreReader(mappingDatabase, sourceFile, target.DestinationPath, telemetry);
            Bridge bridgeInRead = new BridgeReadAhead(new TubeControl(tubeRestoreReader, control, tubeControllerOptions.BlockTimeout), concurrencyConfig.BufferDegreeOfParallelism, tubeControllerOptions.BlockTimeout);

            TubeConnector tubePopulateAndAllowConcurrent = new TubeRestorePopulatePayload(null, storeRestoreSession, restoreContext, skipCorrupt, fetchPayloadsConcurrently);
            // A populate tube that reports no concurrency support is wrapped in
            // TubeAllowConcurrent, which serializes its fetches behind a lock and reports support.
            if (!tubePopulateAndAllowConcurrent.AllowsConcurrency)
                tubePopulateAndAllowConcurrent = new TubeAllowConcurrent(tubePopulateAndAllowConcurrent);

            TubeConnector tubeInMain = tubePopulateAndAllowConcurrent;
            tubeInMain = new TubeBlockOperation(tubeInMain, "TrackTreatedBlock", TrackTreatedBlock);
            // Checks the payload as it came from the store, before decryption or decompression
            // changes it.
            if (sandbox || verification)
                tubeInMain = new TubeBlockOperation(tubeInMain, "VerifyTreatedChecksum", VerifyTreatedChecksum);


            // Decryption and decompression run unless this is a pure verification; sandbox forces
            // them even when verifying, so the plaintext can be checked.
            if (!verification || sandbox)
            {
                Statistics.BlocksWereDecompressed = true;

                if (restoreDescriptor.EncryptBlocks)
                {
                    //decrypt
                    tubeInMain = new TubeDecrypt(tubeInMain, restoreDescriptor.EncKey, restoreContext, skipCorrupt);
                    tubeInMain = new TubeBlockOperation(tubeInMain, "TrackDecryptedBlock", TrackDecryptedBlock);
                }
                // Compares the decrypted bytes with CompressedChecksum; this runs only in sandbox
                // mode with encrypted blocks.
                if (sandbox && restoreDescriptor.EncryptBlocks)
                    tubeInMain = new TubeBlockOperation(tubeInMain, "VerifyCompressedChecksum", VerifyCompressedChecksum);

                tubeInMain = new TubeDecompress(tubeInMain, default(CompressionAlgorithm), restoreContext, skipCorrupt, true);
                tubeInMain = new TubeBlockOperation(tubeInMain, "TrackPlaintextBlock", TrackPlaintextBlock);
                
                if (sandbox)
                    tubeInMain = new TubeBlockOperation(tubeInMain, "VerifyPlaintextChecksum", VerifyPlaintextChecksum);
            }
            

            Bridge bridgeInProcessing = new BridgeHeap(tubeInMain, concurrencyConfig.BufferDegreeOfParallelism, tubeControllerOptions.GetBlockTimeout);
            Tube tubeSplit = new TubeParallel(bridgeInRead, bridgeInProcessing, concurrencyConfig.DegreeOfParallelism);
            // Verification reads and checks blocks but writes nothing to the target.
            if (!verification) 
                tubeSplit = new TubeRestoreWriter(tubeSplit, target);
            tubeSplit = new TubeFireProgressSimple(tubeSplit, op);
            InnerTube = tubeSplit;
        }

        /// <summary>
        /// Shared by all three checks. Null, corrupt and blank blocks pass unchecked. Otherwise the
        /// payload must exist and the expected checksum must be 16 bytes (the MD5 size) before the
        /// MD5 of the whole payload is compared. On a mismatch with skipCorrupt, the block is
        /// marked corrupted, reported to restoreContext, and the pipeline continues; without
        /// skipCorrupt, the mismatch is thrown.
        /// </summary>
        private void VerifyChecksum(BlockInfo block, byte[] checksum, DedupException.Codes checksumNotFound, DedupException.Codes checksumInvalid, DedupException.Codes checksumMismatch)
        {
            if (block != null && !block.IsCorrupt && !block.IsBlank)
            {
                if (block.Payload == null)
                    throw new DedupException(DedupException.Codes.BlockNotYetTreated);
                if (checksum == null)
                    throw new DedupException(checksumNotFound);
                if (checksum.Length != 16)
                    throw new DedupException(checksumInvalid);

                byte[] verifyChecksum;
                using (MD5 md5 = MD5.Create())
                {
                    verifyChecksum = md5.ComputeHash(block.Payload, 0, block.Payload.Length);
                }

                if (!ByteArray.EqualityComparer.Equals(verifyChecksum, checksum))
                {
                    var ex = new DedupException(checksumMismatch);
                    if (skipCorrupt)
                    {
                        Tracer.Warn($"Corrupted block detected {checksumMismatch} at original source offset {block.OffsetInSource}");
                        // Once marked, the block is skipped by the later checks in this chain,
                        // which test IsCorrupt first.
                        block.MarkCorrupted();
                        restoreContext.CorruptedBlockEncountered(ex);
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }

        private void VerifyTreatedChecksum(BlockInfo block)
        {
            VerifyChecksum(block, block.TreatedChecksum, DedupException.Codes.BlockTreatedChecksumNotFound, DedupException.Codes.BlockTreatedChecksumInvalid, DedupException.Codes.BlockTreatedChecksumMismatch);
        }

        private void VerifyCompressedChecksum(BlockInfo block)
        {
            VerifyChecksum(block, block.CompressedChecksum, DedupException.Codes.BlockCompressedChecksumNotFound, DedupException.Codes.BlockCompressedChecksumInvalid, DedupException.Codes.BlockCompressedChecksumMismatch);
        }

        private void VerifyPlaintextChecksum(BlockInfo block)
        {
            VerifyChecksum(block, block.SharedBlock.PlaintextChecksum, DedupException.Codes.BlockPlaintextChecksumNotFound, DedupException.Codes.BlockPlaintextChecksumInvalid, DedupException.Codes.BlockPlaintextChecksumMismatch);
        }

        /// <summary>
        /// Empty because all per-block work happens in the tubes inside InnerTube.
        /// </summary>
        protected override void ProcessBlock(BlockInfo block)
        {
            
        }

        /// <summary>
        /// Tube.Close closes the inner chain before calling CloseSelf, so the reader's FileSize is
        /// read after the reader has finished.
        /// </summary>
        protected override void CloseSelf(Deadline deadline)
        {
            base.CloseSelf(deadline);
            Statistics.FileSize = tubeRestoreReader.FileSize;
        }

        /// <summary>
        /// Blank blocks are left out of all three counters. The treated counter uses TreatedLength;
        /// the other two use the payload length at their point in the chain, which is why each
        /// tracker sits right after its stage.
        /// </summary>
        private void TrackTreatedBlock(BlockInfo block)
        {
            if (!block.IsBlank)
            {
                Statistics.TreatedBlocks.AddValue(block.TreatedLength);
            }
        }
        private void TrackDecryptedBlock(BlockInfo block)
        {
            if (!block.IsBlank)
            {
                Statistics.DecryptedBlocks.AddValue(block.Payload.Length);
            }
        }
        private void TrackPlaintextBlock(BlockInfo block)
        {
            if (!block.IsBlank)
            {
                Statistics.PlainBlocks.AddValue(block.Payload.Length);
            }
        }

    }
}
