/*
 * Reads, builds and checks the fixed-layout header of raw data blocks. The first 64 bytes hold the
 * plaintext, treated and compressed checksums at 0, 16 and 32, a 24-bit plaintext length at 48
 * with the version in byte 51, a length at 52, the IV at 56 and a CRC-32 at 60, and a
 * version-dependent extended region follows with an 8-byte KCV at 64. GenerateHeader writes this
 * layout and stamps the CRC, and ReadRdfHeader pulls a header from a stream.
 * PopulateBlockFromHeader copies a header into a BlockInfo, adopting checksums the block lacks and
 * throwing when ones it already holds disagree.
 */
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Common.Core.Collections;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using System;
using System.IO;

namespace Lannoto.Store.Foundation.Providers.Common
{
    public static class RawDataFileHelper
    {
        /// <summary>
        /// A checksum already set on the block is compared with the header rather than overwritten,
        /// and any mismatch throws StoreFoundationException.
        /// </summary>
        public static void PopulateBlockFromHeader(BlockInfo block, byte[] header)
        {
            block.EncryptionIV = new byte[4];
            Buffer.BlockCopy(header, 56, block.EncryptionIV, 0, 4);
            byte[] expectedCompressedChecksum = new byte[16];
            Buffer.BlockCopy(header, 32, expectedCompressedChecksum, 0, 16);
            if (block.CompressedChecksum == null)
            {
                block.CompressedChecksum = expectedCompressedChecksum;
                // Nulling the copy marks it as adopted, so the comparison below is skipped.
                expectedCompressedChecksum = null;
            }
            // The shared part is filled and checked first, so a plaintext or treated mismatch is
            // reported before a compressed one.
            PopulateBlockFromHeader(block.SharedBlock, header);
            if (expectedCompressedChecksum != null && !ByteArray.EqualityComparer.Equals(block.CompressedChecksum, expectedCompressedChecksum))
            {
                Tracer.Info("Compressed checksum mismatch, expected: " + BitConverter.ToString(block.CompressedChecksum) + " header: " + BitConverter.ToString(expectedCompressedChecksum), null, "PopulateBlockFromHeader");
                throw new StoreFoundationException("RawDataHeaderMismatchExpectedValue");
            }
        }

        private static void PopulateBlockFromHeader(BlockShared block, byte[] header)
        {
            block.TreatedLength = BitConverter.ToInt32(header, 52);
            // Byte 51 carries the version, so the mask keeps only the low 24 bits of this int as
            // the length.
            block.PlaintextLength = (BitConverter.ToInt32(header, 48) & 16777215);
            byte blockVersion = header[51];
            // Version 1 is refused here, so the KCV branch below reads bytes 64-71 only for
            // versions 2 and up, and version 0 gets KCV 0.
            if (blockVersion == 1)
            {
                Tracer.Fatal(string.Format("Unsupported header version: {0}", blockVersion), null, "PopulateBlockFromHeader");
                throw new StoreFoundationException("RawDataHeaderMismatchExpectedValue");
            }
            block.Version = blockVersion;
            byte[] expectedPlaintextChecksum = new byte[16];
            Buffer.BlockCopy(header, 0, expectedPlaintextChecksum, 0, 16);
            if (block.PlaintextChecksum == null)
            {
                block.PlaintextChecksum = expectedPlaintextChecksum;
                expectedPlaintextChecksum = null;
            }
            byte[] expectedTreatedChecksum = new byte[16];
            Buffer.BlockCopy(header, 16, expectedTreatedChecksum, 0, 16);
            if (block.TreatedChecksum == null)
            {
                block.TreatedChecksum = expectedTreatedChecksum;
                expectedTreatedChecksum = null;
            }
            if (blockVersion >= 1)
            {
                block.KCV = BitConverter.ToInt64(header, 64);
            }
            else
            {
                block.KCV = 0L;
            }
            if (expectedPlaintextChecksum != null && !ByteArray.EqualityComparer.Equals(block.PlaintextChecksum, expectedPlaintextChecksum))
            {
                Tracer.Fatal("Plaintext checksum mismatch, expected: " + BitConverter.ToString(block.PlaintextChecksum) + " header: " + BitConverter.ToString(expectedPlaintextChecksum), null, "PopulateBlockFromHeader");
                throw new StoreFoundationException("RawDataHeaderMismatchExpectedValue");
            }
            if (expectedTreatedChecksum != null && !ByteArray.EqualityComparer.Equals(block.TreatedChecksum, expectedTreatedChecksum))
            {
                Tracer.Fatal("Treated checksum mismatch, expected: " + BitConverter.ToString(block.TreatedChecksum) + " header: " + BitConverter.ToString(expectedTreatedChecksum), null, "PopulateBlockFromHeader");
                throw new StoreFoundationException("RawDataHeaderMismatchExpectedValue");
            }
        }

        /// <summary>
        /// Gets the header region length in bytes (all of the header parts AFTER the fixed header).
        /// </summary>
        /// <param name="header">The header.</param>
        /// <returns>
        /// The length of the header region or 0 if the header was null or invalid.
        /// </returns>
        public static int GetHeaderRegionLengthB(byte[] header)
        {
            // If RawDataFileConstants.HeaderLength gave 72 for the version, the region would be 72
            // - 64 = 8 bytes; an invalid header gives 0 here.
            int headerLength = GetRdfHeaderLength(header);
            if (headerLength > 0)
            {
                return headerLength - 64;
            }
            return 0;
        }


        /// <summary>
        /// Gets the rdf header version. Returns -1 if the header was invalid
        /// </summary>
        /// <param name="header">The header.</param>
        public static int GetRdfHeaderVersion(byte[] header)
        {
            if (header != null && header.Length >= 64)
            {
                return (int)header[51];

            }
            return -1;
        }

        /// <summary>
        /// Gets the length of the rdf header in bytes or 0 if the header was not valid.
        /// </summary>
        /// <param name="header">The header.</param>
        public static int GetRdfHeaderLength(byte[] header)
        {
            int headerVersion = GetRdfHeaderVersion(header);
            if (headerVersion >= 0)
            {
                return RawDataFileConstants.HeaderLength(headerVersion);
            }
            return 0;
        }

        public static uint GenerateRdfHeaderChecksum(byte[] header)
        {
            return CalculateRdfHeaderChecksum(header, false);
        }
        
        public static uint VerifyRdfHeaderChecksum(byte[] header)
        {
            return CalculateRdfHeaderChecksum(header, true);
        }

        private static uint CalculateRdfHeaderChecksum(this byte[] header, bool verify)
        {
            // Returns uint.MaxValue when the version is unreadable or the array is shorter than
            // that version needs.
            int headerLength = GetRdfHeaderLength(header);
            if (headerLength == 0 || header.Length < headerLength)
            {
                return uint.MaxValue;
            }
            // Bytes 60-63 hold the stored checksum, so it covers 0-59 and then the extended
            // region, leaving that field out of its own checksum.
            uint checksum = CRC32Builder.ComputeChecksum(header, 0, 60, uint.MaxValue);
            checksum = CRC32Builder.ComputeChecksum(header, 64, headerLength - 64, checksum);
            if (verify)
            {
                // Verification also folds in the four stored bytes, after everything else.
                checksum = CRC32Builder.ComputeChecksum(header, 60, 4, checksum);
            }
            return checksum;
        }

        public static byte[] ReadRdfHeader(Stream stream)
        {
            long startPosition = stream.Position;
            try
            {
                // The buffer is sized for HeaderLength(int.MaxValue) before the version is known,
                // then trimmed to the bytes actually read.
                byte[] header = new byte[RawDataFileConstants.HeaderLength(int.MaxValue)];
                int size = stream.ReadFull(header, 0, 64);
                if (size != 64)
                {
                    throw new InvalidOperationException(string.Format("Incomplete block header. Expected {0} bytes but got {1} instead", 64, size));
                }
                // The version byte from the fixed part decides how many extended bytes to read
                // next.
                int headerRegionSize = RawDataFileConstants.HeaderRegionLengthB(header[51]);
                size += stream.ReadFull(header, 64, headerRegionSize);
                if (size != 64 + headerRegionSize)
                {
                    throw new InvalidOperationException(string.Format("Incomplete extended block header. Expected {0} bytes but got {1} instead", headerRegionSize, size - 64));
                }
                Array.Resize(ref header, size);
                return header;
            }
            catch
            {
                // On any failure the stream is rewound, when seekable, to where the header began,
                // and the exception is rethrown unchanged.
                if (stream.CanSeek)
                {
                    stream.Position = startPosition;
                }
                throw;
            }
        }

        public static byte[] GenerateHeader(BlockInfo block)
        {
            byte blockVersion = block.SharedBlock.Version;
            byte[] header = new byte[RawDataFileConstants.HeaderLength(blockVersion)];
            Buffer.BlockCopy(block.SharedBlock.PlaintextChecksum, 0, header, 0, 16);
            Buffer.BlockCopy(block.TreatedChecksum, 0, header, 16, 16);
            Buffer.BlockCopy(block.CompressedChecksum, 0, header, 32, 16);
            // The payload length goes into bytes 52-55, the slot PopulateBlockFromHeader reads
            // back as TreatedLength.
            Buffer.BlockCopy(BitConverter.GetBytes(block.Payload.Length), 0, header, 52, 4);
            // On a little-endian machine the int's top byte lands in byte 51, so a nonzero value
            // means the length needs more than 24 bits: 20,000,000 is 0x01312D00 and leaves 0x01
            // there. The check must run before the version overwrites that byte.
            Buffer.BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, header, 48, 4);
            if (header[51] != 0)
            {
                throw new InvalidOperationException("plaintext length must be <= 16777216");
            }
            header[51] = blockVersion;
            Buffer.BlockCopy(block.EncryptionIV, 0, header, 56, 4);
            // The KCV fills bytes 64-71 only for versions above 1.
            if (blockVersion > 1)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(block.SharedBlock.KCV), 0, header, 64, 8);
            }
            // The checksum is computed while bytes 60-63 are still zero and then stored there, so
            // it has to be the last write; any later change would make it stale.
            Buffer.BlockCopy(BitConverter.GetBytes(RawDataFileHelper.GenerateRdfHeaderChecksum(header)), 0, header, 60, 4);
            return header;
        }
    }
}
