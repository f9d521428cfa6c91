/*
 * Reads and writes one raw data file, a sequence of blocks, each stored as a 64-byte header
 * followed by its treated payload at an offset the caller chooses. An instance is opened once
 * through CreateNew, OpenForRestore or OpenForBackup, which set the single shared stream. Every
 * read or write method then seeks that stream, so all calls on one instance share one stream
 * position. Reads go through ReadHeader, which checks the header CRC and leaves the stream just
 * past the header so the payload can be read next. The PopulateBlockFromHeader overloads copy
 * header fields into block objects, adopting checksums the block lacks and rejecting ones that
 * differ, and ScanForBlocksWithFreeSpaceDb rebuilds block entries by walking the used regions
 * between free-space chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Base.Streams;
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Providers.Deduplication.Utils;
using System.Security.Cryptography;
using System.Reflection;
using Lannoto.Base.Collections;
using Lannoto.Base.Utilities.Hashes;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    /// <summary>
    /// Holds at most one open stream at a time; Dispose closes it and returns the instance to the
    /// unopened state, after which an open method may be called again.
    /// </summary>
    public class RawDataFile : IDisposable
    {
        /// <summary>
        /// Identifier of this raw data file, used to resolve its path and in trace messages.
        /// </summary>
        public readonly long Id;
        private readonly ILogProvider logger;
        /// <summary>
        /// Null while the file is closed, and IsOpen and Check test exactly that. Being internal,
        /// other types in the same assembly can reach the stream directly and move its position.
        /// </summary>
        internal Stream stream;

        private readonly string path;
        public string Path { get { return this.path; } }

        /// <summary>
        /// Used with its offset overload so stored checksums are compared against a 16-byte slice
        /// of the header without copying it out.
        /// </summary>
        private static readonly ByteArrayEqualityComparer ChecksumEqualityComparer = ByteArrayEqualityComparer.Instance;

        /// <summary>
        /// Header layout: three 16-byte checksums at bytes 0, 16 and 32, the plaintext length at
        /// 48, the treated length at 52 and a 4-byte IV at 56; bytes 60 to 63 are only touched by
        /// the CRC check, which covers the whole header.
        /// </summary>
        private static readonly int HeaderPlaintextChecksumOffset = 0;
        private static readonly int HeaderTreatedChecksumOffset = 16;
        private static readonly int HeaderCompressedChecksumOffset = 32;

        private static readonly int HeaderPlainTextLengthOffset = 48;
        private static readonly int HeaderTreatedLengthOffset = HeaderPlainTextLengthOffset + 4;

        private static readonly int HeaderIVOffset = HeaderTreatedLengthOffset + 4;

        /// <summary>
        /// Size of every block header, used both when reading a header and when stepping to the
        /// next block, which starts at block offset + 64 + treated length; for a block at offset 0
        /// with a treated length of 1000, the next header is at 1064.
        /// </summary>
        public int RawDataFileHeaderLength = 64;

        /// <summary>
        /// Id and logger are assigned before the null check, but a null provider still throws
        /// ArgumentNullException before any path is resolved.
        /// </summary>
        public RawDataFile(RealmPathProvider realmPathProvider, long rawDataFileId, ILogProvider logger)
        {
            Id = rawDataFileId;
            this.logger = logger;

            if (realmPathProvider == null)
                throw new ArgumentNullException(nameof(realmPathProvider));

            path = realmPathProvider.GetRawDataFilePath(Id);
        }

        /// <summary>
        /// Takes the path exactly as given and logs through BlankLogProvider, so every trace call
        /// made by this instance goes to that provider.
        /// </summary>
        public RawDataFile(string path, long rawDataFileId)
        {
            Id = rawDataFileId;
            logger = BlankLogProvider.Instance;

            this.path = path;
        }

        /// <summary>
        /// Forces a new RDF to be created.
        /// </summary>
        public void CreateNew()
        {
            // The inner catch logs the failure and drops a half-opened stream; the outer catch
            // wraps every failure, the already-open case included, in an Exception whose message
            // is the code string.
            try
            {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Opening RDF for backup {Id}");

                if (stream != null)
                    throw new InvalidOperationException($"RawDataFile already open");

                try
                {
                    // FileMode.CreateNew makes the open fail when a file already exists at the
                    // path, so an existing file is never overwritten here; FileShare.ReadWrite
                    // lets other handles read and write it meanwhile.
                    this.stream = new CompatibleFileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite, this.logger);
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Opened RDF {Id}");
                }
                catch (Exception e)
                {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to open RDF {Id} : {this.path}", e);

                    if (this.stream != null)
                    {
                        this.stream.Dispose();
                        this.stream = null;
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_015", ex);
            }
        }

        /// <summary>
        /// Same open and failure handling as CreateNew, but the stream comes from
        /// StreamFactory.CreateRestoreSourceStream and failures carry a different code.
        /// </summary>
        public void OpenForRestore()
        {
            try
            {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(),
                    $"Opening RDF for restore {Id}");

                if (stream != null)
                    throw new InvalidOperationException($"RawDataFile already open");

                try
                {
                    stream = StreamFactory.CreateRestoreSourceStream(this.path, this.logger);

                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Opened RDF {Id}");
                }
                catch (Exception e)
                {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to open RDF {Id} : {this.path}", e);

                    if (this.stream != null)
                    {
                        this.stream.Dispose();
                        this.stream = null;
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_016", ex);
            }
        }

        /// <summary>
        /// Opens through StreamFactory.CreateBackupDestinationStream, passing firstBackup and
        /// config on; unlike the other open methods it logs nothing, and it shares its error code
        /// with OpenForRestore.
        /// </summary>
        public void OpenForBackup(bool firstBackup, IConfigurationProvider config)
        {
            try
            {
                if (this.stream != null)
                    throw new InvalidOperationException($"RawDataFile already open");

                try
                {
                    this.stream = StreamFactory.CreateBackupDestinationStream(this.path, firstBackup, config, this.logger);
                }
                catch
                {
                    if (this.stream != null)
                    {
                        this.stream.Dispose();
                        this.stream = null;
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_016", ex);
            }
        }

        public bool IsOpen { get { return stream != null; } }

        /// <summary>
        /// Guard run at the start of the public operations; throws IOException when no open method
        /// has succeeded, or after Dispose.
        /// </summary>
        private void Check()
        {
            if (this.stream == null)
                throw new IOException("RawDataFile is not open");
        }

        /// <summary>
        /// Runs CRC32Builder over all 64 bytes seeded with 0xffffffff and accepts the header only
        /// when the result is zero, so the check covers the checksum, length and IV fields alike.
        /// </summary>
        private bool VerifyHeader(byte[] header)
        {
            return CRC32Builder.ComputeChecksum(header, 0, header.Length, 0xffffffffu) == 0;
        }

        /// <summary>
        /// Seeks to the offset already assigned in block.SharedBlock and writes the generated
        /// header, then the payload; readers later take the payload length from the header's
        /// treated-length field, so the two must agree.
        /// </summary>
        public void WriteBlock(BlockSource block)
        {
            try
            {
                Check();
                var hdr = RdfHeader.Generate(block);
                stream.Seek(block.SharedBlock.RawDataFileOffset, SeekOrigin.Begin);
                stream.Write(hdr, 0, hdr.Length);
                stream.Write(block.Payload, 0, block.Payload.Length);
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_017", ex);
            }
        }

        /// <summary>
        /// Reads exactly RawDataFileHeaderLength bytes at offset and, on success, leaves the stream
        /// at the first payload byte, which callers rely on when they read the payload without
        /// seeking again.
        /// </summary>
        public byte[] ReadHeader(long offset)
        {
            byte[] hdrData = null;
            try
            {
                byte[] hdrBuf = new byte[RawDataFileHeaderLength];

                stream.Seek(offset, SeekOrigin.Begin);
                var count = stream.ReadFull(hdrBuf, 0, RawDataFileHeaderLength);

                hdrData = hdrBuf;

                if (count != RawDataFileHeaderLength)
                {
                    // On a short read the buffer is trimmed to the bytes actually read, so the
                    // catch block logs only real data; for example, 40 available bytes are logged
                    // as 40 bytes before EndOfStreamException is raised.
                    Array.Resize(ref hdrData, count);
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Could not read full header size {RawDataFileHeaderLength}, only {count} byte(s) available");
                    throw new EndOfStreamException();
                }

                if (!VerifyHeader(hdrData))
                {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Block Header checksum verification failed " +
                        $"at offset {offset} ({path})");

                    throw new FormatException("Block header integrity check failed");
                }

                return hdrData;
            }
            catch (Exception ex)
            {
                // Every failure, whether a short read, a CRC mismatch or a stream error, is logged
                // with the raw header bytes when any were read, then rethrown as a DedupException
                // carrying the file path.
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Failed reading block header at offset {offset} ({path})", ex);

                if (hdrData != null)
                {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Invalid block header: {BitConverter.ToString(hdrData)} ({hdrData.Length} bytes)");
                }

                throw new DedupException(DedupException.Codes.DedupDbReadBlockHeader, ex, path);
            }
        }

        /// <summary>
        /// Reads a little-endian Int32 on any platform: on little-endian hosts BitConverter reads
        /// the bytes directly, otherwise the four bytes are copied and reversed first.
        /// </summary>
        private static int ParseInt32(byte[] buffer, int offset)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.ToInt32(buffer, offset);

            var tmp = new byte[4];
            Buffer.BlockCopy(buffer, offset, tmp, 0, tmp.Length);
            ReverseArray(tmp);
            return BitConverter.ToInt32(tmp, 0);
        }

        /// <summary>
        /// Checks a block the database already knows against its on-disk header and returns that
        /// header. The plaintext checksum is always compared, a negative stored length skips its
        /// length comparison, and a null treated checksum skips both treated checks.
        /// </summary>
        private byte[] ReadAndVerifyBlock(BlockShared block)
        {
            try
            {
                var header = ReadHeader(block.RawDataFileOffset);

                if (!ChecksumEqualityComparer.Equals(block.PlaintextChecksum, 0, header, HeaderPlaintextChecksumOffset, 16))
                    throw new ApplicationException("Plaintext checksum in raw data file header does not match block");

                if (block.PlaintextLength >= 0 && ParseInt32(header, HeaderPlainTextLengthOffset) != block.PlaintextLength)
                    throw new ApplicationException("Plaintext length in raw data file does not match block");

                if (block.TreatedChecksum != null)
                {
                    if (!ChecksumEqualityComparer.Equals(block.TreatedChecksum, 0, header, HeaderTreatedChecksumOffset, 16))
                        throw new ApplicationException("Treated checksum in raw data file header does not match block");

                    if (block.TreatedLength >= 0 && ParseInt32(header, HeaderTreatedLengthOffset) != block.TreatedLength)
                        throw new ApplicationException("Treated length in raw data file does not match block");
                }

                return header;
            }
            catch (ApplicationException ex)
            {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), block, "Block checksum or length mismatch");
                // Mismatches raised above as ApplicationException become
                // DedupNonMatchingBlockInRawDataFile with the offset and path; exceptions of other
                // types are logged and rethrown unchanged.
                throw new DedupException(DedupException.Codes.DedupNonMatchingBlockInRawDataFile, ex, block.RawDataFileOffset.ToString(), path);
            }
            catch (Exception)
            {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), block, "Failed to read block");
                throw;
            }
        }

        /// <summary>
        /// Verifies only the header against the block's stored values; the payload is never read.
        /// </summary>
        public void CheckBlockHeader(BlockShared block)
        {
            Check();
            ReadAndVerifyBlock(block);
        }

        /// <summary>
        /// Provides temporary context for checking blocks
        /// </summary>
        public sealed class CheckBlockHeaderAndPayloadContext : IDisposable
        {
            /// <summary>
            /// The MD5 instance is shared by every check made with this context; Dispose releases
            /// it and sets the property to null, so the context cannot be used afterwards.
            /// </summary>
            public HashAlgorithm HashAlgorithm { get; private set; } = new MD5CryptoServiceProvider();

            /// <summary>
            /// Starts at 1 MiB and only ever grows.
            /// </summary>
            byte[] buffer = new byte[1048576];

            /// <summary>
            /// Returns a buffer of at least size bytes, reallocating only when the current one is
            /// smaller. A request for 2,000,000 bytes replaces the 1,048,576-byte buffer, and later
            /// smaller requests get that larger one, so callers must use size, not buffer.Length.
            /// The same array goes to every call, so the next check overwrites its content.
            /// </summary>
            public byte[] GetBuffer(int size)
            {
                if (buffer.Length < size)
                    buffer = new byte[size];
                return buffer;
            }

            void IDisposable.Dispose()
            {
                HashAlgorithm.Dispose();
                HashAlgorithm = null;
            }
        }

        /// <summary>
        /// Refreshes block from the header first, so lengths come from disk and a missing treated
        /// checksum is adopted from the header. With verifyTreatedChecksum set, the payload right
        /// after the header is hashed with the context's MD5 and compared with
        /// block.TreatedChecksum.
        /// </summary>
        public void CheckBlockHeaderAndPayload(CheckBlockHeaderAndPayloadContext context, BlockShared block, bool verifyTreatedChecksum = true)
        {
            Check();

            byte[] hdrData = ReadHeader(block.RawDataFileOffset);
            PopulateBlockFromHeader(block, hdrData);

            if (verifyTreatedChecksum)
            {
                byte[] buffer = context.GetBuffer(block.TreatedLength);
                var count = this.stream.ReadFull(buffer, 0, block.TreatedLength);

                // A short read means the file ends inside the payload; the header is logged so the
                // declared length can be inspected.
                if (count != block.TreatedLength)
                {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), block, $"Read {count} bytes instead of {block.TreatedLength}");
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Header: {BitConverter.ToString(hdrData)}");
                    throw new DedupException(DedupException.Codes.DedupDbUnexpectedEndOfRawDataFile, path);
                }

                var payloadChecksum = context.HashAlgorithm.ComputeHash(buffer, 0, block.TreatedLength);

                if (!ByteArrayEqualityComparer.Instance.Equals(block.TreatedChecksum, payloadChecksum))
                {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), block, $"Treated checksum mismatch for block offset {block.RawDataFileOffset}");
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Header: {BitConverter.ToString(hdrData)}");
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Header treated checksum:  {BitConverter.ToString(block.TreatedChecksum)}");
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Payload treated checksum: {BitConverter.ToString(payloadChecksum)}");
                    throw new DedupException(DedupException.Codes.DedupDbTreatedChecksumMismatch, path);
                }
            }
        }

        /// <summary>
        /// Check runs outside the try, so a closed file surfaces as the IOException itself, while
        /// header, checksum or short-read failures are wrapped with a code.
        /// </summary>
        public byte[] ReadBlock(BlockSource block)
        {
            Check();

            try
            {
                byte[] hdrData = ReadHeader(block.SharedBlock.RawDataFileOffset);
                // Fills the BlockSource from the header before sizing the buffer, so
                // block.TreatedLength here is the on-disk value.
                PopulateBlockFromHeader(block, hdrData);

                byte[] blockData = new byte[block.TreatedLength];
                if (stream.ReadFull(blockData, 0, block.TreatedLength) != block.TreatedLength)
                {
                    throw new EndOfStreamException("Could not read entire block from raw data file");
                }

                return blockData;
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "ERROR while reading block", ex);
                logger.Trace(this, MethodBase.GetCurrentMethod(), block, (string)null);
                throw new Exception("ALTERR_DEDUP_DB_018", ex);
            }
        }

        /// <summary>
        /// Lengths are always overwritten from the header in native byte order. A checksum the
        /// block lacks is taken from the header, and one it already has must equal the header copy.
        /// Both checksums are adopted before either is compared, so the block is already modified
        /// when a mismatch exception is thrown.
        /// </summary>
        public static void PopulateBlockFromHeader(BlockShared block, byte[] header, ILogProvider logger)
        {
            block.TreatedLength = BitConverter.ToInt32(header, HeaderTreatedLengthOffset);
            block.PlaintextLength = BitConverter.ToInt32(header, HeaderPlainTextLengthOffset);

            byte[] header_PlaintextChecksum = new byte[16];
            Buffer.BlockCopy(header, HeaderPlaintextChecksumOffset, header_PlaintextChecksum, 0, 16);
            if (block.PlaintextChecksum == null)
            {
                block.PlaintextChecksum = header_PlaintextChecksum;
                // Clearing the local marks the checksum as adopted, which skips its comparison
                // below.
                header_PlaintextChecksum = null;
            }

            byte[] header_TreatedChecksum = new byte[16];
            Buffer.BlockCopy(header, HeaderTreatedChecksumOffset, header_TreatedChecksum, 0, 16);
            if (block.TreatedChecksum == null)
            {
                block.TreatedChecksum = header_TreatedChecksum;
                header_TreatedChecksum = null;
            }

            if (header_PlaintextChecksum != null && !ByteArrayEqualityComparer.Instance.Equals(block.PlaintextChecksum, header_PlaintextChecksum))
            {
                logger.Trace(null, MethodBase.GetCurrentMethod(), "Plaintext checksum mismatch, expected: " + BitConverter.ToString(block.PlaintextChecksum) + " header: " + BitConverter.ToString(header_PlaintextChecksum));
                throw new DedupException(DedupException.Codes.DedupPlaintextChecksumInBlockHeaderMismatch);
            }

            if (header_TreatedChecksum != null && !ByteArrayEqualityComparer.Instance.Equals(block.TreatedChecksum, header_TreatedChecksum))
            {
                logger.Trace(null, MethodBase.GetCurrentMethod(), "Treated checksum mismatch, expected: " + BitConverter.ToString(block.TreatedChecksum) + " header: " + BitConverter.ToString(header_TreatedChecksum));
                throw new DedupException(DedupException.Codes.DedupTreatedChecksumInBlockHeaderMismatch);
            }
        }

        public void PopulateBlockFromHeader(BlockShared block, byte[] header)
        {
            PopulateBlockFromHeader(block, header, logger);
        }

        /// <summary>
        /// Sets the IV and compressed checksum, then delegates the shared fields. The compressed
        /// comparison runs only after that delegation, so a plaintext or treated mismatch is
        /// reported before a compressed one.
        /// </summary>
        public static void PopulateBlockFromHeader(BlockSource block, byte[] header, ILogProvider logger)
        {
            block.EncryptionIV = new byte[4];
            Buffer.BlockCopy(header, HeaderIVOffset, block.EncryptionIV, 0, 4);

            byte[] header_CompressedChecksum = new byte[16];
            Buffer.BlockCopy(header, HeaderCompressedChecksumOffset, header_CompressedChecksum, 0, 16);
            if (block.CompressedChecksum == null)
            {
                block.CompressedChecksum = header_CompressedChecksum;
                header_CompressedChecksum = null;
            }

            PopulateBlockFromHeader(block.SharedBlock, header, logger);

            if (header_CompressedChecksum != null && !ByteArrayEqualityComparer.Instance.Equals(block.CompressedChecksum, header_CompressedChecksum))
            {
                logger.Trace(null, MethodBase.GetCurrentMethod(), "Compressed checksum mismatch, expected: " + BitConverter.ToString(block.CompressedChecksum) + " header: " + BitConverter.ToString(header_CompressedChecksum));
                throw new DedupException(DedupException.Codes.DedupCompressedChecksumInBlockHeaderMismatch);
            }
        }

        /// <summary>
        /// The same for a block of the data transfer tubes (Lannoto.Common.DataTransfer.Core), as
        /// the cloud restore fetches them: the IV always comes from the header, the checksums are
        /// adopted when missing and must match otherwise, the lengths are overwritten.
        /// </summary>
        public static void PopulateBlockFromHeader(Lannoto.Common.DataTransfer.Core.BlockInfo block, byte[] header, ILogProvider logger)
        {
            // The IV and both lengths are written before any checksum is handled, so they are
            // already overwritten when a mismatch is thrown; the checksums then go compressed,
            // plaintext, treated, in that order.
            block.EncryptionIV = new byte[4];
            Buffer.BlockCopy(header, HeaderIVOffset, block.EncryptionIV, 0, 4);

            block.SharedBlock.TreatedLength = BitConverter.ToInt32(header, HeaderTreatedLengthOffset);
            block.SharedBlock.PlaintextLength = BitConverter.ToInt32(header, HeaderPlainTextLengthOffset);

            block.CompressedChecksum = AdoptOrCheck(block.CompressedChecksum, header, HeaderCompressedChecksumOffset, "Compressed", DedupException.Codes.DedupCompressedChecksumInBlockHeaderMismatch, logger);
            block.SharedBlock.PlaintextChecksum = AdoptOrCheck(block.SharedBlock.PlaintextChecksum, header, HeaderPlaintextChecksumOffset, "Plaintext", DedupException.Codes.DedupPlaintextChecksumInBlockHeaderMismatch, logger);
            block.SharedBlock.TreatedChecksum = AdoptOrCheck(block.SharedBlock.TreatedChecksum, header, HeaderTreatedChecksumOffset, "Treated", DedupException.Codes.DedupTreatedChecksumInBlockHeaderMismatch, logger);
        }

        /// <summary>
        /// Copies 16 bytes at offset out of the header. Returns the copy when checksum is null;
        /// otherwise returns the caller's own array after checking it equals the copy, and throws
        /// the given code on a mismatch.
        /// </summary>
        private static byte[] AdoptOrCheck(byte[] checksum, byte[] header, int offset, string name, DedupException.Codes mismatch, ILogProvider logger)
        {
            var headerChecksum = new byte[16];
            Buffer.BlockCopy(header, offset, headerChecksum, 0, 16);
            if (checksum == null)
            {
                return headerChecksum;
            }
            if (!ByteArrayEqualityComparer.Instance.Equals(checksum, headerChecksum))
            {
                logger.Trace(null, MethodBase.GetCurrentMethod(), name + " checksum mismatch, expected: " + BitConverter.ToString(checksum) + " header: " + BitConverter.ToString(headerChecksum));
                throw new DedupException(mismatch);
            }
            return checksum;
        }

        public void PopulateBlockFromHeader(BlockSource block, byte[] header)
        {
            PopulateBlockFromHeader(block, header, this.logger);
        }

        /// <summary>
        /// Builds a restore block purely from the header and payload without comparing against any
        /// stored values, so only the header CRC guards it. Check sits inside the try here, so a
        /// closed file is wrapped as well.
        /// </summary>
        public BlockTransferRestore ReadBlock(long offset)
        {
            try
            {
                Check();

                BlockTransferRestore block = new BlockTransferRestore();

                byte[] hdrData = ReadHeader(offset);

                block.TreatedLength = BitConverter.ToInt32(hdrData, HeaderTreatedLengthOffset);
                // Read straight after ReadHeader, relying on the stream position it left; the
                // later field copies come from the in-memory header and do not touch the stream.
                block.Payload = new byte[block.TreatedLength];

                if (stream.ReadFull(block.Payload, 0, block.TreatedLength) != block.TreatedLength)
                {
                    throw new EndOfStreamException("Could not read entire block from raw data file");
                }

                block.EncryptionIV = new byte[4];
                Buffer.BlockCopy(hdrData, HeaderIVOffset, block.EncryptionIV, 0, 4);

                block.PlaintextLength = BitConverter.ToInt32(hdrData, HeaderPlainTextLengthOffset);
                block.PlaintextChecksum = new byte[16];
                Buffer.BlockCopy(hdrData, HeaderPlaintextChecksumOffset, block.PlaintextChecksum, 0, 16);

                block.TreatedChecksum = new byte[16];
                Buffer.BlockCopy(hdrData, HeaderTreatedChecksumOffset, block.TreatedChecksum, 0, 16);

                block.CompressedChecksum = new byte[16];
                Buffer.BlockCopy(hdrData, HeaderCompressedChecksumOffset, block.CompressedChecksum, 0, 16);

                return block;
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_018", ex);
            }
        }

        /// <summary>
        /// Returns only the payload, while plaintextLength and IV come from the header through the
        /// out parameters; these are set only on a normal return.
        /// </summary>
        public byte[] ReadBlock(long offset, out int plaintextLength, out byte[] IV)
        {
            try
            {
                Check();

                byte[] hdrData = ReadHeader(offset);

                int treatedLength = BitConverter.ToInt32(hdrData, HeaderTreatedLengthOffset);

                byte[] blockData = new byte[treatedLength];

                if (stream.ReadFull(blockData, 0, treatedLength) != treatedLength)
                {
                    throw new EndOfStreamException("Could not read entire block from raw data file");
                }

                IV = new byte[4];
                Buffer.BlockCopy(hdrData, HeaderIVOffset, IV, 0, 4);

                plaintextLength = BitConverter.ToInt32(hdrData, HeaderPlainTextLengthOffset);

                return blockData;
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_018", ex);
            }
        }

        /// <summary>
        /// Reads just the header and returns its treated length in native byte order, so the
        /// payload size at offset is known without reading it; the whole block spans 64 bytes more.
        /// </summary>
        public int GetBlockTreatedLength(long offset)
        {
            try
            {
                Check();
                return BitConverter.ToInt32(ReadHeader(offset), HeaderTreatedLengthOffset);
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_018", ex);
            }
        }

        /// <summary>
        /// Reverses in place by swapping from both ends; for 4 bytes it swaps 0 with 3 and 1 with
        /// 2, and with an odd length the middle byte stays put.
        /// </summary>
        private static void ReverseArray(byte[] array)
        {
            int count = array.Length >> 1;
            int last = array.Length - 1;
            for (int i = 0; i < count; ++i)
            {
                var tmp = array[i];
                array[i] = array[last];
                array[last] = tmp;
                --last;
            }
        }

        /// <summary>
        /// Rebuilds BlockSource entries by walking the used regions between free-space chunks. As
        /// an iterator, nothing runs, Check included, until enumeration starts, and the MD5
        /// instance lives until enumeration ends or the enumerator is disposed. The stream is
        /// seeked throughout, so any other use of this instance during enumeration moves its
        /// position.
        /// </summary>
        public IEnumerable<BlockSource> ScanForBlocksWithFreeSpaceDb(int rawDataFileId, FreeSpaceDatabase db, bool verifyTreatedHashes = false)
        {
            Check();
            using (var md5 = new MD5CryptoServiceProvider())
            {
                byte[] hdrBuf = new byte[RawDataFileHeaderLength];

                long currentOffset = 0;

                var maxOffset = stream.Length;

                // Each used region runs from currentOffset up to the next chunk's start, so the
                // walk relies on chunks arriving in increasing offset order.
                foreach (var chunk in db.GetAllFreeSpaceChunks(true))
                {
                    var usedChunkBeginOffset = currentOffset;
                    var usedChunkLength = chunk.ChunkOffset - currentOffset;

                    // Clamps a region that reaches past the end of the file; with currentOffset
                    // 7000, a chunk at 12000 and a 10000-byte file, the region shrinks from 5000
                    // to 3000 bytes and ends at 10000.
                    if (currentOffset + usedChunkLength > maxOffset)
                    {
                        usedChunkLength = maxOffset - currentOffset;
                    }

                    var usedChunkEndOffset = usedChunkBeginOffset + usedChunkLength;

                    while (currentOffset < usedChunkEndOffset)
                    {
                        // Read the header...
                        this.stream.Seek(currentOffset, SeekOrigin.Begin);

                        // A short header read or a failed CRC ends only the current region;
                        // scanning resumes at the end of the current free chunk.
                        if (this.stream.Read(hdrBuf, 0, RawDataFileHeaderLength) != RawDataFileHeaderLength)
                            break;

                        if (!VerifyHeader(hdrBuf))
                            break;

                        byte[] plaintextChecksum = new byte[16];
                        Buffer.BlockCopy(hdrBuf, HeaderPlaintextChecksumOffset, plaintextChecksum, 0, 16);

                        byte[] treatedChecksum = new byte[16];
                        Buffer.BlockCopy(hdrBuf, HeaderTreatedChecksumOffset, treatedChecksum, 0, 16);

                        byte[] compressedChecksum = new byte[16];
                        Buffer.BlockCopy(hdrBuf, HeaderCompressedChecksumOffset, compressedChecksum, 0, 16);

                        var plaintextLength = ParseInt32(hdrBuf, HeaderPlainTextLengthOffset);

                        var treatedLength = ParseInt32(hdrBuf, HeaderTreatedLengthOffset);

                        // We read the header; the block is basically valid; we now wanna verify the checksum
                        // of the block itself!
                        bool isChecksumOk = true;
                        // With verification on, a payload cut short by the end of the file stops
                        // the whole enumeration, while an MD5 mismatch only skips that block.
                        if (verifyTreatedHashes)
                        {
                            var buffer = new byte[treatedLength];
                            this.stream.Seek(currentOffset + RawDataFileHeaderLength, SeekOrigin.Begin);
                            if (this.stream.Read(buffer, 0, treatedLength) < treatedLength)
                            {
                                // bad news; let's not try to read blocks that aren't 100% sure
                                yield break;
                            }

                            var theChecksum = md5.ComputeHash(buffer);
                            for (int i = 0; i < 16; i++)
                            {
                                if (theChecksum[i] != treatedChecksum[i])
                                {
                                    isChecksumOk = false;
                                    break;
                                }
                            }
                        }

                        // The nested SharedBlock initializer has no new, so it assigns into the
                        // SharedBlock instance the BlockSource already holds rather than replacing
                        // it.
                        if (isChecksumOk)
                        {
                            // Alright! Everything seems OK...
                            yield return new BlockSource()
                            {
                                PlaintextChecksum = plaintextChecksum,
                                PlaintextLength = plaintextLength,
                                TreatedChecksum = treatedChecksum,
                                TreatedLength = treatedLength,
                                CompressedChecksum = compressedChecksum,
                                SharedBlock =
                                {
                                    RawDataFileId = rawDataFileId,
                                    RawDataFileOffset = currentOffset
                                }
                            };
                        }

                        // Advances by the header plus the declared treated length even when the
                        // block was skipped, so the next header is found right after this payload;
                        // a block at 4096 with a treated length of 512 moves the scan to 4672.
                        currentOffset += RawDataFileHeaderLength + treatedLength;
                    }

                    // We're done with this chunk. If we're not done with the rawdata file, free space here
                    // MUST be trash - and we can skip it!
                    currentOffset = chunk.ChunkOffset + chunk.ChunkLength;

                    // Stops once the end of a free chunk reaches or passes the file length, since
                    // nothing remains to scan.
                    if (currentOffset >= maxOffset)
                        yield break;
                }
            }
        }

        /// <summary>
        /// Check sits inside the try here, so a closed file is also wrapped with the code.
        /// </summary>
        public void Flush()
        {
            try
            {
                Check();
                stream.Flush();
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DEDUP_DB_019", ex);
            }
        }

        /// <summary>
        /// Can be called more than once: after the first call the stream is null, so later calls do
        /// nothing and IsOpen reports false.
        /// </summary>
        public void Dispose()
        {
            if (this.stream != null)
            {
                this.stream.Dispose();
                this.stream = null;
            }
        }
    }
}
