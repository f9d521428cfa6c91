using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Contracts;

namespace Lannoto.Providers.Buses
{
	/// <summary>
	/// Integers are encoded 7 bits per byte, lowest group first, with the high bit set on every
	/// byte except the last. For example, 300 becomes 0xAC 0x02, and 0 becomes a single 0x00.
	/// Signed values are sign-extended to ulong, so a negative value always takes 10 bytes.
	/// </summary>
	public static class Compact
	{
		public static byte[] GetCompactBytes(this short value)
		{
			return GetCompactBytes((ulong) value);
		}

		public static byte[] GetCompactBytes(this ushort value)
		{
			return GetCompactBytes((ulong) value);
		}

		public static byte[] GetCompactBytes(this int value)
		{
			return GetCompactBytes((ulong) value);
		}

		public static byte[] GetCompactBytes(this uint value)
		{
			return GetCompactBytes((ulong) value);
		}

		public static byte[] GetCompactBytes(this long value)
		{
			return GetCompactBytes((ulong) value);
		}

		/// <summary>
		/// Unwrap a 64-bit integer from a byte stream.
		/// </summary>
		/// <param name="stream">Stream containing the byte in a wrapped state.</param>
		/// <returns>Unpacked value</returns>
		/// <exception cref="EndOfStreamException"></exception>
		public static long ReadInt64(Stream stream)
		{
			// This reverses the sign-extension, so a negative long written by GetCompactBytes
			// reads back as the same value.
			return (long) Compact.ReadUInt64(stream);
		}

		/// <summary>
		/// Unpack an <see cref="uint"/>, in its compact form, from a raw byte stream.
		/// </summary>
		/// <param name="stream">The stream to unpack from.</param>
		/// <returns>The data in unpacked form.</returns>
		/// <exception cref="Exception"></exception>
		/// <exception cref="EndOfStreamException"></exception>
		public static uint ReadUInt32(Stream stream)
		{
			// Values that do not fit in 32 bits throw OverflowException here.
			return checked((uint)Compact.ReadUInt64(stream));
		}

		/// <summary>
		/// Unpack an <see cref="int"/>, in its compact form, from a raw byte stream.
		/// </summary>
		/// <param name="stream">The stream to unpack from.</param>
		/// <returns>The data in unpacked form.</returns>
		/// <exception cref="Exception"></exception>
		/// <exception cref="EndOfStreamException"></exception>
		public static int ReadInt32(Stream stream)
		{
			// The value must fit in uint first, so a negative int, which is written as 10 bytes,
			// throws instead of round-tripping.
			return (int)Compact.ReadUInt32(stream);
		}

		/// <summary>
		/// Unpack an <see cref="ushort"/>, in its compact form, from a raw byte stream.
		/// </summary>
		/// <param name="stream">The stream to unpack from.</param>
		/// <returns>The data in unpacked form.</returns>
		/// <exception cref="Exception"></exception>
		/// <exception cref="EndOfStreamException"></exception>
		public static ushort ReadUInt16(Stream stream)
		{
			return checked((ushort)Compact.ReadUInt64(stream));
		}

		/// <summary>
		/// Unpack an <see cref="short"/>, in its compact form, from a raw byte stream.
		/// </summary>
		/// <param name="stream">The stream to unpack from.</param>
		/// <returns>The data in unpacked form.</returns>
		/// <exception cref="Exception"></exception>
		/// <exception cref="EndOfStreamException"></exception>
		public static short ReadInt16(Stream stream)
		{
			return (short)Compact.ReadUInt16(stream);
		}

		public static byte[] GetCompactBytes(this ulong value)
		{
			var ret = new List<byte>();
			var first = true;
			// The first pass always runs, so zero still produces one byte.
			while (first || value > 0)
			{
				first = false;
				var f = (byte) (value & 0x7F);
				value >>= 7;
				if (value > 0)
					f |= 0x80;
				ret.Add(f);
			}
			return ret.ToArray();
		}

		/// <summary>
		/// Unpack an <see cref="ulong"/>, in its compact form, from a raw byte stream.
		/// </summary>
		/// <param name="stream">The stream to unpack from.</param>
		/// <returns>The data in unpacked form.</returns>
		/// <exception cref="Exception"></exception>
		/// <exception cref="EndOfStreamException"></exception>
		public static ulong ReadUInt64(Stream stream)
		{
			bool b = true;
			ulong val = 0;
			int i = 0;
			while (b)
			{
				// This allows at most 10 bytes, which is enough for 64 bits. Longer input is
				// rejected rather than shifted past bit 63.
				if (i >= 70) throw new Exception("invalid value");

				int x = stream.ReadByte();
				if (x < 0) throw new EndOfStreamException();

				b = (x & 0x80) != 0;
				val |= (ulong)(x & 0x7F) << i;
				i += 7;
			}
			return val;
		}
	}
}
