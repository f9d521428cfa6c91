using System;
using System.Collections;
using Lannoto.Common.Core;

namespace Lannoto.Store.Foundation.Providers.Azure.Data
{
    /// <summary>
    ///     Contains extension methods for .NET's BitArray class
    /// </summary>
    public static class BitArrayExtension
    {
        /// <summary>
        ///     Serializes a bitarray into a byte array, without storing the the bit array length, but including a CRC32 checksum
        ///     appended at the end
        /// </summary>
        /// <param name="bitArray">The bit array.</param>
        public static byte[] SerializeWithChecksum(this BitArray bitArray)
        {
            // Rounds up to whole bytes, and an empty array still gets one byte: 0 bits gives 1
            // byte, 9 bits 2 bytes, 16 bits 2 bytes.
            var baByteCount = bitArray.Length / 8;
            if (baByteCount == 0 || bitArray.Length % 8 > 0)
            {
                baByteCount++;
            }

            var byteArray = new byte[baByteCount + sizeof(uint)];
            bitArray.CopyTo(byteArray, 0);
            // The CRC covers only the bit bytes and is appended in the machine's byte order, so
            // readers must split off the last 4 bytes the same way.
            BitConverter.GetBytes(CRC32Builder.ComputeChecksum(byteArray, 0, baByteCount)).CopyTo(byteArray, baByteCount);
            return byteArray;
        }
    }
}
