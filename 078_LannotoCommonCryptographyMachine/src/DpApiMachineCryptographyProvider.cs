/*
 * Protects and unprotects data with Windows DPAPI in machine scope, passing the salt as extra
 * entropy. The string methods encode the text (UTF-16 by default), delegate to the byte methods,
 * and wrap the protected bytes in Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Lannoto.Common.Cryptography.Contracts.Interfaces;

namespace Lannoto.Common.Cryptography.Machine
{
    class DpApiMachineCryptographyProvider : IMachineCryptographyProvider
    {
        private readonly byte[] salt;
        private readonly DataProtectionScope dataProtectionScope;
        public DpApiMachineCryptographyProvider(byte[] salt)
        {
            // Rejects a missing salt or one shorter than 8 bytes.
            if (salt == null || salt.Length < 8)
            {
                throw new ArgumentException("salt");
            }

            this.salt = salt;
            // LocalMachine scope ties the data to this computer: any process on it can unprotect
            // the data, but other computers cannot.
            this.dataProtectionScope = DataProtectionScope.LocalMachine;
        }

        public string Encrypt(string clearText, Encoding encoding = null)
        {
            if (encoding == null) encoding = Encoding.Unicode;
            byte[] clearBytes = encoding.GetBytes(clearText);
            return Convert.ToBase64String(Encrypt(clearBytes));
        }

        public byte[] Encrypt(byte[] clearBytes)
        {
            return ProtectedData.Protect(clearBytes, salt, dataProtectionScope);
        }

        public string Decrypt(string cipherText, Encoding encoding = null)
        {
            if (encoding == null) encoding = Encoding.Unicode;
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            byte[] clearBytes = Decrypt(cipherBytes);
            return encoding.GetString(clearBytes);
        }

        public byte[] Decrypt(byte[] cipherBytes)
        {
            // Unprotect needs the same salt bytes that Protect used; otherwise it throws
            // CryptographicException.
            return ProtectedData.Unprotect(cipherBytes, salt, dataProtectionScope);
        }
    }
}
