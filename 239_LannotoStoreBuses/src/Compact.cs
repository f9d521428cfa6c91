using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.Store.Buses
{
    /// <summary>
    /// Variable-length integer encoding that puts 7 bits in each byte, with the high bit set when
    /// more bytes follow.
    /// </summary>
    public static class Compact
    {
        /// <summary>
        /// Compacts an unsigned integer using <a href="https://msdn.microsoft.com/en-us/library/system.io.binarywriter.write.aspx">a 7bit encoding scheme</a>.
        /// </summary>
        /// <param name="value">The unsigned integer to compact.</param>
        /// <returns>The bytes of the compacted unsigned integer in LSB order.</returns>
        public static byte[] GetBytes(ulong value)
        {
            // The do-loop always emits at least one byte, so 0 encodes as the single byte 0x00.
            var bytes = new List<byte>();

            do
            {
                // For example, 300 encodes as 0xAC 0x02: the low 7 bits are 0x2C with the
                // continuation bit set, then 300 >> 7 gives 2.
                var bits = (byte)(value & 0x7F);
                value >>= 7;

                if (value > 0)
                {
                    bits |= 0x80;
                }

                bytes.Add(bits);
            } while (value > 0);

            return bytes.ToArray();
        }

        /// <seealso cref="GetBytes(ulong)" />
        public static byte[] GetBytes(long value)
        {
            // Negative values take their two's complement form, so -1 encodes in 10 bytes.
            return GetBytes((ulong) value);
        }

        /// <seealso cref="GetBytes(ulong)" />
        public static byte[] GetBytes(int value)
        {
            // Casting through uint first prevents sign extension, so -1 encodes as 0xFFFFFFFF in 5
            // bytes rather than 10.
            return GetBytes((long) (uint) value);
        }

        /// <summary>
        /// Reads a value stored in compact format.
        /// </summary>
        /// <param name="stream">Stream to read from.</param>
        /// <returns>The read unsigned integer.</returns>
        /// <exception cref="EndOfStreamException">The stream ended prematurely.</exception>
        /// <exception cref="OverflowException">The compacted value is larger than the maximum for the destination's type.</exception>
        /// <exception cref="FormatException">The integer was encoded in more bytes than necessary.</exception>
        public static ulong ReadUInt64(Stream stream)
        {
            ulong value = 0;
            int bits;
            var shift = 0;

            do
            {
                bits = stream.ReadByte();
                if (bits == -1)
                {
                    throw new EndOfStreamException();
                }

                // The tenth byte holds only bit 63. Any higher value, or a continuation bit in
                // that byte, would overflow a ulong.
                if (shift == 63 && bits > 1)
                {
                    // the most significant byte should only occupy the least significant bit
                    throw new OverflowException();
                }

                value |= ((ulong) bits & 0x7F) << shift;
                shift += 7;
            } while ((bits & 0x80) > 0);

            // make sure the highest byte actually has bits set
            if (shift > 7 && (bits & 0x7F) == 0)
            {
                throw new FormatException($"Inefficient encoding: 0x{value:X16} was encoded in {shift / 7} bytes");
            }

            return value;
        }

        /// <seealso cref="ReadUInt64(Stream)" />
        public static long ReadInt64(Stream stream)
        {
            return (long) ReadUInt64(stream);
        }

        /// <summary>
        /// Reads a value stored in compact format.
        /// </summary>
        /// <param name="stream">Stream to read from.</param>
        /// <returns>The read unsigned integer.</returns>
        /// <exception cref="EndOfStreamException">The stream ended prematurely.</exception>
        /// <exception cref="OverflowException">The compacted value is larger than the maximum for the destination's type.</exception>
        /// <exception cref="FormatException">The integer was encoded in more bytes than necessary.</exception>
        public static uint ReadUInt32(Stream stream)
        {
            // Throws OverflowException when the decoded value does not fit in 32 bits.
            return checked((uint) ReadUInt64(stream));
        }

        /// <seealso cref="ReadUInt32(Stream)" />
        public static int ReadInt32(Stream stream)
        {
            // Values from 2^31 to 2^32-1 wrap to negative numbers, which mirrors how GetBytes(int)
            // encodes them.
            return (int) ReadUInt32(stream);
        }

        /// <summary>
        /// Reads a value stored in compact format.
        /// </summary>
        /// <param name="stream">Stream to read from.</param>
        /// <returns>The read unsigned integer.</returns>
        /// <exception cref="EndOfStreamException">The stream ended prematurely.</exception>
        /// <exception cref="OverflowException">The compacted value is larger than the maximum for the destination's type.</exception>
        /// <exception cref="FormatException">The integer was encoded in more bytes than necessary.</exception>
        public static ushort ReadUInt16(Stream stream)
        {
            return checked((ushort) ReadUInt64(stream));
        }

        /// <seealso cref="ReadUInt16(Stream)" />
        public static short ReadInt16(Stream stream)
        {
            return (short) ReadUInt16(stream);
        }
    }
}
