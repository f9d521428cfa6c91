/*
 * Computes CRC-32 checksums with a 256-entry lookup table built once at type load, over byte
 * ranges or whole streams. The byte-range method is the core that the other methods chain through,
 * passing the running register along. No final inversion is applied, so results are the raw
 * register, and comparisons must use values produced the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Lannoto.Contracts.Helpers
{
    public static class CRC32Builder
    {
        /// <summary>
        /// Each entry starts from its index and goes through eight rounds of shifting right by one
        /// bit, XORing 0xEDB88320 whenever the bit shifted out is 1. This is the
        /// least-significant-bit-first table form.
        /// </summary>
        private static readonly uint[] crc32Table = Enumerable.Range(0, 256)
            .Select(x => Enumerable.Repeat(0u, 8).
                Aggregate((uint)x, (a, b) => ((a & 1) == 1) ? ((a >> 1) ^ 0xEDB88320) : (a >> 1))).ToArray();

        /// <summary>
        /// Processes one byte per step: the low byte of the register, XORed with the input byte,
        /// selects a table entry, which is XORed into the register shifted right by 8. Passing a
        /// previous result as current continues the checksum over more data, and a length of 0
        /// returns current unchanged.
        /// </summary>
        public static UInt32 ComputeChecksum(Byte[] buffer, Int32 offset, Int32 length, UInt32 current = UInt32.MaxValue)
        {
            for (Int32 i = 0; i < length; i++)
                current = (current >> 8) ^ crc32Table[(current & 0Xff) ^ buffer[offset + i]];

            return current;
        }

        /// <summary>
        /// Serializes crc to four bytes in little-endian order on any platform by reversing on
        /// big-endian machines. It then continues the running checksum current over those bytes, so
        /// the result matches hashing data followed by its stored CRC.
        /// </summary>
        public static uint AppendWithCrc(uint crc, uint current)
        {
            var writeBackBytes = BitConverter.IsLittleEndian ? BitConverter.GetBytes(crc) : Enumerable.Reverse(BitConverter.GetBytes(crc)).ToArray();
            var crc32ChecksumCurrent = ComputeChecksum(writeBackBytes, 0, 4, current);

            return crc32ChecksumCurrent;
        }

        /// <summary>
        /// Starts from uint.MaxValue and feeds each chunk into the running register until Read
        /// returns 0. An empty stream returns uint.MaxValue. Reading starts at the stream's current
        /// position.
        /// </summary>
        public static uint ComputeChecksum(Stream stream, CancellationToken cancelToken = default(CancellationToken))
        {
            var crc = uint.MaxValue;
            // A 2 MiB buffer, reused for every chunk.
            var buffer = new byte[2 * 1024 * 1024];
            while (true)
            {
                var read = stream.Read(buffer, 0, buffer.Length);

                if (read == 0)
                    break;

                crc = ComputeChecksum(buffer, 0, read, crc);

                // Cancellation is checked only after each chunk has been hashed, so a request is
                // noticed at most one 2 MiB read later.
                cancelToken.ThrowIfCancellationRequested();
            }

            return crc;
        }

        public static bool VerifyChecksum(Stream stream, uint crc, CancellationToken cancelToken = default(CancellationToken))
        {
            return ComputeChecksum(stream, cancelToken) == crc;
        }
    }
}
