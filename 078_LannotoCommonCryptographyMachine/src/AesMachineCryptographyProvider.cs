/*
 * Encrypts and decrypts data with AES through an injected provider, using a machine identifier as
 * the input from which the symmetric parameters are obtained. The string methods encode the text
 * (UTF-16 by default), hand it to the byte methods, and carry the ciphertext as Base64. The byte
 * methods ask the provider for parameters on each call and pass them along with the data. Both
 * fields are checked in the constructor and never change afterwards.
 */
using System;
using System.Text;

using Lannoto.Common.Cryptography.Contracts.Data;
using Lannoto.Common.Cryptography.Contracts.Interfaces;

namespace Lannoto.Common.Cryptography.Machine
{
    class AesMachineCryptographyProvider : IMachineCryptographyProvider
    {
        private readonly IAesCryptographyProvider aesCryptographyProvider;
        private readonly string machineId;

        public AesMachineCryptographyProvider(IAesCryptographyProvider aesCryptographyProvider, string machineId)
        {
            if (aesCryptographyProvider == null)
            {
                throw new ArgumentException("aesCryptographyProvider");
            }
            if (string.IsNullOrWhiteSpace(machineId))
            {
                throw new ArgumentException("machineId");
            }

            this.aesCryptographyProvider = aesCryptographyProvider;
            this.machineId = machineId;
        }

        public string Encrypt(string clearText, Encoding encoding = null)
        {
            // Defaults to UTF-16. Decrypt must be given the same encoding, or the recovered text
            // comes out garbled.
            if (encoding == null) encoding = Encoding.Unicode;
            byte[] clearBytes = encoding.GetBytes(clearText);
            return Convert.ToBase64String(Encrypt(clearBytes));
        }

        public byte[] Encrypt(byte[] clearBytes)
        {
            // Parameters are requested from the machine identifier on every call, not cached
            // between calls.
            SymmetricParameters parameters = aesCryptographyProvider.GenerateSymmetricParameters(this.machineId);
            return aesCryptographyProvider.Encrypt(clearBytes, parameters);
        }

        public string Decrypt(string cipherText, Encoding encoding = null)
        {
            if (encoding == null) encoding = Encoding.Unicode;
            // Throws FormatException if the text is not valid Base64.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            byte[] clearBytes = Decrypt(cipherBytes);
            return encoding.GetString(clearBytes);
        }

        public byte[] Decrypt(byte[] cipherBytes)
        {
            SymmetricParameters parameters = aesCryptographyProvider.GenerateSymmetricParameters(this.machineId);
            return aesCryptographyProvider.Decrypt(cipherBytes, parameters);
        }
    }
}
