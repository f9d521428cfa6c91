using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Interfaces.Security;

namespace Lannoto.Base.Security
{
    /// <summary>
    /// Protects whole files with the data protection API under the given entropy and scope. Without
    /// a new file path the file is rewritten in place.
    /// </summary>
    public class ProtectedDataFileProtector : IFileProtector
    {
        private readonly JsonSerializer serializer;
        private readonly byte[] entropy;
        private readonly DataProtectionScope scope;

        public ProtectedDataFileProtector(JsonSerializer serializer, byte[] entropy, DataProtectionScope scope)
        {
            if (serializer == null) throw new ArgumentNullException(nameof(serializer));
            this.serializer = serializer;
            this.entropy = entropy;
            this.scope = scope;
        }

        public void ProtectFile(string filePath, string newFilePath = "")
        {
            byte[] data = ProtectedData.Protect(File.ReadAllBytes(filePath), entropy, scope);
            File.WriteAllBytes(string.IsNullOrEmpty(newFilePath) ? filePath : newFilePath, data);
        }

        public void UnprotectFile(string filePath, string newFilePath = "")
        {
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(filePath), entropy, scope);
            File.WriteAllBytes(string.IsNullOrEmpty(newFilePath) ? filePath : newFilePath, data);
        }

        public void SerializeAndProtect<T>(T entity, string filePath)
        {
            File.WriteAllBytes(filePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(serializer.Serialize(entity)), entropy, scope));
        }

        public T UnprotectAndDeserialize<T>(string filePath)
        {
            return serializer.Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(filePath), entropy, scope)));
        }

        public string GetHashOfFile(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
