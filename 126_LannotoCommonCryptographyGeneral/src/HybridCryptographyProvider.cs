/*
 * Combines RSA and AES: Encrypt makes a fresh random 32-byte AES key and 16-byte IV, encrypts the
 * data with AES and PKCS7 padding, wraps the key and IV separately with the RSA public key, and
 * returns all three as Base64 strings. Decrypt undoes these steps in reverse with the private key.
 * The parameterless constructor builds its own concrete providers, so nothing is shared between
 * instances.
 */
using Lannoto.Common.Cryptography.Contracts.Data;
using Lannoto.Common.Cryptography.Contracts.Interfaces;
using System;
using System.Security.Cryptography;

namespace Lannoto.Common.Cryptography.General
{
    public class HybridCryptographyProvider : IHybridCryptographyProvider
    {
        private readonly ISecurityProvider securityProvider;
        private readonly IAesCryptographyProvider aesProvider;
        private readonly IRsaProvider rsaProvider;

        public HybridCryptographyProvider()
        {
            this.securityProvider = new SecurityProvider();
            this.aesProvider = new AesCryptographyProvider();
            this.rsaProvider = new RsaProvider();
        }

        /// <summary>
        /// Each call derives a new key and IV, so encrypting the same data twice gives different
        /// payloads; the two GenerateRandomBytes calls each run 100000 PBKDF2 iterations, which
        /// dominates the cost for small inputs.
        /// </summary>
        public HybridPayload Encrypt(byte[] dataToEncrypt, string publicXmlString)
        {
            // generate AES key
            var aesKey = this.securityProvider.GenerateRandomBytes(256, 100000);

            // generate AES IV (128 bits)
            var aesIv = this.securityProvider.GenerateRandomBytes(128, 100000); // same as the block size


            // encrypt the data using aes passing in the key and iv generated...
            var dataCipherBytes = this.aesProvider.Encrypt(dataToEncrypt, PaddingMode.PKCS7, 256, aesKey, aesIv);

            // encrypt the aes key using rsa - the aes key is high entropy.
            var aesKeyCipherBytes = this.rsaProvider.Encrypt(aesKey, publicXmlString);

            // encrypt the iv using rsa
            var aesIvCipherBytes = this.rsaProvider.Encrypt(aesIv, publicXmlString);

            // convert the aes key and iv to base64 strings for transport
            var keyCipherText = Convert.ToBase64String(aesKeyCipherBytes);
            var ivCipherText = Convert.ToBase64String(aesIvCipherBytes);
            // A 20-byte input pads to 32 bytes of ciphertext, giving 44 Base64 characters.
            var cipherText = Convert.ToBase64String(dataCipherBytes);

            return new HybridPayload
            {
                KeyCipherText = keyCipherText,
                IvCipherText = ivCipherText,
                CipherText = cipherText
            };
        }

        /// <summary>
        /// The private XML string must match the public key used for Encrypt, and the padding and
        /// key size here must stay in step with Encrypt, or the RSA or AES decryption throws.
        /// </summary>
        public byte[] Decrypt(
            HybridPayload hybridPayload,
            string privateXmlString)
        {
            var aesKeyBase64 = hybridPayload.KeyCipherText;
            var aesIvBase64 = hybridPayload.IvCipherText;

            var aesKeyCipherBytes = Convert.FromBase64String(aesKeyBase64);
            var aesIvCipherBytes = Convert.FromBase64String(aesIvBase64);

            var decryptedAesKey = this.rsaProvider.Decrypt(aesKeyCipherBytes, privateXmlString);
            var decryptedAesIv = this.rsaProvider.Decrypt(aesIvCipherBytes, privateXmlString);
            var dataCiphertext = Convert.FromBase64String(hybridPayload.CipherText);

            var outputBytes = this.aesProvider.Decrypt(dataCiphertext, PaddingMode.PKCS7, 256, decryptedAesKey,
                decryptedAesIv);

            return outputBytes;
        }
    }
}
