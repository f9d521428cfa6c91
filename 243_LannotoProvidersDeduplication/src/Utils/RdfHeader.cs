using System;
using Lannoto.Common.Core;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Providers.Deduplication.Contracts;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// The header written before each block's payload in a raw data file, laid out as
    /// RDFUtilities describes: the three checksums, the plaintext and treated lengths, the
    /// encryption IV and a CRC32 of the bytes before it, so that the CRC over the whole header
    /// comes out as 0 (RawDataFile.VerifyHeader).
    /// </summary>
    public static class RdfHeader
    {
        public static byte[] Generate(BlockSource block)
        {
            var header = new byte[RDFUtilities.RawDataFileHeaderLength];
            CopyChecksum(block.PlaintextChecksum, header, RDFUtilities.HeaderPlaintextChecksumOffset);
            CopyChecksum(block.TreatedChecksum, header, RDFUtilities.HeaderTreatedChecksumOffset);
            CopyChecksum(block.CompressedChecksum, header, RDFUtilities.HeaderCompressedChecksumOffset);
            Buffer.BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, header, RDFUtilities.HeaderPlainTextLengthOffset, 4);
            // The treated length is the payload as written.
            Buffer.BlockCopy(BitConverter.GetBytes(block.Payload.Length), 0, header, RDFUtilities.HeaderTreatedLengthOffset, 4);
            Buffer.BlockCopy(block.EncryptionIV ?? BlockSource.EmptyIV, 0, header, RDFUtilities.HeaderIVOffset, 4);
            var crc = CRC32Builder.ComputeChecksum(header, 0, RDFUtilities.HeaderChecksumOffset);
            Buffer.BlockCopy(BitConverter.GetBytes(crc), 0, header, RDFUtilities.HeaderChecksumOffset, 4);
            return header;
        }

        /// <summary>
        /// A checksum the block does not have stays zero in the header.
        /// </summary>
        private static void CopyChecksum(byte[] checksum, byte[] header, int offset)
        {
            if (checksum != null)
            {
                Buffer.BlockCopy(checksum, 0, header, offset, 16);
            }
        }
    }
}
