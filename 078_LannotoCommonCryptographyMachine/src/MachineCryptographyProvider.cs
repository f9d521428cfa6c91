/*
 * Public entry point that picks one machine-bound encryption backend when it is built and forwards
 * every call to it unchanged. Given only a salt, it builds the DPAPI provider. Given a salt and a
 * machine identifier, it builds the AES provider, passing the salt to the general AES provider and
 * the identifier to the wrapper. The choice stays fixed for the life of the instance.
 */
using System;
using System.Text;

using Lannoto.Common.Cryptography.Contracts.Interfaces;
using Lannoto.Common.Cryptography.General;

namespace Lannoto.Common.Cryptography.Machine
{
    public class MachineCryptographyProvider : IMachineCryptographyProvider
    {
        private readonly IMachineCryptographyProvider machineCryptographyProvider;

        public MachineCryptographyProvider(byte[] salt)
        {
            // This 8-byte minimum matches the check in the DPAPI provider, so a bad salt fails
            // here first.
            if (salt == null || salt.Length < 8)
            {
                throw new ArgumentException("salt");
            }

            machineCryptographyProvider = ConstructMachineCryptographyProvider(salt);
        }

        public MachineCryptographyProvider(byte[] salt, string machineId)
        {
            if (salt == null || salt.Length < 8)
            {
                throw new ArgumentException("salt");
            }
            if (String.IsNullOrWhiteSpace(machineId))
            {
                throw new ArgumentException("machineId");
            }

            machineCryptographyProvider = ConstructMachineCryptographyProvider(salt, machineId);
        }

        private IMachineCryptographyProvider ConstructMachineCryptographyProvider(byte[] salt, string machineId = null)
        {
            // A null, empty or whitespace identifier selects DPAPI. The two-argument constructor
            // already rejects these values, so it always reaches the AES branch.
            if (string.IsNullOrWhiteSpace(machineId))
            {
                return new DpApiMachineCryptographyProvider(salt);
            }

            return new AesMachineCryptographyProvider(new AesCryptographyProvider(salt), machineId);
        }

        public string Encrypt(string clearText, Encoding encoding = null)
        {
            // A null encoding is passed through, so the backend applies its UTF-16 default.
            return machineCryptographyProvider.Encrypt(clearText, encoding);
        }

        public byte[] Encrypt(byte[] clearBytes)
        {
            return machineCryptographyProvider.Encrypt(clearBytes);
        }

        public string Decrypt(string cipherText, Encoding encoding = null)
        {
            return machineCryptographyProvider.Decrypt(cipherText, encoding);
        }

        public byte[] Decrypt(byte[] cipherBytes)
        {
            return machineCryptographyProvider.Decrypt(cipherBytes);
        }
    }
}
