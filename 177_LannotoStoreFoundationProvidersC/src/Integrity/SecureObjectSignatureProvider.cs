/*
 * Signs stored objects by passing a hash of the object key and the object's data hash to
 * CryptogramGenerator, and checks signatures the same way. A constructor flag can turn
 * verification off.
 */
using System.Text;
using Lannoto.Store.Foundation.Contracts.Integrity;
using Lannoto.Store.Kernel.Utilities;

namespace Lannoto.Store.Foundation.Providers.Common.Integrity
{
    public class SecureObjectSignatureProvider : IObjectSignatureProvider
    {
        /// <summary>
        /// When true, VerifySignature returns at once and the cryptogram is never validated.
        /// </summary>
        private readonly bool _bypassSignatureVerification;

        private readonly CryptogramGenerator _cryptogramGenerator;

        public SecureObjectSignatureProvider(bool bypassSignatureVerification,
            CryptogramGenerator cryptogramGenerator)
        {
            _bypassSignatureVerification = bypassSignatureVerification;
            _cryptogramGenerator = cryptogramGenerator;
        }

        public byte[] GetSignature(string objectKey, byte[] objectDataHash)
        {
            return _cryptogramGenerator.GenerateCryptogram(
                GetObjectKeyHash(objectKey),
                objectDataHash);
        }

        public void VerifySignature(byte[] signature, string objectKey, byte[] objectDataHash = null)
        {
            // This is needed for previous version compatibility
            if (_bypassSignatureVerification)
                return;

            // Whether the signature passes is decided entirely by ValidateCryptogram; this method
            // adds no check of its own.
            _cryptogramGenerator.ValidateCryptogram(
                signature,
                GetObjectKeyHash(objectKey),
                objectDataHash);
        }

        /// <summary>
        /// Both signing and verifying hash the key's UTF-8 bytes here, so the same key string
        /// always yields the same key hash on both sides.
        /// </summary>
        private static byte[] GetObjectKeyHash(string key)
        {
            var keyBytes = Encoding.UTF8.GetBytes(key);
            return HashAlgorithmHelpers.ComputeHash(keyBytes, 0, keyBytes.Length);
        }
    }
}
