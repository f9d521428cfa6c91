using System.Security.Cryptography;
using System.Text;
using Lannoto.Common.Encryption;

namespace Lannoto.WindowsAgent.Common
{
    /// <summary>
    /// Hashes used to tell whether settings changed between two backups.
    /// </summary>
    public static class EncryptionHelpers
    {
        /// <summary>
        /// The AES-256 key that a backup encryption password gives, with the agent's pepper.
        /// </summary>
        public static EncryptionKey CreateEncryptionKey(string password)
        {
            return EncryptionKey.Create(EncryptionAlgorithm.Aes256, password, Contracts.Constants.EncryptionPepper, Contracts.Constants.EncryptionPasswordIterations);
        }

        /// <summary>
        /// MD5 of the UTF-8 text as 32 lowercase hex digits; only compared, never used for security.
        /// </summary>
        public static string GetMd5Hash(string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
