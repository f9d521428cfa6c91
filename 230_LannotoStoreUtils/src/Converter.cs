/*
 * Converts a 16-byte checksum into two signed 64-bit integers, most significant byte first, and
 * back again.
 */
using System;

namespace Lannoto.Store.Utils
{
    public class Converter
    {
        public static Tuple<Int64, Int64> SplitChecksum(byte[] checksum)
        {
            if (checksum == null) return null;
            // Bytes 0 to 7 form the first value with byte 0 highest; each byte converts to a
            // non-negative long, so the ORs never carry sign bits. Example: 0x80 at index 0 gives
            // a negative value, and 0x01 at index 7 alone gives 1. Bytes past index 15 are
            // ignored, and fewer than 16 bytes throws IndexOutOfRangeException.
            var chk0 = Convert.ToInt64(checksum[0]) << 56 | Convert.ToInt64(checksum[1]) << 48 | Convert.ToInt64(checksum[2]) << 40 | Convert.ToInt64(checksum[3]) << 32 | Convert.ToInt64(checksum[4]) << 24 | Convert.ToInt64(checksum[5]) << 16 | Convert.ToInt64(checksum[6]) << 8 | Convert.ToInt64(checksum[7]);
            var chk1 = Convert.ToInt64(checksum[8]) << 56 | Convert.ToInt64(checksum[9]) << 48 | Convert.ToInt64(checksum[10]) << 40 | Convert.ToInt64(checksum[11]) << 32 | Convert.ToInt64(checksum[12]) << 24 | Convert.ToInt64(checksum[13]) << 16 | Convert.ToInt64(checksum[14]) << 8 | Convert.ToInt64(checksum[15]);
            return Tuple.Create(chk0, chk1);
        }

        public static byte[] MergeChecksum(long checksumPart1, long checksumPart2)
        {
            // Inverse of SplitChecksum: each cast keeps the low 8 bits of the shifted value, so
            // MergeChecksum of a split reproduces the first 16 input bytes.
            return new[] {
                (byte)(checksumPart1 >> 56),
                (byte)(checksumPart1 >> 48),
                (byte)(checksumPart1 >> 40),
                (byte)(checksumPart1 >> 32),
                (byte)(checksumPart1 >> 24),
                (byte)(checksumPart1 >> 16),
                (byte)(checksumPart1 >> 8),
                (byte)checksumPart1,
                (byte)(checksumPart2 >> 56),
                (byte)(checksumPart2 >> 48),
                (byte)(checksumPart2 >> 40),
                (byte)(checksumPart2 >> 32),
                (byte)(checksumPart2 >> 24),
                (byte)(checksumPart2 >> 16),
                (byte)(checksumPart2 >> 8),
                (byte)checksumPart2
            };
        }
    }
}
