/*
 * Writes and reads the fixed 64-byte header that precedes each block payload, and checks headers
 * and payloads against what a BlockInfo or BlockShared already holds. The header layout is:
 * 16-byte checksums at 0, 16 and 32; the plaintext length in bytes 48–50 with a version byte at
 * 51; the treated (payload) length at 52; a 4-byte IV at 56; and a CRC32 at 60 over bytes 0–59.
 * Serialize fills the header with WriteHeader and chains it before the payload. Deserialize splits
 * the bytes, runs VerifyHeader, then PopulateBlockFromHeader, which fills empty block fields and
 * compares ones already set. CheckBlockHeader and CheckBlockPayload do the same fill-or-compare
 * and hash checks on their own.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Helpers;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.Providers.Common.Blocks {
    public static class BlockSerializer {
        /// <summary>
        /// Shared comparer for the offset-based and whole-array checksum comparisons in
        /// CheckBlockHeader and CheckBlockPayload; PopulateBlockFromHeader uses
        /// ByteArray.EqualityComparer instead.
        /// </summary>
        private static readonly ByteArray ChecksumEqualityComparer = ByteArray.Instance;

        /// <summary>
        /// Builds the serialized form as a sequence of two segments, the header and then
        /// block.Payload, without concatenating them into one array. A caller-supplied headerBuffer
        /// is written in place and must be at least 64 bytes; WriteHeader fills only its first 64.
        /// </summary>
        public static ReadOnlySequence<byte> Serialize(
            BlockInfo block,
            byte[] headerBuffer = null) {
            if (headerBuffer == null) {
                // Without a caller buffer, a fresh 64-byte header is allocated on every call.
                headerBuffer = new byte[64];
            } else if (headerBuffer.Length < 64) {
                throw new ArgumentException(
                    "Header buffer needs to be at least 64 bytes long",
                    nameof(headerBuffer));
            }

            //2. Write the data
            WriteHeader(block, headerBuffer);

            //3. Serialize block to dst
            var bytesToWrite = new ReadOnlyLinkedList<byte>();
            // The header segment comes first so that BreakDownSerializedBlock can split at offset
            // 64 when reading.
            bytesToWrite.Append(headerBuffer);
            bytesToWrite.Append(block.Payload);

            return bytesToWrite;
        }

        /// <summary>
        /// Splits a serialized block at byte 64 into separate header and payload arrays, both
        /// copied out by ToArray. Slice throws ArgumentOutOfRangeException when the sequence is
        /// shorter than 64 bytes, and a sequence of exactly 64 bytes yields an empty payload.
        /// </summary>
        public static void BreakDownSerializedBlock(
            ReadOnlySequence<byte> payload,
            out byte[] blockHeader,
            out byte[] blockPayload) {

            blockHeader = payload.Slice(0, 64).ToArray();
            blockPayload = payload.Slice(64L).ToArray();
        }

        /// <summary>
        /// Fills block from an already split header and payload. The header CRC is checked first,
        /// then PopulateBlockFromHeader reads or cross-checks the fields, and the payload length
        /// must equal the TreatedLength just read from bytes 52–55. Fields are assigned as they are
        /// read, so a failure can leave block partly filled; Payload is set only on success.
        /// </summary>
        public static void Deserialize(
            byte[] header,
            byte[] payload,
            BlockInfo block) {
            try {
                VerifyHeader(header);

                //4. Read the header
                PopulateBlockFromHeader(block, header, 0);

                // 5. Check for payload length 
                if (payload.Length != block.TreatedLength) {
                    // Example: the header says 4096 treated bytes but 4000 arrived; this
                    // EndOfStreamException is caught below and reported as PPFReadError.
                    throw new EndOfStreamException(
                        $"Payload length is {payload.Length} but treated length is {block.TreatedLength}");
                }

                block.Payload = payload;
            } catch (Exception ex) {
                // Every failure, including the FileIsCorrupted and mismatch exceptions thrown by
                // the helpers, is traced with the block and replaced by a new PPFReadError
                // exception tagged UnknownValue. The original exception appears only in the trace,
                // not as an inner exception.
                Tracer.Fatal(
                    "ERROR while reading block",
                    block,
                    ex,
                    typeof(BlockSerializer),
                    nameof(Deserialize));

                throw new StoreFoundationException("PPFReadError")
                              .AddBlockFormatErrorReasonIfNotExists(
                                  BlockFormatErrorReason.UnknownValue);
            }
        }

        /// <summary>
        /// Convenience overload for a whole serialized block. The split runs before the other
        /// overload's try, so a sequence under 64 bytes fails with Slice's exception rather than
        /// PPFReadError.
        /// </summary>
        public static void Deserialize(
            ReadOnlySequence<byte> payload,
            BlockInfo block) {
            BreakDownSerializedBlock(payload, out var blockHeader, out var blockPayload);
            Deserialize(blockHeader, blockPayload, block);
        }

        /// <summary>
        /// Checks that at least 64 bytes are available from offset and that the CRC over those 64
        /// bytes, seeded with uint.MaxValue, comes out as zero. A count of -1 means everything from
        /// offset to the end; for example, a 100-byte src with offset 40 gives count 60, which
        /// fails. Every failure, including a null src, is rethrown as a FileIsCorrupted
        /// StoreFoundationException tagged BlockHeaderCorruptedValue, with the cause as inner
        /// exception.
        /// </summary>
        public static void VerifyHeader(
            byte[] src,
            int offset = 0,
            int count = -1) {
            try {
                if (count == -1)
                    count = src.Length - offset;

                //1. Check whether we can read the header
                if (count < 64) {
                    Tracer.Fatal(
                        $"Could not read full header size {64}, only {src.Length} byte(s) available",
                        typeof(BlockSerializer),
                        nameof(VerifyHeader));

                    throw new EndOfStreamException();
                }

                //3. Verify header checksum
                if (CRC32Builder.ComputeChecksum(
                    src,
                    offset,
                    64,
                    uint.MaxValue) != 0) {
                    Tracer.Fatal(
                        $"Block Header checksum verification failed. Header: {BitConverter.ToString(src, 0, 64)}",
                        typeof(BlockSerializer),
                        nameof(VerifyHeader));

                    throw new FormatException(
                        "Block header integrity check failed");
                }
            } catch (Exception ex) {
                Tracer.Fatal(
                        "Block header is corrupted",
                        ex,
                        typeof(BlockSerializer),
                        nameof(VerifyHeader));

                throw new StoreFoundationException(
                    "FileIsCorrupted",
                    ex)
                           .AddBlockFormatErrorReasonIfNotExists(
                        BlockFormatErrorReason.BlockHeaderCorruptedValue);
            }
        }

        /// <summary>
        /// Reads four bytes at offset as a little-endian Int32 whatever the host order. On a
        /// big-endian host a copy is reversed, so buffer itself is left untouched. Example: bytes
        /// 70 11 01 00 give 0x00011170, which is 70000.
        /// </summary>
        private static int ParseInt32(byte[] buffer, int offset) {
            if (BitConverter.IsLittleEndian)
                return BitConverter.ToInt32(buffer, offset);

            var dup = new byte[4];
            Buffer.BlockCopy(buffer, offset, dup, 0, dup.Length);
            ReverseArray(dup);
            return BitConverter.ToInt32(dup, 0);
        }

        /// <summary>
        ///     This function checks whether properties defined in the BlockInfo object match with the buffer given in <paramref name="src" />.
        /// </summary>
        /// <param name="src">Source buffer to read the information from.</param>
        /// <param name="offset">The point the function starts reading from.</param>
        /// <param name="count">The number of bytes the block header can have at most in <paramref name="src" />.</param>
        /// <param name="block">An implementation of BlockInfo where the information must be contained.</param>
        public static void CheckBlockHeader(
            byte[] src,
            int offset,
            int count,
            BlockShared block) {

            // Each of the four fields is handled the same way: if block has no value yet (null
            // checksum, length <= 0) it is filled from src, otherwise it must match src or an
            // ApplicationException with a specific reason is thrown. Checks run in header order,
            // so the first differing field decides the reason. The plaintext length is read from
            // all four bytes 48–51, version byte included, so it equals the stored 24-bit length
            // only while that byte is 0.
            try {
                VerifyHeader(src, offset, count);

                //6. Cross check with BlockInfo block header
                //  7. Store it in block.PlaintextChecksum
                //  8. Verify properties with other sources of the same property
                if (block.PlaintextChecksum == null) {
                    // The value is stored before later fields are checked, so a later mismatch
                    // still leaves this checksum set on block.
                    block.PlaintextChecksum = new byte[16];
                    Buffer.BlockCopy(src, offset, block.PlaintextChecksum, 0, 16);
                } else if (
                    !ChecksumEqualityComparer.Equals(
                        block.PlaintextChecksum,
                        0,
                        src,
                        offset,
                        16))
                    throw new ApplicationException(
                        "Plaintext checksum in block header does not match block").AddBlockFormatErrorReasonIfNotExists(
                        BlockFormatErrorReason.BlockPlaintextChecksumMismatchValue);

                //  9. Store it in block.PlaintextLength
                //  10. Verify properties with other sources of the same property
                if (block.PlaintextLength <= 0)
                    block.PlaintextLength = ParseInt32(src, offset + 48);
                else if (block.PlaintextLength != ParseInt32(src, offset + 48))
                    throw new ApplicationException(
                        "Plaintext length in block header does not match block").AddBlockFormatErrorReasonIfNotExists(
                        BlockFormatErrorReason.BlockPlaintextLengthMismatchValue);

                //  11. Store it in block.TreatedChecksum
                //  12. Verify properties with other sources of the same property
                if (block.TreatedChecksum == null) {
                    block.TreatedChecksum = new byte[16];
                    // The treated checksum sits directly after the plaintext checksum, at offset +
                    // 16.
                    Buffer.BlockCopy(src, offset + 16, block.TreatedChecksum, 0, 16);
                } else if (
                    !ChecksumEqualityComparer.Equals(
                        block.TreatedChecksum,
                        0,
                        src,
                        offset + 16,
                        16))
                    throw new ApplicationException(
                        "Treated checksum in block header does not match block").AddBlockFormatErrorReasonIfNotExists(
                        BlockFormatErrorReason.BlockTreatedChecksumMismatchValue);

                //  13. Store it in block.TreatedLength
                //  14. Verify properties with other sources of the same property
                if (block.TreatedLength <= 0) {
                    // Bytes 52–55 hold the payload byte count that WriteHeader stored; Deserialize
                    // and CheckBlockPayload later compare real payload lengths against it.
                    block.TreatedLength = ParseInt32(src, offset + 52);
                } else if (block.TreatedLength != ParseInt32(src, offset + 52)) {
                    throw new ApplicationException(
                        "Treated length in block header does not match block").AddBlockFormatErrorReasonIfNotExists(
                        BlockFormatErrorReason.BlockTreatedLengthMismatchValue);
                }
            } catch (ApplicationException ex) {
                // The mismatches thrown above carry their reason, which is read back so the new
                // exception keeps it; UnknownValue is used when none is attached.
                var reason = ex.GetBlockFormatErrorReason();
                // The traced header is at most 64 bytes from offset, and fewer when count is
                // smaller.
                Tracer.Fatal(
                    $"{reason}: {ex.Message}",
                    new Dictionary<string, object> {
                        { "Block", block },
                        { "Header", src.Skip(offset).Take(Math.Min(count, 64)).ToArray() }
                    },
                    typeof(BlockSerializer),
                    nameof(CheckBlockHeader));

                // The location and its address are cast to PPFBlockLocation and PageBlockAddress
                // to put the page and PPF id into the exception. A block under another location or
                // address type throws InvalidCastException here instead.
                var location = (PPFBlockLocation)block.Location;
                throw new StoreFoundationException(
                    "BlockHeaderCheckFailed",
                    ex,
                    ((PageBlockAddress)location.Address).PPFPage.ToString(),
                    location.PPFId.ToString())
                           .AddBlockFormatErrorReasonIfNotExists(
                        reason ?? BlockFormatErrorReason.UnknownValue);
            } catch (Exception ex) {
                Tracer.Fatal(
                    "Failed to read or verify block header",
                    block,
                    ex,
                    typeof(BlockSerializer),
                    nameof(CheckBlockHeader));

                // Any other exception type is passed to AddBlockFormatErrorReasonIfNotExists with
                // UnknownValue and rethrown by throw;, which keeps its original stack trace.
                ex.AddBlockFormatErrorReasonIfNotExists(
                    BlockFormatErrorReason.UnknownValue);

                throw;
            }
        }

        /// <summary>
        /// Checks a header that starts at index 0 and may span the whole array.
        /// </summary>
        public static void CheckBlockHeader(byte[] src, BlockShared block) {
            CheckBlockHeader(src, 0, src.Length, block);
        }

        /// <summary>
        /// Checks a payload against the fields that CheckBlockHeader or PopulateBlockFromHeader put
        /// on block. Its length must equal TreatedLength, and its hash under context.HashAlgorithm
        /// must equal TreatedChecksum. Nothing is written to block.
        /// </summary>
        public static void CheckBlockPayload(
            CheckBlockHeaderAndPayloadContext context,
            byte[] blockHeader,
            byte[] blockPayload,
            BlockShared block) {

            // Trace data is built only when a failure is reported. Payloads over 100 bytes are
            // shown as their first and last 50 bytes: a 1000-byte payload appears as bytes 0–49,
            // then " ... ", then bytes 950–999.
            Dictionary<string, object> CreateTraceDetails() {
                return new Dictionary<string, object>() {
                    {"Block", block},
                    {"Header", BitConverter.ToString(blockHeader, 0, blockHeader.Length)},
                    {"Payload", blockPayload.Length <= 100
                     ? BitConverter.ToString(blockPayload, 0, blockPayload.Length)
                     : BitConverter.ToString(blockPayload, 0, 50) + " ... "
                       + BitConverter.ToString(blockPayload, blockPayload.Length - 50, 50)}
                };
            }

            try {
                // Length is compared before hashing, so a short payload is reported as
                // TruncatedPayloadValue rather than as a checksum mismatch.
                if (blockPayload.Length != block.TreatedLength) {
                    Tracer.Fatal(
                        $"Read {blockPayload.Length} bytes instead of {block.TreatedLength}",
                        CreateTraceDetails(),
                        typeof(BlockSerializer),
                        nameof(CheckBlockPayload));

                    throw new StoreFoundationException( "BlockTruncatedPayload")
                                  .AddBlockFormatErrorReasonIfNotExists(
                                  BlockFormatErrorReason.TruncatedPayloadValue);
                }

                // The hash covers the whole payload from index 0 and is compared as a whole array
                // to TreatedChecksum.
                var payloadChecksum = context.HashAlgorithm.ComputeHash(
                    blockPayload,
                    0,
                    blockPayload.Length);

                //6. Cross check with BlockInfo
                //  7. Verify TreatedChecksum
                if (!ChecksumEqualityComparer.Equals(block.TreatedChecksum, payloadChecksum)) {
                    var traceDetails = CreateTraceDetails();
                    traceDetails.Add("Payload treated checksum", BitConverter.ToString(payloadChecksum));

                    Tracer.Fatal(
                        "Treated checksum mismatch for:",
                        traceDetails,
                        typeof(BlockSerializer),
                        nameof(CheckBlockPayload));

                    throw new StoreFoundationException(
                        "BlockHeaderMismatchExpectedValue")
                        .AddBlockFormatErrorReasonIfNotExists(
                        BlockFormatErrorReason.BlockPayloadCorruptedValue);
                }
            } catch (Exception ex) {
                Tracer.Fatal(
                    "Failed to read and verify block payload",
                    block,
                    ex,
                    typeof(BlockSerializer),
                    nameof(CheckBlockPayload));

                // Every exception, including the two thrown above, is traced a second time here.
                // It is then passed to AddBlockFormatErrorReasonIfNotExists with
                // BlockPayloadCorruptedValue and rethrown with its original stack.
                ex.AddBlockFormatErrorReasonIfNotExists(
                    BlockFormatErrorReason.BlockPayloadCorruptedValue);

                throw;
            }
        }

        /// <summary>
        /// The IV is always overwritten, the compressed checksum is adopted when block has none,
        /// and the shared fields go through the BlockShared overload. A compressed checksum already
        /// on block is compared only after that overload succeeds, so plaintext, treated and
        /// version errors are reported first.
        /// </summary>
        private static void PopulateBlockFromHeader(
            BlockInfo block,
            byte[] header,
            int offset) {
            //3. Read extension/iv
            block.EncryptionIV = new byte[4];
            // The IV occupies bytes 56–59, the last data field before the header CRC.
            Buffer.BlockCopy(header, offset + 56, block.EncryptionIV, 0, 4);

            //6. Cross check with BlockInfo
            //  7. Store it in block.CompressedChecksum
            //  8. Verify properties with other sources of the same property
            var providedInClearTextCompressedChecksum = new byte[16];
            Buffer.BlockCopy(header, offset + 32, providedInClearTextCompressedChecksum, 0, 16);
            // Adopting the header value and nulling the local marks that nothing is left to
            // compare after the shared fields are read.
            if (block.CompressedChecksum == null) {
                block.CompressedChecksum = providedInClearTextCompressedChecksum;
                providedInClearTextCompressedChecksum = null;
            }

            //6. Cross check with BlockInfo block header
            //  7. Store it in block.PlaintextChecksum
            //  8. Verify properties with other sources of the same property
            PopulateBlockFromHeader(block.SharedBlock, header, offset);

            // 9. Check for compressed checksum 
            if (providedInClearTextCompressedChecksum != null
                && !ByteArray.EqualityComparer.Equals(
                    block.CompressedChecksum,
                    providedInClearTextCompressedChecksum)) {
                // This mismatch is traced at Info level, unlike the Fatal traces for the other
                // mismatches.
                Tracer.Info(
                    "Compressed checksum mismatch, expected: " +
                    BitConverter.ToString(block.CompressedChecksum) + " header: " +
                    BitConverter.ToString(providedInClearTextCompressedChecksum),
                    typeof(BlockSerializer),
                    nameof(PopulateBlockFromHeader));

                throw new StoreFoundationException(
                    "BlockHeaderMismatchExpectedValue")
                    .AddBlockFormatErrorReasonIfNotExists(
                    BlockFormatErrorReason.BlockCompressedChecksumMismatchValue);
            }
        }

        /// <summary>
        /// TreatedLength, PlaintextLength and Version are overwritten from the header without
        /// comparison, while the two checksums are adopted when unset and compared otherwise. Both
        /// lengths are read with BitConverter in host byte order.
        /// </summary>
        private static void PopulateBlockFromHeader(BlockShared block, byte[] header, int offset) {
            //2. Read treated length
            block.TreatedLength = BitConverter.ToInt32(header, offset + 52);

            //3. Read plaintext length
            block.PlaintextLength = BitConverter.ToInt32(header, offset + 48) & 0x00FFFFFF;

            //3. Read version
            var version = header[offset + 51];
            // Only version 0 is accepted. The plaintext length above is masked to its low 24 bits
            // because byte 51 holds this version; for example, bytes 70 11 01 00 give 70000.
            if (version != 0) {
                Tracer.Fatal(
                    $"Unsupported header version: {version}",
                    typeof(BlockSerializer),
                    nameof(PopulateBlockFromHeader));

                throw new StoreFoundationException(
                    "BlockHeaderMismatchExpectedValue")
                    .AddBlockFormatErrorReasonIfNotExists(
                    BlockFormatErrorReason.UnsupportedHeaderVersionValue);
            }
            // Past the check above, this always stores 0.
            block.Version = version;

            //5. Read checksums (Plaintext and treated)
            var providedInClearTextPlaintextChecksum = new byte[16];
            Buffer.BlockCopy(header, offset + 0, providedInClearTextPlaintextChecksum, 0, 16);
            // Same adopt-or-compare pattern as the compressed checksum: nulling the local skips
            // the comparison further down.
            if (block.PlaintextChecksum == null) {
                block.PlaintextChecksum = providedInClearTextPlaintextChecksum;
                providedInClearTextPlaintextChecksum = null;
            }

            var providedInClearTextTreatedChecksum = new byte[16];
            Buffer.BlockCopy(header, offset + 16, providedInClearTextTreatedChecksum, 0, 16);
            // The treated checksum from bytes 16–31 follows the same pattern.
            if (block.TreatedChecksum == null) {
                block.TreatedChecksum = providedInClearTextTreatedChecksum;
                providedInClearTextTreatedChecksum = null;
            }

            // KCV is not part of this header format
            block.KCV = 0;

            // If we had checksums before here, check them now
            if (providedInClearTextPlaintextChecksum != null
                && !ByteArray.EqualityComparer.Equals(
                    block.PlaintextChecksum,
                    providedInClearTextPlaintextChecksum)) {
                // Both comparisons run only after every field has been read. A plaintext mismatch
                // is therefore reported even when the treated checksum also differs.
                Tracer.Fatal(
                    "Plaintext checksum mismatch, expected: " +
                    BitConverter.ToString(block.PlaintextChecksum) + " header: " +
                    BitConverter.ToString(providedInClearTextPlaintextChecksum),
                    typeof(BlockSerializer),
                    nameof(PopulateBlockFromHeader));

                throw new StoreFoundationException(
                    "BlockHeaderMismatchExpectedValue")
                    .AddBlockFormatErrorReasonIfNotExists(
                    BlockFormatErrorReason.BlockPlaintextChecksumMismatchValue);
            }

            // If we had checksums before here, check them now
            if (providedInClearTextTreatedChecksum != null
                && !ByteArray.EqualityComparer.Equals(
                    block.TreatedChecksum,
                    providedInClearTextTreatedChecksum)) {
                Tracer.Fatal(
                    "Treated checksum mismatch, expected: " +
                    BitConverter.ToString(block.TreatedChecksum) + " header: " +
                    BitConverter.ToString(providedInClearTextTreatedChecksum),
                    typeof(BlockSerializer),
                    nameof(PopulateBlockFromHeader));

                throw new StoreFoundationException(
                    "BlockHeaderMismatchExpectedValue")
                    .AddBlockFormatErrorReasonIfNotExists(
                    BlockFormatErrorReason.BlockTreatedChecksumMismatchValue);
            }
        }

        /// <summary>
        /// CRC32 over header bytes 0–59, seeded with uint.MaxValue; WriteHeader stores the result
        /// at bytes 60–63.
        /// </summary>
        private static uint GenerateBlockHeaderChecksum(byte[] header, int offset) {
            return header.CalculateBlockHeaderChecksum(offset, false);
        }

        /// <summary>
        /// Continues the CRC from bytes 0–59 over the stored four bytes at 60–63 and returns the
        /// result without judging it, leaving the caller to test the value.
        /// </summary>
        public static uint VerifyBlockHeaderChecksum(byte[] header, int offset) {
            return header.CalculateBlockHeaderChecksum(offset, true);
        }

        /// <summary>
        /// Both modes start from the same 60-byte CRC; verify mode then feeds that result in as the
        /// seed for the stored checksum bytes.
        /// </summary>
        private static uint CalculateBlockHeaderChecksum(
            this byte[] header,
            int offset,
            bool verify) {
            // 4. Verify checksum
            var chk = CRC32Builder.ComputeChecksum(
                header,
                offset + 0,
                60,
                uint.MaxValue);

            if (verify) {
                chk = CRC32Builder.ComputeChecksum(
                    header,
                    offset + 60,
                    4,
                    chk);
            }

            return chk;
        }

        /// <summary>
        /// Lays out the 64-byte header in dst. Each checksum source needs at least 16 bytes and
        /// EncryptionIV at least 4, or Buffer.BlockCopy throws. All fields are written before the
        /// final CRC because it covers bytes 0–59.
        /// </summary>
        private static void WriteHeader(
            BlockInfo block,
            byte[] dst) {
            // The version is read before any write and placed at byte 51 only after the length
            // check below.
            var blockInfoBlockVersion = block.SharedBlock.Version;
            if (64 > dst.Length) {
                throw new InvalidOperationException(
                    "Header cannot fit into destination buffer");
            }

            // Plaintext checksum
            Buffer.BlockCopy(block.SharedBlock.PlaintextChecksum, 0, dst, 0, 16);
            // Treated checksum
            Buffer.BlockCopy(block.TreatedChecksum, 0, dst, 16, 16);
            // Compressed checksum
            Buffer.BlockCopy(block.CompressedChecksum, 0, dst, 32, 16);
            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(block.Payload.Length), 0, dst, 52, 4);
            // Plaintext Length & Version
            Buffer.BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, dst, 48, 4);
            // Lengths are written in host byte order. On a little-endian host byte 51 is the top
            // byte of PlaintextLength, so a nonzero value means the length does not fit in 24
            // bits. For example, 20000000 (0x01312D00) puts 0x01 there and is rejected, as is any
            // negative length.
            if (dst[51] != 0) {
                throw new InvalidOperationException("Plaintext length must be <= 16777216");
            }

            // Overwrites the zero top byte with the version, which is why readers mask the
            // plaintext length to 24 bits.
            dst[51] = blockInfoBlockVersion;
            // AES extension
            Buffer.BlockCopy(block.EncryptionIV, 0, dst, 56, 4);
            // Final checksum
            Buffer.BlockCopy(
                BitConverter.GetBytes(GenerateBlockHeaderChecksum(dst, 0)),
                0,
                dst,
                60,
                4);
        }

        /// <summary>
        /// Reverses array in place by swapping the two ends and moving toward the middle. For
        /// length 4, mid is 2 and it swaps 0↔3 then 1↔2; an odd length leaves the middle element in
        /// place.
        /// </summary>
        private static void ReverseArray(byte[] array) {
            var mid = array.Length >> 1;
            var i = array.Length - 1;

            for (var j = 0; j < mid; ++j) {
                var tmp = array[j];
                array[j] = array[i];
                array[i--] = tmp;
            }
        }
    }
}
