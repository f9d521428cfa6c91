/*
 * Compares byte arrays by content through one shared instance. It offers equality, a
 * rotate-and-XOR hash over big-endian 4-byte words, and lexicographic ordering.
 */
namespace Lannoto.Base.Collections
{
	using System;
	using System.Collections.Generic;

	public class ByteArrayEqualityComparer : IEqualityComparer<byte[]>, IComparer<byte[]>
	{
		public static readonly ByteArrayEqualityComparer Instance = new ByteArrayEqualityComparer();

		private ByteArrayEqualityComparer()
		{
		}

		public bool Equals(byte[] x, byte[] y)
		{
			if (x == null)
			{
				return y == null;
			}
			if (y == null || x.Length != y.Length)
			{
				return false;
			}
			for (int i = 0; i < x.Length; i++)
			{
				if (x[i] != y[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks only length bytes, and a pair of nulls counts as equal. Both ranges must lie
		/// within their arrays, or the array indexer throws.
		/// </summary>
		public bool Equals(byte[] x, int xOffset, byte[] y, int yOffset, int length)
		{
			if (x == null)
			{
				return y == null;
			}
			if (y == null)
			{
				return false;
			}
			int k = xOffset + length;
			while (xOffset < k)
			{
				if (x[xOffset] != y[yOffset])
				{
					return false;
				}
				xOffset++;
				yOffset++;
			}
			return true;
		}

		public int GetHashCode(byte[] buffer)
		{
			int ret = 0, i = 0;
			for (; i + 3 < buffer.Length; i += 4)
			{
				// Rotates ret left by 5 bits, then XORs in the next four bytes read big-endian.
				// For {1,2,3,4,5} this gives 0x01020304, and the tail byte then yields 0x20406080
				// ^ 0x05000000 = 0x25406080.
				ret = (ret << 5 | (int)((uint)ret >> 27)) ^ (buffer[i] << 24 | buffer[i + 1] << 16 | buffer[i + 2] << 8 | buffer[i + 3]);
			}
			// The 1 to 3 leftover bytes are packed into the high end with zero padding. Length & 3
			// is always 0 to 3, so default is never reached.
			switch (buffer.Length & 3)
			{
			case 0:
				break;
			case 1:
				ret = (ret << 5 | (int)((uint)ret >> 27)) ^ (buffer[i] << 24);
				break;
			case 2:
				ret = (ret << 5 | (int)((uint)ret >> 27)) ^ (buffer[i] << 24 | buffer[i + 1] << 16);
				break;
			case 3:
				ret = (ret << 5 | (int)((uint)ret >> 27)) ^ (buffer[i] << 24 | buffer[i + 1] << 16 | buffer[i + 2] << 8);
				break;
			default:
				throw new NotSupportedException();
			}
			return ret;
		}

		/// <summary>
		/// Null sorts before any array. Otherwise the result is the first byte difference ({1,5} vs
		/// {1,2} gives 3), or failing that the length difference, so {1,2} sorts before {1,2,3}.
		/// </summary>
		public int Compare(byte[] x, byte[] y)
		{
			if (ReferenceEquals(x, y))
			{
				return 0;
			}
			if (x == null)
			{
				return -1;
			}
			if (y == null)
			{
				return 1;
			}
			int minSize = Math.Min(x.Length, y.Length);
			for (int i = 0; i < minSize; i++)
			{
				int diff = x[i] - y[i];
				if (diff != 0)
				{
					return diff;
				}
			}
			return x.Length - y.Length;
		}
	}
}
