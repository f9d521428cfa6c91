/*
 * Gathers the program's cryptographic helpers behind ICryptographyProvider: AES encryption of
 * bytes and Base64 strings under a supplied EncryptionKey, password-based derivation of AES
 * parameters, HMAC-SHA512 signing, Windows DPAPI protection of strings and JSON files, PBKDF2
 * password hashes stored as text, and compressed encrypted file copies through ChannelExpress.
 * Paired methods only undo each other when both sides use the same text encoding: the AES and HMAC
 * paths use UTF-8 through the Encoding property, while the DPAPI paths use UTF-16. Failures are
 * rethrown as plain Exceptions carrying an INTERR_CRYPTOPROVIDER code with the original error as
 * the inner exception, and several codes are shared by more than one method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Common.Compression;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.EndPointBackup.Contracts.Data.Cryptography;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Newtonsoft.Json;

namespace Lannoto.EndPointBackup.Providers.Security
{
    public class CryptographyProvider : ICryptographyProvider
    {
        /// <summary>
        /// Inside this class, an unqualified Encoding resolves to this UTF-8 property. The UTF-16
        /// calls below therefore spell out System.Text.Encoding in full.
        /// </summary>
        static Encoding Encoding => Encoding.UTF8;

        public byte[] AesEncrypt(byte[] byteContent, EncryptionKey encryptionKey)
        {
            // A null buffer is passed back as null rather than throwing. A null key passes the
            // content through unencrypted.
            if (byteContent == null) return null;
            
            // If encrpytion key was not provided, we will avoid making any changes to the data
            if (encryptionKey == null) return byteContent;

            try
            {
                using (var encryptor = encryptionKey.CreateAlgorithm().CreateEncryptor())
                {
                    // TransformFinalBlock encrypts the whole buffer in one call and adds the final
                    // padding, so the entire content is held in memory.
                    return encryptor.TransformFinalBlock(byteContent, 0, byteContent.Length);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_003", ex);
            }
        }

        /// <summary>
        /// Encrypts the string and encodes the result in Base64
        /// </summary>
        public string AesEncrypt(string clearText, EncryptionKey encryptionKey)
        {
            // With a null key the input comes back as-is and not as Base64. The string AesDecrypt
            // does the same with a null key, so the pair still round-trips.
            if (clearText == null || encryptionKey == null) return clearText;

            try
            {
                // An error in the byte overload already carries code 003, so it ends up wrapped
                // twice under the same code.
                return Convert.ToBase64String(AesEncrypt(Encoding.GetBytes(clearText), encryptionKey));
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_003", ex);
            }
        }

        public EncryptionKey CreateEncryptionKey(string password, byte[] salt)
        {
            // Keys from this method depend only on the password and salt, so the same pair always
            // reproduces the same Aes256 key.
            return EncryptionKey.Create(EncryptionAlgorithm.Aes256, password, salt, Constants.EncryptionPasswordIterations);
        }

        public byte[] AesDecrypt(byte[] byteContent, EncryptionKey encryptionKey)
        {
            // If encrpytion key was not provided, we will avoid making any changes to the data
            if (encryptionKey == null) return byteContent;

            try
            {
                using (var decryptor = encryptionKey.CreateAlgorithm().CreateDecryptor())
                {
                    // A wrong key or corrupted data usually shows up here as a padding error,
                    // reported under code 004.
                    return decryptor.TransformFinalBlock(byteContent, 0, byteContent.Length);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_004", ex);
            }
        }

        public string AesDecrypt(string clearText, EncryptionKey encryptionKey)
        {
            // If no content provided, return value directly without any modification
            if (clearText == null || encryptionKey == null) return clearText;

            try
            {
                // This undoes the string AesEncrypt: it decodes Base64, decrypts the bytes, then
                // reads them back as UTF-8. Bad Base64 or a wrong key comes out as code 005.
                var encryptedData = Convert.FromBase64String(clearText);
                var decryptedData = AesDecrypt(encryptedData, encryptionKey);
                return Encoding.GetString(decryptedData);
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_005", ex);
            }
        }

        /// <summary>
        /// The IV and key come from the same derivation stream in order: the first BlockSize/8
        /// bytes (16) form the IV, and the next KeySize/8 bytes form the key. Swapping the two
        /// reads changes both values. The derivation runs Constants.EncryptionPasswordIterations
        /// rounds of HMAC-SHA256.
        /// </summary>
        public ISymmetricParameters AesGenerateSymmetricParameters(string encryptionKey, bool randomSalt = false)
        {
            try
            {
                // Without randomSalt the fixed DefaultSalt is used, so the same passphrase always
                // yields the same IV and key. The random salt is not part of the returned
                // parameters.
                var saltBytes = randomSalt ? SaltHelper.GenerateRandomSaltBytes() : SaltHelper.DefaultSalt;
                using (var derivedPasswordBytes = new Rfc2898DeriveBytes(encryptionKey, saltBytes, Constants.EncryptionPasswordIterations, HashAlgorithmName.SHA256))
                {
                    // The AES instance is used only to read its BlockSize and KeySize. With the
                    // default 256-bit key size, the key read is 32 bytes.
                    using (var algorithm = new AesCryptoServiceProvider())
                    {
                        var iv = derivedPasswordBytes.GetBytes(algorithm.BlockSize / 8);
                        var key = derivedPasswordBytes.GetBytes(algorithm.KeySize / 8);

                        return new SymmetricParameters(iv, key);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_002", ex);
            }
        }

        /// <summary>
        /// Computes the HMAC SHA512 hash of the given content and encodes it in Base64 (standard Encoding).
        /// </summary>
        public string HmacSha512Sign(string clearText, string signingKey)
        {
            try
            {
                // Both the key and the message are read as UTF-8. A null key or null text fails
                // here and surfaces as code 001.
                using (var hmac = new HMACSHA512(Encoding.GetBytes(signingKey)))
                {
                    var bytes = Encoding.GetBytes(clearText);
                    // HMAC-SHA512 yields 64 bytes, which Base64 turns into an 88-character string.
                    return Convert.ToBase64String(hmac.ComputeHash(bytes));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_001", ex);
            }
        }

        public void SaveAndProtect(string path, object unprotectedData)
        {
            // The object is serialized to JSON, encoded as UTF-16, and protected by DPAPI with
            // DefaultSalt as entropy. Only ReadAndUnProtect and ReadAndUnProtectData, running on
            // the same machine, can read the file back.
            var protectedData = ProtectData(System.Text.Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(unprotectedData)), SaltHelper.DefaultSalt);
            File.WriteAllBytes(path, protectedData);
        }

        public T ReadAndUnProtect<T>(string pathJson, JsonSerializerSettings serializerSettings = null)
        {
            // A missing file gives default(T), which is null for reference types, instead of an
            // error.
            if (!File.Exists(pathJson))
                return default(T);
            var protectedData = File.ReadAllBytes(pathJson);
            byte[] unprotectedData = UnprotectData(protectedData, SaltHelper.DefaultSalt);
            return JsonConvert.DeserializeObject<T>(System.Text.Encoding.Unicode.GetString(unprotectedData), serializerSettings);
        }

        public string ReadAndUnProtectData(string filePath)
        {
            if (!File.Exists(filePath))
                return null;
            var protectedData = File.ReadAllBytes(filePath);
            byte[] unprotectedData = UnprotectData(protectedData, SaltHelper.DefaultSalt);
            // This returns the raw JSON text written by SaveAndProtect, without deserializing it.
            return System.Text.Encoding.Unicode.GetString(unprotectedData);
        }

        public string ProtectString(string unprotectedString)
        {
            try
            {
                // Both null and empty input give "", so a null string comes back from
                // UnProtectString as "" and not as null.
                if (string.IsNullOrEmpty(unprotectedString))
                {
                    return "";
                }

                var protectedData = ProtectData(System.Text.Encoding.Unicode.GetBytes(unprotectedString), SaltHelper.DefaultSalt);
                return Convert.ToBase64String(protectedData);
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_006", ex);
            }
        }

        public string UnProtectString(string protectedString)
        {
            try
            {
                if (string.IsNullOrEmpty(protectedString))
                {
                    return "";
                }

                // The input must be the Base64 output of ProtectString. Any decode or DPAPI
                // failure is reported as code 007.
                var unProtectData = UnprotectData(Convert.FromBase64String(protectedString), SaltHelper.DefaultSalt);
                return System.Text.Encoding.Unicode.GetString(unProtectData);
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_007", ex);
            }
        }

        /// <summary>
        /// The default LocalMachine scope ties the data to this machine rather than to one user
        /// account. Unprotect must use the same entropy and scope that Protect used.
        /// </summary>
        static byte[] ProtectData(byte[] unprotectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            return ProtectedData.Protect(unprotectedData, entropyKey, localMachineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        }

        static byte[] UnprotectData(byte[] protectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            return ProtectedData.Unprotect(protectedData, entropyKey, localMachineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        }

        public static void CompressAndEncryptFile(Stream source, string destination, EncryptionKey encryptionKey)
        {
            // Compress and both Decompress overloads pass the same count and Zstd algorithm. A
            // file can only be restored with the key it was written with.
            ChannelExpress.Compress(source, destination, 4, CompressionAlgorithm.Zstd, encryptionKey);
        }

        public static void DecryptAndDecompressFile(string source, string destination, EncryptionKey encryptionKey)
        {
            ChannelExpress.Decompress(source, destination, 4, CompressionAlgorithm.Zstd, encryptionKey);
        }

        public static void DecryptAndDecompressFile(string source, Stream destination, EncryptionKey encryptionKey, bool leaveOpen = false)
        {
            // leaveOpen is passed through to decide whether the caller's destination stream stays
            // open after decompression.
            ChannelExpress.Decompress(source, destination, 4, CompressionAlgorithm.Zstd, encryptionKey, leaveOpen: leaveOpen);
        }

        private static byte[] Pbkdf2Hash(string password, byte[] salt, int iterations, int outputBytes = 24)
        {
            try
            {
                // This constructor uses its default hash algorithm. Stored hashes only verify
                // while this call stays unchanged.
                using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt)
                {
                    IterationCount = iterations
                })
                {
                    var hash = pbkdf2.GetBytes(outputBytes);
                    return hash;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_006", ex);
            }
        }

        public static string Pbkdf2Hash(byte[] salt, string password, int iterations = Constants.EncryptionPasswordIterations, int hashSize = 24)
        {
            try
            {
                var hash = Pbkdf2Hash(password, salt, iterations, hashSize);
                // The stored form is iterations:saltBase64:hashBase64. With the default 24-byte
                // salt and hash size, each Base64 part is 32 characters.
                return $"{iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_007", ex);
            }
        }

        public static bool Pbkdf2VerifyHash(string clearText, string hashedData)
        {
            try
            {
                // Null or empty stored text counts as a mismatch rather than an error. Text with
                // fewer than three parts, or bad numbers or Base64, throws code 007.
                if (string.IsNullOrEmpty(hashedData))
                    return false;
                var split = hashedData.Split(':');
                var iterations = int.Parse(split[0]);
                var salt = Convert.FromBase64String(split[1]);
                var hash = Convert.FromBase64String(split[2]);

                // The candidate is re-hashed with the stored iteration count, salt and hash
                // length, so hashes of any size verify.
                var testHash = Pbkdf2Hash(clearText, salt, iterations, hash.Length);
                return EquivalenceHelper.SlowEquals(hash, testHash);
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_007", ex);
            }
        }

        public static byte[] GenerateRandomSalt(int size = 24)
        {
            try
            {
                // The default size of 24 bytes matches the default hash size of Pbkdf2Hash.
                return SaltHelper.GenerateRandomSaltBytes(size);
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_007", ex);
            }
        }

        internal static class EquivalenceHelper
        {
            public static bool SlowEquals(IReadOnlyList<byte> a, IReadOnlyList<byte> b)
            {
                // Any difference in length makes diff nonzero up front. The loop then checks every
                // common byte with no early exit. For example, [1,2] against [1,3] gives 0, then
                // 0, then 2^3=1, so the result is false.
                uint diff = (uint)a.Count ^ (uint)b.Count;
                for (var i = 0; i < a.Count && i < b.Count; i++)
                {
                    diff |= (uint)a[i] ^ (uint)b[i];
                }
                return diff == 0;
            }
        }
    }
}
