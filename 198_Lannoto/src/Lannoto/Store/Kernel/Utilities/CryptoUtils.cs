/*
 * Draws random 64-bit tokens from one shared cryptographic generator and redraws whenever the
 * value is zero, so zero is never returned.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Encryption;

namespace Lannoto.Store.Kernel.Utilities
{
    public static class CryptoUtils
    {
        private static readonly RNGCryptoServiceProvider _rng = new RNGCryptoServiceProvider();

        public static ulong GenerateNewUInt64Token()
        {
            var bytes = new byte[sizeof(ulong)];

            ulong value;
            // Each pass overwrites all eight bytes before converting them.
            do
            {
                _rng.GetBytes(bytes, 0, bytes.Length);
                value = BitConverter.ToUInt64(bytes, 0);
            }
            while (value == 0);

            return value;
        }
    }
}
