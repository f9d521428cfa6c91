/*
 * Byte-order helpers that write and read integers in little-endian form whatever the machine's
 * byte order, plus a bounds-checked byte-array copy. Writers store into the caller's buffer at an
 * offset and return that buffer for chaining; GetBytes allocates a new array and calls them.
 * Readers use BitConverter and swap bytes on big-endian machines, so data written by WriteBytes
 * reads back the same on any platform. Signed overloads reuse the unsigned ones by bit-casting.
 */
using System;

namespace Lannoto.Providers.Replication.Mappers
{
    internal static class Conv
    {
        /// <summary>
        /// Copies length bytes from value, starting at sourceOffset, into buffer at offset. The
        /// checks keep both ranges in bounds: for a 10-byte buffer and a length of 4, offset may be
        /// 0 to 6.
        /// </summary>
        public static byte[] WriteBytes(this byte[] buffer, byte[] value, int sourceOffset, int length, int offset)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (sourceOffset < 0 || sourceOffset > value.Length)
                throw new ArgumentOutOfRangeException(nameof(sourceOffset));
            if (length < 0 || value.Length - sourceOffset < length)
                throw new ArgumentOutOfRangeException(nameof(length));
            if (offset < 0 || offset > buffer.Length -length)
                throw new ArgumentOutOfRangeException(nameof(offset));

            Buffer.BlockCopy(value, sourceOffset, buffer, offset, length);

            return buffer;
        }

        /// <summary>
        /// Writes the lowest byte first, so 0x0102030405060708 is stored as 08 07 06 05 04 03 02
        /// 01. The offset must leave room for 8 bytes, so it can be at most 2 in a 10-byte buffer.
        /// </summary>
        public static byte[] WriteBytes(this byte[] buffer, ulong value, int offset)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            if (offset < 0 || offset > buffer.Length - 8)
                throw new ArgumentOutOfRangeException(nameof(offset));

            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
            buffer[offset + 4] = (byte)(value >> 32);
            buffer[offset + 5] = (byte)(value >> 40);
            buffer[offset + 6] = (byte)(value >> 48);
            buffer[offset + 7] = (byte)(value >> 56);

            return buffer;
        }

        /// <summary>
        /// Same little-endian layout over 4 bytes: 0x01020304 is stored as 04 03 02 01.
        /// </summary>
        public static byte[] WriteBytes(this byte[] buffer, uint value, int offset)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            if (offset < 0 || offset > buffer.Length - 4)
                throw new ArgumentOutOfRangeException(nameof(offset));

            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);

            return buffer;
        }

        /// <summary>
        /// Two bytes, low byte first: 0x0102 is stored as 02 01.
        /// </summary>
        public static byte[] WriteBytes(this byte[] buffer, ushort value, int offset)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            if (offset < 0 || offset > buffer.Length - 2)
                throw new ArgumentOutOfRangeException(nameof(offset));

            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);

            return buffer;
        }

        /// <summary>
        /// The cast keeps the bit pattern, so -1 writes eight 0xFF bytes.
        /// </summary>
        public static byte[] WriteBytes(this byte[] buffer, long value, int offset)
        {
            return WriteBytes(buffer, (ulong)value, offset);
        }

        public static byte[] WriteBytes(this byte[] buffer, int value, int offset)
        {
            return WriteBytes(buffer, (uint)value, offset);
        }

        public static byte[] WriteBytes(this byte[] buffer, short value, int offset)
        {
            return WriteBytes(buffer, (ushort)value, offset);
        }

        /// <summary>
        /// Reverses all eight bytes in three steps: swap neighbouring bytes, then 16-bit pairs,
        /// then the 32-bit halves. For example, 0x0102030405060708 becomes 0x0807060504030201.
        /// </summary>
        private static ulong ReverseUInt64(ulong v)
        {
            v = ((v & 0xFF00FF00FF00FF00UL) >> 8) | ((v & 0x00FF00FF00FF00FFUL) << 8);
            v = ((v & 0xFFFF0000FFFF0000UL) >> 16) | ((v & 0x0000FFFF0000FFFFUL) << 16);

            return (v >> 32) | (v << 32);
        }

        /// <summary>
        /// Swaps neighbouring bytes, then the 16-bit halves, so 0x01020304 becomes 0x04030201.
        /// </summary>
        private static uint ReverseUInt32(uint v)
        {
            v = ((v & 0xFF00FF00U) >> 8) | ((v & 0x00FF00FFU) << 8);

            return (v >> 16) | (v << 16);
        }

        private static ushort ReverseUInt16(ushort v)
        {
            return (ushort) ((v >> 8) | (v << 8));
        }

        /// <summary>
        /// BitConverter reads in machine order and performs the range checks. On a big-endian
        /// machine the result is reversed, so the bytes are always read lowest first, matching
        /// WriteBytes.
        /// </summary>
        public static ulong ToUInt64(this byte[] value, int startIndex)
        {
            if (!BitConverter.IsLittleEndian)
                return ReverseUInt64(BitConverter.ToUInt64(value, startIndex));
            return BitConverter.ToUInt64(value, startIndex);
        }

        /// <summary>
        /// Signed readers reverse the raw bits through the unsigned helper and cast back, which
        /// keeps the sign intact.
        /// </summary>
        public static long ToInt64(this byte[] value, int startIndex)
        {
            if (!BitConverter.IsLittleEndian)
                return (long)ReverseUInt64((ulong) BitConverter.ToInt64(value, startIndex));
            return BitConverter.ToInt64(value, startIndex);
        }

        public static uint ToUInt32(this byte[] value, int startIndex)
        {
            if (!BitConverter.IsLittleEndian)
                return ReverseUInt32(BitConverter.ToUInt32(value, startIndex));
            return BitConverter.ToUInt32(value, startIndex);
        }

        public static int ToInt32(this byte[] value, int startIndex)
        {
            if (!BitConverter.IsLittleEndian)
                return (int)ReverseUInt32((uint)BitConverter.ToInt32(value, startIndex));
            return BitConverter.ToInt32(value, startIndex);
        }

        public static ushort ToUInt16(this byte[] value, int startIndex)
        {
            if (!BitConverter.IsLittleEndian)
                return ReverseUInt16(BitConverter.ToUInt16(value, startIndex));
            return BitConverter.ToUInt16(value, startIndex);
        }

        public static short ToInt16(this byte[] value, int startIndex)
        {
            if (!BitConverter.IsLittleEndian)
                return (short)ReverseUInt16((ushort)BitConverter.ToInt16(value, startIndex));
            return BitConverter.ToInt16(value, startIndex);
        }

        /// <summary>
        /// Returns a new 8-byte array in little-endian order.
        /// </summary>
        public static byte[] GetBytes(ulong value)
        {
            return new byte[8].WriteBytes(value, 0);
        }

        public static byte[] GetBytes(uint value)
        {
            return new byte[4].WriteBytes(value, 0);
        }

        public static byte[] GetBytes(ushort value)
        {
            return new byte[2].WriteBytes(value, 0);
        }

        public static byte[] GetBytes(long value)
        {
            return GetBytes((ulong) value);
        }

        public static byte[] GetBytes(int value)
        {
            return GetBytes((uint)value);
        }

        public static byte[] GetBytes(short value)
        {
            return GetBytes((ushort)value);
        }
    }
}
