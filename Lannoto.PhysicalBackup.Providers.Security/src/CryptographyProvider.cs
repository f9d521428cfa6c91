/*
 * Signs text with HMAC-SHA512, encrypts and decrypts with AES under a key and IV that
 * AesGenerateSymmetricParameters derives from a password, and protects strings and JSON files with
 * DPAPI at machine scope. The string overloads wrap the byte overloads: AES text is UTF-8 carried
 * as Base64, while the DPAPI methods use UTF-16 and pass SaltHelper.DefaultSalt as extra entropy.
 * Decryption needs the same parameters used to encrypt. Most methods rethrow failures as an
 * Exception carrying an INTERR_CRYPTOPROVIDER code with the original inside. SaveAndProtect,
 * ReadAndUnProtect and the string AesEncrypt let exceptions pass through as raised.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lannoto.PhysicalBackup.Contracts.Data.Cryptography;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Providers.Security
{
    /// <summary>
    /// HMAC signing, AES with parameters derived from a key, and machine-scoped data protection
    /// for files and strings.
    /// </summary>
    public class CryptographyProvider : ICryptographyProvider
    {
        /// <summary>
        /// Used for the HMAC and AES text conversions; the DPAPI methods use Encoding.Unicode
        /// instead, and the two must not be mixed.
        /// </summary>
        private static Encoding Encoding => Encoding.UTF8;

        public string HmacSha512Sign(string clearText, string signingKey)
        {
            try
            {
                // The key is the UTF-8 bytes of signingKey; HMAC accepts any length, hashing keys
                // longer than 128 bytes first. A null argument fails here and surfaces as 001.
                using (var hmac = new HMACSHA512(Encoding.GetBytes(signingKey)))
                {
                    return Convert.ToBase64String(hmac.ComputeHash(Encoding.GetBytes(clearText)));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// The IV is read first from the derivation stream, then the key.
        /// </summary>
        public ISymmetricParameters AesGenerateSymmetricParameters(string encryptionKey, bool randomSalt = false)
        {
            try
            {
                // With the default salt the same password always yields the same IV and key, so a
                // later call can rebuild them to decrypt. A random salt gives new values each
                // call, and the result holds only IV and key, so the caller must keep it.
                var saltBytes = randomSalt ? SaltHelper.GenerateRandomSaltBytes() : SaltHelper.DefaultSalt;
                // This constructor runs PBKDF2 with HMAC-SHA1 and 1000 iterations, and throws for
                // salts under 8 bytes, which surfaces as 002.
                using (var derivedPasswordBytes = new Rfc2898DeriveBytes(encryptionKey, saltBytes))
                using (var algorithm = Aes.Create())
                {
                    // Aes.Create defaults to a 128-bit block and 256-bit key, so the IV is the
                    // first 16 derived bytes and the key the next 32. Swapping these two calls
                    // changes both and makes existing ciphertext undecryptable.
                    var iv = derivedPasswordBytes.GetBytes(algorithm.BlockSize / 8);
                    var key = derivedPasswordBytes.GetBytes(algorithm.KeySize / 8);
                    return new SymmetricParameters(iv, key);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_002", ex);
            }
        }

        public byte[] AesEncrypt(byte[] byteContent, ISymmetricParameters symmetricParameters)
        {
            try
            {
                using (var algorithm = CreateAlgorithm(symmetricParameters))
                using (var encryptor = algorithm.CreateEncryptor())
                {
                    // Default CBC with PKCS7 padding rounds up to the next 16 bytes: 5 bytes give
                    // 16, 16 bytes give 32, and empty input gives 16.
                    return encryptor.TransformFinalBlock(byteContent, 0, byteContent.Length);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_003", ex);
            }
        }

        /// <summary>
        /// Encrypts the UTF-8 text and encodes the result in Base64.
        /// </summary>
        public string AesEncrypt(string clearText, ISymmetricParameters symmetricParameters)
        {
            // Example: "hi" is 2 bytes, encrypts to 16, and encodes as 24 Base64 characters.
            return Convert.ToBase64String(AesEncrypt(Encoding.GetBytes(clearText), symmetricParameters));
        }

        public byte[] AesDecrypt(byte[] byteContent, ISymmetricParameters symmetricParameters)
        {
            try
            {
                using (var algorithm = CreateAlgorithm(symmetricParameters))
                using (var decryptor = algorithm.CreateDecryptor())
                {
                    // A wrong key or IV most often fails the padding check and surfaces as 004.
                    return decryptor.TransformFinalBlock(byteContent, 0, byteContent.Length);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_004", ex);
            }
        }

        /// <summary>
        /// The parameter holds Base64 ciphertext.
        /// </summary>
        public string AesDecrypt(string clearText, ISymmetricParameters symmetricParameters)
        {
            try
            {
                // Inner failures arrive doubly wrapped, 004 inside 005; malformed Base64 is
                // wrapped as 005 only.
                return Encoding.GetString(AesDecrypt(Convert.FromBase64String(clearText), symmetricParameters));
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_005", ex);
            }
        }

        /// <summary>
        /// The object is written as JSON in UTF-16, protected with machine scope.
        /// </summary>
        public void SaveAndProtect(string path, object unprotectedData)
        {
            var json = JsonConvert.SerializeObject(unprotectedData);
            // Overwrites the file. Machine scope lets any process on this machine unprotect it,
            // but it cannot be read on another machine.
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.Unicode.GetBytes(json), SaltHelper.DefaultSalt, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// A missing file yields default(T).
        /// </summary>
        public T ReadAndUnProtect<T>(string path)
        {
            if (!File.Exists(path))
            {
                return default(T);
            }

            // Data from another machine or with different entropy fails here, unwrapped.
            var unprotectedData = ProtectedData.Unprotect(File.ReadAllBytes(path), SaltHelper.DefaultSalt, DataProtectionScope.LocalMachine);
            // Must decode as UTF-16 to match SaveAndProtect.
            return JsonConvert.DeserializeObject<T>(Encoding.Unicode.GetString(unprotectedData));
        }

        /// <summary>
        /// Null and empty input both give "".
        /// </summary>
        public string ProtectString(string unprotectedString)
        {
            try
            {
                // Empty input skips DPAPI, so ProtectString and UnProtectString round-trip "" to
                // "".
                if (string.IsNullOrEmpty(unprotectedString))
                {
                    return "";
                }

                var protectedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(unprotectedString), SaltHelper.DefaultSalt, DataProtectionScope.LocalMachine);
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

                var unprotectedData = ProtectedData.Unprotect(Convert.FromBase64String(protectedString), SaltHelper.DefaultSalt, DataProtectionScope.LocalMachine);
                return Encoding.Unicode.GetString(unprotectedData);
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_007", ex);
            }
        }

        /// <summary>
        /// The caller disposes the result. Key must be 16, 24 or 32 bytes and IV 16, or the setters
        /// throw inside the caller's catch; mode and padding stay at defaults, so encryptor and
        /// decryptor agree.
        /// </summary>
        private static Aes CreateAlgorithm(ISymmetricParameters symmetricParameters)
        {
            var algorithm = Aes.Create();
            algorithm.Key = symmetricParameters.Key;
            algorithm.IV = symmetricParameters.InitializationVector;
            return algorithm;
        }
    }
}
