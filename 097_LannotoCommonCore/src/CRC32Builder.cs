using System;

namespace Lannoto.Common.Core
{
    /// <summary>
    /// CRC-32 with the reflected polynomial 0xEDB88320, seeded with all ones and without a final
    /// inversion, so a result can be passed back as current to continue over the next chunk, and
    /// running it over data followed by its checksum (little endian) leaves 0.
    /// </summary>
    public static class CRC32Builder
    {
        private static readonly uint[] Table = BuildTable();

        public static uint ComputeChecksum(byte[] buffer, int offset, int length, uint current = uint.MaxValue)
        {
            return ComputeChecksum(new ReadOnlySpan<byte>(buffer, offset, length), current);
        }

        public static uint ComputeChecksum(ReadOnlySpan<byte> buffer, uint current = uint.MaxValue)
        {
            foreach (var b in buffer)
            {
                current = (current >> 8) ^ Table[(current & 0xff) ^ b];
            }

            return current;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var entry = i;
                for (var bit = 0; bit < 8; bit++)
                {
                    entry = (entry & 1) == 1 ? (entry >> 1) ^ 0xEDB88320 : entry >> 1;
                }

                table[i] = entry;
            }

            return table;
        }
    }
}
