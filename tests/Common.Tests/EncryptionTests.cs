/*
 * Exercises the encryption layer. EncryptionKey objects made from a password are round-tripped
 * through their own symmetric algorithm and checked by key check value. EncryptionKey.Create is
 * checked for a raw key of the wrong size and for the None algorithm. MachineCryptographyProvider
 * is checked to decrypt only with the same salt and machine name.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Common.Cryptography.Machine;
using Lannoto.Common.Encryption;
using Xunit;

namespace Common.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// 16 ASCII bytes. MachineCryptographyProvider accepts this length but refuses the 4-byte
        /// salt tried below.
        /// </summary>
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("0123456789abcdef");

        /// <summary>
        /// Pushes the data through the key's encryptor or decryptor via a CryptoStream over a
        /// memory buffer. The inner using must close the CryptoStream before ToArray, because
        /// closing writes the final padded block; without it the output would be cut short.
        /// </summary>
        private static byte[] Transform(EncryptionKey key, byte[] data, bool encrypt)
        {
            using (var algorithm = key.CreateAlgorithm())
            using (var transform = encrypt ? algorithm.CreateEncryptor() : algorithm.CreateDecryptor())
            using (var output = new MemoryStream())
            {
                using (var crypto = new CryptoStream(output, transform, CryptoStreamMode.Write))
                {
                    crypto.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        [Fact]
        public void PasswordKeyRoundTripsDataAndChecksItsKeyCheckValue()
        {
            var data = Encoding.UTF8.GetBytes("block of backup data");
            // The same password, salt and 1000 iterations derive the same key, so `same` decrypts
            // what `key` encrypted. `other` differs only in its password.
            using (var key = EncryptionKey.Create(EncryptionAlgorithm.Aes256, "secret", Salt, 1000))
            using (var same = EncryptionKey.Create(EncryptionAlgorithm.Aes256, "secret", Salt, 1000))
            using (var other = EncryptionKey.Create(EncryptionAlgorithm.Aes256, "other", Salt, 1000))
            {
                var cipher = Transform(key, data, true);
                Assert.NotEqual(data, cipher);
                Assert.Equal(data, Transform(same, cipher, false));

                // A key check value lets a stored long confirm a key without the data. Check
                // passes for the identically derived key and fails for the one from another
                // password.
                long kcv = key.GenerateKeyCheckValue();
                Assert.True(same.Check(kcv));
                Assert.False(other.Check(kcv));
            }
        }

        [Fact]
        public void KeyOfWrongSizeIsRefusedAndNoneGivesNoKey()
        {
            // AES-256 needs a 32-byte key, so 5 bytes give an ArgumentException. With None, 32
            // bytes give no key at all.
            Assert.Throws<ArgumentException>(() => EncryptionKey.Create(EncryptionAlgorithm.Aes256, new byte[5]));
            Assert.Null(EncryptionKey.Create(EncryptionAlgorithm.None, new byte[32]));
        }

        [Fact]
        public void MachineProviderRoundTripsOnlyForTheSameMachine()
        {
            var provider = new MachineCryptographyProvider(Salt, "machine-1");
            string cipher = provider.Encrypt("password");
            Assert.NotEqual("password", cipher);
            Assert.Equal("password", new MachineCryptographyProvider(Salt, "machine-1").Decrypt(cipher));
            // ThrowsAny accepts subclasses of CryptographicException, so any decryption failure
            // for the other machine name satisfies it.
            Assert.ThrowsAny<CryptographicException>(() => new MachineCryptographyProvider(Salt, "machine-2").Decrypt(cipher));
            Assert.Throws<ArgumentException>(() => new MachineCryptographyProvider(new byte[4], "machine-1"));
        }
    }
}
