using System;
using System.Collections.Generic;

namespace Lannoto.Common.Core.Collections
{
    /// <summary>
    /// Compares byte arrays, such as checksums, by content. Null equals only null and sorts first;
    /// otherwise arrays order byte by byte, a shorter prefix first.
    /// </summary>
    public sealed class ByteArray : IEqualityComparer<byte[]>, IComparer<byte[]>
    {
        public static readonly ByteArray Instance = new ByteArray();

        public static IEqualityComparer<byte[]> EqualityComparer => Instance;

        public static IComparer<byte[]> Comparer => Instance;

        public bool Equals(byte[] x, byte[] y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }
            return x.Length == y.Length && Equals(x, 0, y, 0, x.Length);
        }

        /// <summary>
        /// Compares count bytes of x from xOffset with count bytes of y from yOffset.
        /// </summary>
        public bool Equals(byte[] x, int xOffset, byte[] y, int yOffset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (x[xOffset + i] != y[yOffset + i])
                {
                    return false;
                }
            }
            return true;
        }

        public int GetHashCode(byte[] bytes)
        {
            if (bytes == null)
            {
                return 0;
            }
            int hash = 17;
            foreach (byte b in bytes)
            {
                hash = unchecked(hash * 31 + b);
            }
            return hash;
        }

        public int Compare(byte[] x, byte[] y)
        {
            if (x == null || y == null)
            {
                return x == null ? (y == null ? 0 : -1) : 1;
            }
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                if (x[i] != y[i])
                {
                    return x[i].CompareTo(y[i]);
                }
            }
            return x.Length.CompareTo(y.Length);
        }

        /// <summary>
        /// Upper-case hex, two digits a byte; null gives null.
        /// </summary>
        public static string ToHexString(byte[] bytes) => bytes == null ? null : BitConverter.ToString(bytes).Replace("-", "");

        /// <summary>
        /// Reads two hex digits a byte, in either case.
        /// </summary>
        public static byte[] FromHexString(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
