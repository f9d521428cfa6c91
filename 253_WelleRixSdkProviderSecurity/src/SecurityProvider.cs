/*
 * Saves objects as JSON files and loads them back, optionally passing the bytes through a machine
 * cryptography provider. The constructor chooses that provider by operating system. Both methods
 * branch on the same flag, so a file must be read by an instance built with the same setting it
 * was written with. Text is encoded as UTF-16 in both directions.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using Lannoto.Common.Cryptography.Contracts.Interfaces;
using Lannoto.Common.Cryptography.Helpers;
using Lannoto.Common.Cryptography.Machine;
using Newtonsoft.Json;
using ISecurityProvider = WelleRix.Sdk.Contracts.Interfaces.Security.ISecurityProvider;

namespace WelleRix.Sdk.Provider.Security
{
    internal class SecurityProvider : ISecurityProvider
    {
        private readonly bool _enableMachineEncryption;

        private readonly
            IMachineCryptographyProvider _machineCryptographyProvider;

        private readonly byte[] _salt;

        public SecurityProvider(bool enableMachineEncryption = true)
        {
            _salt = new byte[]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00
            };
            _enableMachineEncryption = enableMachineEncryption;

            // With encryption disabled the constructor returns before any provider is created, and
            // the provider field stays unset.
            if (!enableMachineEncryption) return;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                _machineCryptographyProvider =
                    new MachineCryptographyProvider(_salt);

            // On Linux the provider is built from the salt and the host's machine id, while the
            // Windows overload takes only the salt. On any other platform neither branch runs.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var machineId = MachineIdHelper.RetrieveLinuxMachineId();
                _machineCryptographyProvider =
                    new MachineCryptographyProvider(_salt, machineId);
            }
        }

        public void SerializeAndProtect<T>(T entity, string filePath)
        {
            var json = JsonConvert.SerializeObject(entity);
            // Encoding.Unicode is UTF-16 little-endian, and UnprotectAndDeserialize decodes with
            // the same encoding.
            var bytes = Encoding.Unicode.GetBytes(json);

            if (_enableMachineEncryption)
            {
                var encryptedData =
                    _machineCryptographyProvider.Encrypt(bytes);
                // WriteAllBytes replaces any existing file at this path.
                File.WriteAllBytes(filePath, encryptedData);
            }
            else
            {
                File.WriteAllBytes(filePath, bytes);
            }
        }

        public T UnprotectAndDeserialize<T>(string filePath)
        {
            // A missing file is not treated as an error: it returns default(T), which is null for
            // reference types.
            if (!File.Exists(filePath)) return default;

            var data = File.ReadAllBytes(filePath);

            if (_enableMachineEncryption)
            {
                var clearBytes = _machineCryptographyProvider.Decrypt(data);
                return JsonConvert.DeserializeObject<T>(
                    Encoding.Unicode.GetString(clearBytes));
            }

            return JsonConvert.DeserializeObject<T>(
                Encoding.Unicode.GetString(data));
        }
    }
}
