/*
 * AES-256 key whose cipher comes from the provider named by AlgorithmName, with a fixed 16-byte
 * block that the base class encrypts for the key check value.
 */
using System.Security.Cryptography;

namespace Lannoto.Common.Encryption
{
    public class EncryptionKeyAes256 : EncryptionKey
    {
        public const string AlgorithmName = "System.Security.Cryptography.AesCryptoServiceProvider";

        private static readonly byte[] kcvBlock = new byte[] { 0x17, 0x10, 0x5E, 3, 0x39, 0x2C, 2, 0x2C, 0x1B, 0x70, 0x81, 0xF3, 0x19, 0xF4, 1, 0xDB };

        public EncryptionKeyAes256(byte[] key = null, byte[] iv = null) : base(Aes.Create(AlgorithmName), key, iv, EncryptionAlgorithm.Aes256)
        { }

        /// <summary>
        /// Key is the first 32 derived bytes and IV the next 16, so argument order decides which
        /// bytes become which; null gives a random key and IV.
        /// </summary>
        public EncryptionKeyAes256(DeriveBytes strongPassword) : this(strongPassword != null ? strongPassword.GetBytes(32) : null, strongPassword != null ? strongPassword.GetBytes(16) : null)
        { }

        protected override byte[] KcvBlock => kcvBlock;

        protected override SymmetricAlgorithm CreateAlgorithmInternal()
        {
            return Aes.Create(AlgorithmName);
        }
    }
}
