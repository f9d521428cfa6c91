/*
 * Wraps AES in two forms: a passphrase path that derives a 256-bit key and 128-bit IV from the
 * passphrase and the stored salt, then encrypts with that SymmetricParameters pair, and a raw path
 * where the caller supplies padding, key size, key and IV. The string overloads only convert text
 * to bytes and results to Base64, and hand the work to the byte overloads. Each method builds its
 * own AES object per call, so the salt is the only shared state.
 */
using Lannoto.Common.Cryptography.Contracts.Data;
using Lannoto.Common.Cryptography.Contracts.Interfaces;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
// ReSharper disable All

namespace Lannoto.Common.Cryptography.General
{
    public class AesCryptographyProvider : IAesCryptographyProvider
    {
        private readonly byte[] salt;

        public AesCryptographyProvider(byte[] salt)
        {
            if (salt == null || salt.Length < 8)
            {
                throw new ArgumentException("salt");
            }

            this.salt = salt;
        }

        /// <summary>
        /// Leaves the salt null, so GenerateSymmetricParameters throws but every other method still
        /// works.
        /// </summary>
        public AesCryptographyProvider()
        {
        }

        /// <summary>
        /// PBKDF2 with 10000 iterations is deterministic, so the same passphrase and salt always
        /// give the same key and IV, which is what lets data be decrypted later.
        /// </summary>
        public SymmetricParameters GenerateSymmetricParameters(string encryptionKey)
        {
            if (this.salt == null || this.salt.Length < 8)
            {
                throw new ArgumentException("Salt Is Null, use the correct constructor");
            }

            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(encryptionKey, this.salt, 10000))
            {
                using (AesCryptoServiceProvider aesCrypto = new AesCryptoServiceProvider())
                {
                    aesCrypto.BlockSize = 128;
                    aesCrypto.KeySize = 256;

                    // GetBytes continues one output stream, so the IV is the first 128/8 = 16
                    // bytes and the key the next 256/8 = 32; swapping these two calls would change
                    // both values and break decryption of data encrypted earlier.
                    byte[] iv = key.GetBytes(aesCrypto.BlockSize / 8);
                    byte[] cryptKey = key.GetBytes(aesCrypto.KeySize / 8);

                    return new SymmetricParameters(cryptKey, iv);
                }
            }
        }

        /// <summary>
        /// Defaults to Encoding.Unicode (UTF-16), so "abc" becomes 6 bytes, PKCS7 padding fills one
        /// 16-byte block, and Base64 turns that into 24 characters; Decrypt must be given the same
        /// encoding.
        /// </summary>
        public string Encrypt(string clearText, SymmetricParameters symmetricParameters, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.Unicode;
            }

            var clearBytes = encoding.GetBytes(clearText);
            return Convert.ToBase64String(this.Encrypt(clearBytes, symmetricParameters));
        }

        public byte[] Encrypt(byte[] clearBytes, SymmetricParameters symmetricParameters)
        {
            byte[] output;

            using (MemoryStream ms = new MemoryStream())
            {
                using (AesCryptoServiceProvider aesCrypto = new AesCryptoServiceProvider())
                {
                    aesCrypto.BlockSize = 128;
                    aesCrypto.KeySize = 256;

                    using (ICryptoTransform encryptor = aesCrypto.CreateEncryptor(symmetricParameters.Key,
                        symmetricParameters.Iv))
                    {
                        using (CryptoStream stream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            stream.Write(clearBytes, 0, clearBytes.Length);
                            // Closing the CryptoStream writes the final padded block before
                            // ToArray reads the buffer; ToArray still works after the MemoryStream
                            // is closed along with it.
                            stream.Close();
                        }

                        output = ms.ToArray();
                    }
                }
            }

            return output;
        }

        public string Decrypt(string cipherText, SymmetricParameters symmetricParameters, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.Unicode;
            }

            var cipherBytes = Convert.FromBase64String(cipherText);
            var outputBytes = this.Decrypt(cipherBytes, symmetricParameters);
            return encoding.GetString(outputBytes);
        }


        /// <summary>
        /// Mirrors the byte Encrypt with a decryptor; a wrong key or IV, or truncated input,
        /// usually fails the padding check and throws when the stream closes.
        /// </summary>
        public byte[] Decrypt(byte[] cipherBytes, SymmetricParameters symmetricParameters)
        {
            byte[] output;

            using (MemoryStream ms = new MemoryStream())
            {
                using (AesCryptoServiceProvider aesCrypto = new AesCryptoServiceProvider())
                {
                    aesCrypto.BlockSize = 128;
                    aesCrypto.KeySize = 256;

                    using (ICryptoTransform decryptor = aesCrypto.CreateDecryptor(symmetricParameters.Key,
                        symmetricParameters.Iv))
                    {
                        using (CryptoStream stream = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                        {
                            stream.Write(cipherBytes, 0, cipherBytes.Length);
                            stream.Close();
                        }

                        output = ms.ToArray();
                    }
                }
            }

            return output;
        }

        public byte[] Encrypt(
            byte[] dataToEncrypt,
            PaddingMode paddingMode,
            int keySize,
            byte[] key,
            byte[] iv)
        {
            using (var aes = new AesManaged())
            {
                aes.Padding = paddingMode;
                aes.KeySize = keySize;
                // Key is set after KeySize because changing KeySize discards any key already
                // assigned.
                aes.Key = key;
                aes.IV = iv;

                var encryptor = aes.CreateEncryptor();

                using (var outputStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(outputStream, encryptor,
                               CryptoStreamMode.Write))
                    {
                        // Leaving this using block disposes the CryptoStream, which flushes the
                        // final block so ToArray below sees the complete ciphertext.
                        cryptoStream.Write(dataToEncrypt, 0, dataToEncrypt.Length);
                    }

                    return outputStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Needs the same padding, key size, key and IV as the matching Encrypt; with
        /// PaddingMode.None the input must be whole 16-byte blocks.
        /// </summary>
        public byte[] Decrypt(
            byte[] dataToDecrypt,
            PaddingMode paddingMode,
            int keySize,
            byte[] key,
            byte[] iv)
        {
            using (var aes = new AesManaged())
            {
                aes.Padding = paddingMode;
                aes.KeySize = keySize;
                aes.Key = key;
                aes.IV = iv;

                var decryptor = aes.CreateDecryptor();

                using (var outputStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(outputStream, decryptor,
                               CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(dataToDecrypt, 0, dataToDecrypt.Length);
                    }

                    return outputStream.ToArray();
                }
            }
        }
    }
}
