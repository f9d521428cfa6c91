using System;
using System.Security.Cryptography;

namespace Lannoto.PhysicalBackup.Providers.Security
{
    internal class SaltHelper
    {
        /// <summary>
        /// A fresh array is returned on each get, so callers cannot alter the shared value.
        /// </summary>
        public static byte[] DefaultSalt
        {
            get
            {
                return new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            }
        }

        /// <summary>
        /// Uses a cryptographic RNG. The default of 24 bytes encodes to 32 Base64 characters.
        /// </summary>
        public static byte[] GenerateRandomSaltBytes(int size = 24)
        {
            using (RNGCryptoServiceProvider cryptoProvider = new RNGCryptoServiceProvider())
            {
                byte[] salt = new byte[size];
                cryptoProvider.GetBytes(salt);
                return salt;
            }
        }
    }
}
