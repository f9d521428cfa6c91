/*
 * Produces random key material by running PBKDF2 over a random 32-byte password (Base64 encoded)
 * and a random 8-byte salt, both drawn from one RNG instance per call.
 */
using Lannoto.Common.Cryptography.Contracts.Interfaces;
using System;
using System.Security.Cryptography;

namespace Lannoto.Common.Cryptography.General
{
    public class SecurityProvider : ISecurityProvider
    {
        string GeneratePassword(RNGCryptoServiceProvider rng, int size)
        {
            return Convert.ToBase64String(this.GenerateBytesUsingRng(rng, size));
        }

        byte[] GenerateSalt(RNGCryptoServiceProvider rng, int size)
        {
            return this.GenerateBytesUsingRng(rng, size);
        }

        byte[] GenerateBytesUsingRng(RNGCryptoServiceProvider rng, int size)
        {
            var bytes = new byte[size];
            rng.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// keySize is in bits and is divided by 8, so 256 gives 32 bytes and 128 gives 16; a value
        /// not divisible by 8 is rounded down, so 100 gives 12.
        /// </summary>
        public byte[] GenerateRandomBytes(int keySize, int iterations)
        {
            using (var rngProvider = new RNGCryptoServiceProvider())
            {
                using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(this.GeneratePassword(rngProvider, 32),
                           this.GenerateSalt(rngProvider, 8), iterations))
                {
                    return deriveBytes.GetBytes(keySize / 8);
                }
            }
        }
    }
}
