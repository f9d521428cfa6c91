/*
 * Variable-length integer encoding. Each byte carries 7 bits, least significant group first, and
 * the high bit marks that more bytes follow. For example, 300 encodes as 0xAC 0x02, and 0 encodes
 * as a single 0x00. Signed inputs are cast to ulong first, so a negative long takes 10 bytes, and
 * ReadInt64 casts it back. The narrower readers use checked casts, so a value too large for the
 * target type throws OverflowException.
 */
namespace Lannoto.Store.Bus
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public static class Compact
    {
        public static byte[] GetCompactBytes(this short value)
        {
            return ((ulong)value).GetCompactBytes();
        }

        public static byte[] GetCompactBytes(this ushort value)
        {
            return ((ulong)value).GetCompactBytes();
        }

        public static byte[] GetCompactBytes(this int value)
        {
            return ((ulong)value).GetCompactBytes();
        }

        public static byte[] GetCompactBytes(this uint value)
        {
            return ((ulong)value).GetCompactBytes();
        }

        public static byte[] GetCompactBytes(this long value)
        {
            return ((ulong)value).GetCompactBytes();
        }

        public static long ReadInt64(Stream stream)
        {
            return (long)ReadUInt64(stream);
        }

        public static uint ReadUInt32(Stream stream)
        {
            return checked((uint)ReadUInt64(stream));
        }

        public static int ReadInt32(Stream stream)
        {
            return (int)ReadUInt32(stream);
        }

        public static ushort ReadUInt16(Stream stream)
        {
            return checked((ushort)ReadUInt64(stream));
        }

        public static short ReadInt16(Stream stream)
        {
            return (short)ReadUInt16(stream);
        }

        public static byte[] GetCompactBytes(this ulong value)
        {
            List<byte> bytes = new List<byte>();
            bool multi = true;
            // multi forces at least one pass, so zero still produces one byte.
            while (multi || value > 0)
            {
                multi = false;
                byte lo7 = (byte)(value & 0x7f);
                value = value >> 7;
                if (value > 0)
                    lo7 |= 0x80;

                bytes.Add(lo7);
            }

            return bytes.ToArray();
        }

        public static ulong ReadUInt64(Stream stream)
        {
            bool multi = true;
            ulong value = 0;
            int shl = 0;
            while (multi)
            {
                // At most 10 bytes are read. In the tenth byte, the shift by 63 keeps only the
                // lowest bit.
                if (shl >= 70)
                    throw new Exception("Invalid value");

                int b = stream.ReadByte();
                // A stream that ends in the middle of a value throws EndOfStreamException.
                if (b < 0)
                    throw new EndOfStreamException();

                multi = ((b & 0x80) != 0);
                value |= ((ulong)(b & 0x7f)) << shl;
                shl += 7;
            }

            return value;
        }
    }
}
