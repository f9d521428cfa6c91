using System;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Contracts.Interfaces.Security;

namespace Lannoto.Base.Security
{
    /// <summary>
    /// DPAPI protection (ProtectedData) with caller-supplied entropy. The string forms take UTF-8
    /// text and give base64, and back.
    /// </summary>
    public class DataProtector : IDataProtector
    {
        public byte[] ProtectData(byte[] unprotectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            return ProtectedData.Protect(unprotectedData, entropyKey, Scope(localMachineScope));
        }

        public byte[] UnprotectData(byte[] protectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            return ProtectedData.Unprotect(protectedData, entropyKey, Scope(localMachineScope));
        }

        public string ProtectData(string unprotectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            return Convert.ToBase64String(ProtectData(Encoding.UTF8.GetBytes(unprotectedData), entropyKey, localMachineScope));
        }

        public string UnprotectData(string protectedData, byte[] entropyKey, bool localMachineScope = true)
        {
            return Encoding.UTF8.GetString(UnprotectData(Convert.FromBase64String(protectedData), entropyKey, localMachineScope));
        }

        private static DataProtectionScope Scope(bool localMachineScope)
        {
            return localMachineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }
    }
}
