/*
 * Wraps one raw data file (RDF), which holds blocks stored back to back, each as a fixed-length
 * header followed directly by its treated payload, at the offset recorded in the block's
 * FolderBlockLocation. One of CreateNew, OpenForRestore or OpenForBackup must open the single
 * stream before any read, write, check or flush. Dispose closes the stream, and the instance can
 * then be opened again. Every read goes through ReadHeader, which seeks to the offset, reads the
 * header and CRC-checks it, and leaves the stream positioned at the payload so the caller can read
 * it next. The header holds plaintext, treated and compressed checksums in consecutive
 * CHECKSUM_LENGTH slots from offset 0, the plaintext length at 48, the treated length at 52 and a
 * 4-byte IV at 56. ScanForBlocksWithFreeSpaceDb rebuilds block descriptors by walking the ranges
 * that lie between the free-space chunks.
 */
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.IO;
using Lannoto.Common.Core.Collections;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Lannoto.Store.Foundation.Providers
{
	/// <summary>
	/// Encapsulates access to a Raw-Data-File
	/// </summary>
	public class RawDataFile : IDisposable
	{
        /// <summary>
        /// For comparing checksums with no extra memory allocation / copy
        /// </summary>
        private static readonly ByteArray ChecksumEqualityComparer = ByteArray.Instance;
        /// <summary>
        /// Gets the ID number of this RDF
        /// </summary>
        public readonly long Id;

        /// <summary>
        /// Gets the path of this RDF
        /// </summary>
        public string Path => path;

        /// <summary>
        /// Initializes a new instance of the <see cref="RawDataFile"/> class.
        /// </summary>
        /// <param name="Path">The path.</param>
        /// <param name="rawDataFileId">The raw data file identifier.</param>
        public RawDataFile(string Path, long rawDataFileId, IConfigurationProvider configProvider)
        {
            // Only stores the id, the provider and the path; no file is touched until one of the
            // open methods runs.
            Id = rawDataFileId;
            configurationProvider = configProvider;
            this.path = Path;
        }

        /// <summary>
        /// Leaves configurationProvider null, and OpenForBackup passes that value to StreamFactory
        /// as is.
        /// </summary>
        public RawDataFile(string path, long rawDataFileId)
        {
            Id = rawDataFileId;
            this.path = path;
        }

        /// <summary>
        /// Creates a new RDF for backup
        /// </summary>
        public void CreateNew()
        {
            try
            {
                Tracer.Info($"Opening RDF for backup {Id}", this);

                // This check sits inside the outer try, so opening twice surfaces as a
                // StoreFoundationException wrapping the InvalidOperationException, not as the bare
                // exception.
                if (stream != null)
                    throw new InvalidOperationException("RawDataFile already open");

                try
                {
                    // FileMode.CreateNew throws if a file already exists at path, so this method
                    // never reuses or overwrites an existing RDF; FileShare.ReadWrite lets other
                    // handles open the file at the same time.
                    stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                    Tracer.Info($"Opened RDF {Id}", this);
                }
                catch (Exception e)
                {
                    Tracer.Fatal($"Failed to open RDF {Id} : {path}", e, this);

                    // Leaves stream null after a failure, so IsOpen stays false and a later open
                    // attempt is not rejected as already open.
                    if (stream != null)
                    {
                        stream.Dispose();
                        stream = null;
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
				throw new StoreFoundationException("ErrorCreatingRawDataFile", ex);
            }
        }

        /// <summary>
        /// Opens this RDF for restoration
        /// </summary>
        public void OpenForRestore()
        {
            try
            {
                Tracer.Info($"Opening RDF for restore {Id}", this);

                if (stream != null)
                    throw new InvalidOperationException("RawDataFile already open");

                try
                {
                    // StreamFactory decides what kind of stream the restore reads from; this class
                    // only needs Seek, Read and Length from it.
                    stream = StreamFactory.CreateRestoreSourceStream(path);
                    Tracer.Info($"Opened RDF {Id}", this);
                }
                catch (Exception e)
                {
                    Tracer.Fatal($"Failed to open RDF {Id} : {path}", e, this);

                    if (stream != null)
                    {
                        stream.Dispose();
                        stream = null;
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new StoreFoundationException("ErrorOpeningRawDataFile", ex);
            }
        }

        /// <summary>
        /// Opens this RDF for backup
        /// </summary>
        /// <param name="firstBackup"><c>TRUE</c> if this is the first backup to this RDF, in which case the file will be truncated as needed</param>
        public void OpenForBackup(bool firstBackup)
        {
            try
            {
                if (stream != null)
                    throw new InvalidOperationException("RawDataFile already open");
                try
                {
                    // Unlike the other open methods, this one writes no trace lines, so a failure
                    // shows up only through the wrapped exception.
                    stream = StreamFactory.CreateBackupDestinationStream(path, firstBackup, configurationProvider);
                }
                catch
                {
                    if (stream != null)
                    {
                        stream.Dispose();
                        stream = null;
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new StoreFoundationException("ErrorOpeningRawDataFile", ex);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this RDF is currently open
        /// </summary>
        public bool IsOpen => this.stream != null;

        /// <summary>
        /// Checks the state of the RDF and throws an exception if it is not open
        /// </summary>
        private void Check()
        {
            // Public methods call this before touching the stream; the IOException it throws is
            // wrapped by each caller's own catch where there is one.
            if (this.stream == null)
                throw new IOException("RawDataFile is not open");
        }

        /// <summary>
        /// A header passes only when the CRC32Builder checksum computed over all of its bytes, the
        /// stored check bytes included, is zero; callers treat any other result as corruption.
        /// </summary>
        private static bool VerifyHeader(byte[] header)
        {
            // Verify header that it was not corrupted
            var computedHeaderChecksum = CRC32Builder.ComputeChecksum(header, 0, header.Length);

            return computedHeaderChecksum == 0;
        }

        /// <summary>
        /// Writes a block to this RawDataFile instance
        /// </summary>
        /// <param name="block">The block to write</param>
        public void WriteBlock(BlockInfo block)
        {
            try
            {
                Check();

                // The cast throws if the location is not a FolderBlockLocation, and that error is
                // reported as ErrorWritingRawDataFile like any write failure.
                var offset = ((FolderBlockLocation)block.SharedBlock.Location).RawDataFileOffset;
                var header = RawDataFileHelper.GenerateHeader(block);

                // The header and then the payload are written back to back from the offset.
                // Readers take the payload length from the header's treated length at byte 48+4,
                // so it must equal Payload.Length for later reads and the scan to line up.
                stream.Seek(offset, SeekOrigin.Begin);
                stream.Write(header, 0, header.Length);
                stream.Write(block.Payload, 0, block.Payload.Length);
            }
            catch (Exception ex)
            {
                throw new StoreFoundationException("ErrorWritingRawDataFile", ex);
            }
        }


        /// <summary>
        /// Reads exactly one header at offset and returns it. On success the stream is left right
        /// after the header, which ReadBlock, CheckBlockHeaderAndPayload and the other readers rely
        /// on to read the payload with no further seek.
        /// </summary>
        public byte[] ReadHeader(long offset)
        {
            byte[] headerBytes = null;

            try
            {
                var headerLength = RawDataFileConstants.HeaderLength(0);
                var header = new byte[headerLength];

                this.stream.Seek(offset, SeekOrigin.Begin);

                var headerBytesRead = this.stream.ReadFull(header, 0, headerLength);

                // Assigned before the length and checksum tests so that the catch block can dump
                // whatever bytes were read.
                headerBytes = header; // for catch trace

                if (headerBytesRead != headerLength)
                {
                    // Shrinks the buffer to the bytes actually read, so the dump in the catch
                    // shows only real data; for example, if only 10 bytes remain in the file, a
                    // 10-byte array is logged.
                    Array.Resize(ref headerBytes, headerBytesRead);
                    Tracer.Fatal($"Could not read full header size {headerLength}, only {headerBytesRead} byte(s) available", this);
                    throw new EndOfStreamException();
                }

                if (!VerifyHeader(headerBytes))
                {
                    Tracer.Fatal($"Block Header checksum verification failed at offset {offset} ({path})", this);

                    throw new FormatException("Block header integrity check failed");
                }

                return headerBytes;
            }
            catch (Exception ex)
            {
                Tracer.Fatal($"Failed reading block header at offset {offset} ({path})", ex, this);

                if (headerBytes != null)
                {
                    Tracer.Fatal($"Invalid block header: {BitConverter.ToString(headerBytes)} ({headerBytes.Length} bytes)",this);
                }

                // Short reads, checksum failures and stream errors all end up here and are
                // reported as FileIsCorrupted together with the file path.
                throw new StoreFoundationException("FileIsCorrupted", ex, path);
            }
        }

        /// <summary>
        /// Decodes a little-endian 32-bit integer at offset on hosts of either byte order; for
        /// example, the bytes 10 00 00 00 yield 16 either way.
        /// </summary>
        private static int ParseInt32(byte[] buffer, int offset)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToInt32(buffer, offset);
            }

            // On a big-endian machine the stored little-endian bytes have to be reversed
            var b = new byte[4];

            System.Buffer.BlockCopy(buffer, offset, b, 0, b.Length);

            ReverseArray(b);

            return BitConverter.ToInt32(b, 0);
        }

        /// <summary>
        /// Read and verify Block
        /// </summary>
        /// <returns> header </returns>
        private byte[] ReadAndVerifyBlock(BlockShared block)
        {
            // Throws InvalidCastException for a non-folder location, which the general catch below
            // logs and rethrows.
            var offset = ((FolderBlockLocation)block.Location).RawDataFileOffset;

            try
            {
                var header = this.ReadHeader(offset);

                // Each header field follows a fill-or-compare rule: a missing value (a null
                // checksum, or a length of zero or less) is copied from the header into the shared
                // block, and a value already present must match the header exactly. The first
                // check therefore changes the block that is passed in.
                if(block.PlaintextChecksum == null)
                {
                    block.PlaintextChecksum = new byte[RawDataFileConstants.CHECKSUM_LENGTH];
                    System.Buffer.BlockCopy(header, 0, block.PlaintextChecksum, 0, RawDataFileConstants.CHECKSUM_LENGTH);
                }
                else if(!ChecksumEqualityComparer.Equals(block.PlaintextChecksum, 0, header, 0, RawDataFileConstants.CHECKSUM_LENGTH))
                {
                    throw new ApplicationException("Plaintext checksum in raw data file header does not match block");
                }

                if (block.PlaintextLength <= 0)
                {
                    block.PlaintextLength = ParseInt32(header, 48);
                }
                else
                {
                    if (block.PlaintextLength != ParseInt32(header, 48))
                        throw new ApplicationException("Plaintext length in raw data file does not match block");
                }

                if (block.TreatedChecksum == null)
                {
                    block.TreatedChecksum = new byte[RawDataFileConstants.CHECKSUM_LENGTH];
                    // The treated checksum sits in the second CHECKSUM_LENGTH slot, right after
                    // the plaintext checksum.
                    System.Buffer.BlockCopy(header, RawDataFileConstants.CHECKSUM_LENGTH, block.TreatedChecksum, 0, RawDataFileConstants.CHECKSUM_LENGTH);
                }
                else if(!ChecksumEqualityComparer.Equals(block.TreatedChecksum, 0, header, RawDataFileConstants.CHECKSUM_LENGTH, RawDataFileConstants.CHECKSUM_LENGTH))
                {
                    throw new ApplicationException("Treated checksum in raw data file header does not match block");
                }

                if (block.TreatedLength <= 0)
                {
                    block.TreatedLength = ParseInt32(header, 52);
                }
                else
                {
                    if (block.TreatedLength != ParseInt32(header, 52))
                        throw new ApplicationException("Treated length in raw data file does not match block");
                }

                return header;
            }
            catch (ApplicationException ex)
            {
                Tracer.Fatal("Block Details", block, "Block checksum or length mismatch");
                // Only the mismatches raised above as ApplicationException get this specific key,
                // together with the offset and the path.
                throw new StoreFoundationException("RawDataFileHeaderCheckFailed", ex, offset.ToString(), this.path);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a corrupted header reported by ReadHeader, is logged
                // and rethrown unchanged.
                Tracer.Fatal("Failed to read and verify block", block, ex, this);
                throw;
            }
        }

        /// <summary>
        /// Requires an open file and returns the verified header; the stream is left at the start
        /// of the block's payload.
        /// </summary>
        public byte[] CheckBlockHeader(BlockShared block)
        {
            Check();

            return ReadAndVerifyBlock(block);
        }


        public void CheckBlockHeaderAndPayload(CheckBlockHeaderAndPayloadContext context, BlockShared block, bool verifyTreatedChecksum = true)
        {
            // Runs the header checks first; this fills in TreatedLength and TreatedChecksum if
            // they were unset and leaves the stream at the payload, both of which the payload
            // check below depends on.
            byte[] header = CheckBlockHeader(block);

            if (verifyTreatedChecksum)
            {
                // Only the first TreatedLength bytes of the context buffer are filled and hashed,
                // so the buffer may be larger than the payload.
                var encryptedTreatedBuffer = context.GetBuffer(block.TreatedLength);

                int treatedBytesRead = stream.ReadFull(encryptedTreatedBuffer, 0, block.TreatedLength);

                if (treatedBytesRead != block.TreatedLength)
                {
                    Tracer.Fatal($"Read {treatedBytesRead} bytes instead of {block.TreatedLength}", block, this);
                    Tracer.Fatal("Header: " + BitConverter.ToString(header), this);
                    throw new StoreFoundationException("RawDataFileTruncatedPayload");
                }

                // The context's hash algorithm must produce a digest in the same form as the
                // stored treated checksum, or the comparison below fails for every block.
                var treatedReadChecksum = context.HashAlgorithm.ComputeHash(encryptedTreatedBuffer, 0, block.TreatedLength);

                // TreatedChecksum was either copied from the header or checked against it, so this
                // test compares the payload bytes on disk with the header.
                if (!ChecksumEqualityComparer.Equals(block.TreatedChecksum, treatedReadChecksum))
                {
                    Tracer.Fatal($"Treated checksum mismatch for block offset {((FolderBlockLocation)block.Location).RawDataFileOffset}", block, this);
                    Tracer.Fatal("Header: " + BitConverter.ToString(header), this);
                    Tracer.Fatal("Header treated checksum:  " + BitConverter.ToString(block.TreatedChecksum), this);
                    Tracer.Fatal("Payload treated checksum: " + BitConverter.ToString(treatedReadChecksum), this);
                    throw new StoreFoundationException("RawDataHeaderMismatchExpectedValue");
                }
            }
        }

        /// <summary>
        /// Reads a block from this RawDataFile instance.
        /// </summary>
        /// <param name="block">Descriptor of the block to read</param>
        /// <returns>Byte array containing the Block payload only</returns>
        public byte[] ReadBlock(BlockInfo block)
        {
            // Check runs before the try, so a closed file surfaces as an IOException rather than a
            // StoreFoundationException.
            Check();
            try
            {
                var offset = ((FolderBlockLocation)block.SharedBlock.Location).RawDataFileOffset;
                var header = this.ReadHeader(offset);

                // Fills the descriptor's fields, including TreatedLength, from the header; the
                // next lines use that length to size and read the payload.
                RawDataFileHelper.PopulateBlockFromHeader(block, header);

                var buf = new byte[block.TreatedLength];

                if (this.stream.ReadFull(buf, 0, block.TreatedLength) != block.TreatedLength)
                {
                    throw new EndOfStreamException("Could not read entire block from raw data file");
                }

                return buf;
            }
            catch (Exception ex)
            {
                Tracer.Fatal("ERROR while reading block", block, ex, this);
				// The cause is written to the trace together with the block before the exception
				// is raised.
				throw new StoreFoundationException("RawDataFileReadError");
            }
        }

        /// <summary>
        /// Builds a restore descriptor purely from the header at offset. Apart from the header CRC,
        /// no expected values are compared, and the returned payload is the treated bytes as
        /// stored.
        /// </summary>
        public BlockTransferRestore ReadBlock(long offset)
        {
            try
            {
                Check();

                var block = new BlockTransferRestore();

                var header = this.ReadHeader(offset);

                // The treated length has to be known before the payload read, which continues from
                // where ReadHeader left the stream.
                block.TreatedLength = BitConverter.ToInt32(header, 52);

                block.Payload = new byte[block.TreatedLength];

                if (this.stream.ReadFull(block.Payload, 0, block.TreatedLength) != block.TreatedLength)
                {
                    throw new EndOfStreamException("Could not read entire block from raw data file");
                }


                // The IV is the 4 bytes at header offset 56.
                block.EncryptionIV = new byte[4];
                System.Buffer.BlockCopy(header, 56, block.EncryptionIV, 0, 4);

                // The remaining fields come from the header that is already in memory, so reading
                // them after the payload does not depend on the stream position.
                block.PlaintextLength = BitConverter.ToInt32(header, 48);
                block.PlaintextChecksum = new byte[RawDataFileConstants.CHECKSUM_LENGTH];
                System.Buffer.BlockCopy(header, 0, block.PlaintextChecksum, 0, RawDataFileConstants.CHECKSUM_LENGTH);

                block.TreatedChecksum = new byte[RawDataFileConstants.CHECKSUM_LENGTH];
                System.Buffer.BlockCopy(header, RawDataFileConstants.CHECKSUM_LENGTH, block.TreatedChecksum, 0, RawDataFileConstants.CHECKSUM_LENGTH);

                block.CompressedChecksum = new byte[RawDataFileConstants.CHECKSUM_LENGTH];
                System.Buffer.BlockCopy(header, RawDataFileConstants.CHECKSUM_LENGTH * 2, block.CompressedChecksum, 0, RawDataFileConstants.CHECKSUM_LENGTH);


                return block;
            }
            catch (Exception ex)
            {
                throw new StoreFoundationException("RawDataFileReadError", ex);
            }
        }

        /// <summary>
        /// Reads a block from this RawDataFile
        /// </summary>
        /// <param name="offset">Offset in the RDF file where block is located</param>
        /// <param name="plaintextLength">Length of the plain-text version of this block</param>
        /// <param name="IV">Receives the encryption IV stored in the block header</param>
        /// <returns>Byte array containing the Block payload only</returns>
        public byte[] ReadBlock(long offset, out int plaintextLength, out byte[] IV)
        {
            try
            {
                Check();

                var header = this.ReadHeader(offset);

                // For example, a treated length of 4096 reads the 4096 bytes that follow the
                // header; a shorter read is reported as RawDataFileReadError.
                var treatedLength = BitConverter.ToInt32(header, 52);
                var buf = new byte[treatedLength];

                if (this.stream.ReadFull(buf, 0, treatedLength) != treatedLength)
                {
                    throw new EndOfStreamException("Could not read entire block from raw data file");
                }

                // The out values are set only on success; on failure the method throws, so callers
                // never see partial outputs.
                IV = new byte[4];
                System.Buffer.BlockCopy(header, 56, IV, 0, 4);

                plaintextLength = BitConverter.ToInt32(header, 48);

                return buf;
            }
            catch (Exception ex)
            {
				throw new StoreFoundationException("RawDataFileReadError", ex);
            }
        }

        /// <summary>
        /// Reads the length of the treated version of a block in the RDF
        /// </summary>
        /// <param name="offset">Offset in the RDF file of the block to query</param>
        /// <returns>Length of the treated block as stored in its block header</returns>
        public int GetBlockTreatedLength(long offset)
        {
            try
            {
                Check();

                var header = this.ReadHeader(offset);

                // Only the header is read and the payload is not touched, so this query is cheaper
                // than ReadBlock.
                return BitConverter.ToInt32(header, 52);
            }
            catch (Exception ex)
            {
                throw new StoreFoundationException("RawDataFileReadError", ex);
            }
        }

        /// <summary>
        /// Reverse a byte[] array. Used for converting from big-endian to little-endian and vice-versa.
        /// </summary>
        /// <param name="array">The array to reverse in place</param>
        private static void ReverseArray(byte[] array)
        {
            // Swaps pairs from both ends towards the middle: for 4 bytes a b c d it swaps
            // positions 0 and 3, then 1 and 2, giving d c b a; with an odd length the middle byte
            // stays in place.
            var middle = array.Length >> 1;
            var lower = 0;
            var upper = array.Length - 1;

            while (lower < middle)
            {
                byte tmp = array[lower];
                array[lower] = array[upper];
                array[upper] = tmp;

                ++lower;
                --upper;
            }
        }       

        /// <summary>
        /// Rebuilds block descriptors from the file itself by treating each gap before the next
        /// free chunk as occupied space and walking the headers in it. Being an iterator, it runs
        /// Check and everything else only when enumeration starts.
        /// </summary>
        public IEnumerable<BlockInfo> ScanForBlocksWithFreeSpaceDb(int rawDataFileId, FreeSpaceDatabase db,
            bool verifyTreatedHashes = false)
         {
            Check();
            // One MD5 instance serves the whole enumeration and is disposed when the caller
            // finishes or disposes the enumerator.
            using (var md5 = new MD5CryptoServiceProvider())
            {
                var headerLength = RawDataFileConstants.HeaderLength(0);
                var header = new byte[headerLength];
                long currentOffset = 0;
                // The file length is read once, so growth during the enumeration is not seen.
                long maxOffset = this.stream.Length;

                foreach (var freeChunk in db.GetAllFreeSpaceChunks(true))
                {
                    long availableChunkStart = currentOffset;
                    // The occupied range runs from currentOffset up to the start of this free
                    // chunk; for example, with currentOffset 0 and a chunk at 300, bytes 0 to 299
                    // are walked.
                    long availableChunkLength = freeChunk.ChunkOffset - currentOffset;

                    // Clamps the range to the file end, so a free chunk recorded past the end
                    // cannot push reads beyond the data.
                    if (currentOffset + availableChunkLength > maxOffset)
                        availableChunkLength = maxOffset - currentOffset;

                    var availableChunkEnd = availableChunkStart + availableChunkLength;

                    while (currentOffset < availableChunkEnd)
                    {

                        this.stream.Seek(currentOffset, SeekOrigin.Begin);
                        if (this.stream.Read(header, 0, headerLength) !=
                            headerLength)
                            break;

                        if (!VerifyHeader(header))
                            break;

                        var plainTextChecksum = new byte[RawDataFileConstants.CHECKSUM_LENGTH];
                        Buffer.BlockCopy(header, 0, plainTextChecksum, 0, RawDataFileConstants.CHECKSUM_LENGTH);

                        var treatedChecksum = new byte[RawDataFileConstants.CHECKSUM_LENGTH];
                        Buffer.BlockCopy(header, RawDataFileConstants.CHECKSUM_LENGTH, treatedChecksum, 0, RawDataFileConstants.CHECKSUM_LENGTH);

                        var compressedChecksum = new byte[RawDataFileConstants.CHECKSUM_LENGTH];
                        Buffer.BlockCopy(header, RawDataFileConstants.CHECKSUM_LENGTH * 2, compressedChecksum, 0, RawDataFileConstants.CHECKSUM_LENGTH);

                        var plaintextLength = ParseInt32(header, 48);

                        var treatedLength = ParseInt32(header, 52);

                        bool match = true;
                        // When enabled, the payload is read and hashed, and a block whose first
                        // CHECKSUM_LENGTH MD5 bytes differ from its stored treated checksum is
                        // skipped.
                        if (verifyTreatedHashes)
                        {
                            //we need to also verify the treated hashes.
                            var encTreat = new byte[treatedLength];
                            stream.Seek(currentOffset + headerLength, SeekOrigin.Begin);

                            // A truncated payload ends the whole enumeration, not just the current
                            // range.
                            if (stream.Read(encTreat, 0, treatedLength) < treatedLength)
                                yield break;

                            var trHash = md5.ComputeHash(encTreat);
                            for (var i = 0; i < RawDataFileConstants.CHECKSUM_LENGTH; i++)
                            {
                                if (trHash[i] != treatedChecksum[i])
                                {
                                    match = false;
                                    break;
                                }
                            }
                        }
                        // A block that fails verification is not yielded, but the offset still
                        // advances past it.
                        if (match)
                        {
                            // The casts below assume that a new BlockInfo's shared block has a
                            // FolderBlockLocation and throw otherwise.
                            var info = new BlockInfo
                            {
                                PlaintextLength = plaintextLength,
                                TreatedChecksum = treatedChecksum,
                                TreatedLength = treatedLength,
                                CompressedChecksum = compressedChecksum
                            };
                            ((FolderBlockLocation)info.SharedBlock.Location).RawDataFileId = rawDataFileId;
                            ((FolderBlockLocation)info.SharedBlock.Location).RawDataFileOffset = currentOffset;
                            info.SharedBlock.PlaintextChecksum = plainTextChecksum;
                            yield return info;
                        }

                        // Steps to the next block: for example, a header of length H at offset 0
                        // with a treated length of 1000 moves the scan to H + 1000.
                        currentOffset += headerLength + treatedLength;
                    }

                    // Resumes after the free chunk, and stops once that point reaches or passes
                    // the end of the file.
                    currentOffset = freeChunk.ChunkOffset + freeChunk.ChunkLength;
                    if (currentOffset >= maxOffset)
                        yield break;
                }
            }
        }

        /// <summary>
        /// Flushes I/O buffers, forcing data to be written to disk
        /// </summary>
        public void Flush()
        {
            try
            {
                Check();

                // The flush is delegated to whatever stream the open method created.
                this.stream.Flush();
            }
            catch (Exception ex)
            {
				throw new StoreFoundationException("RawDataFileFlushingError", ex);
            }
        }

        /// <summary>
        /// Safe to call more than once; because stream becomes null, an open method can be called
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (this.stream != null)
            {
                this.stream.Dispose();
                this.stream = null;
            }
        }

        /// <summary>
        /// A non-null value is what marks the RDF as open; it is internal, so other code in the
        /// assembly can reach the stream directly.
        /// </summary>
        internal Stream stream;
        private readonly string path;

        /// <summary>
        /// Only OpenForBackup reads this value.
        /// </summary>
        readonly IConfigurationProvider configurationProvider;
	}
}
