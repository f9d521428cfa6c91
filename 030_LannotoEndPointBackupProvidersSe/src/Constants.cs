/*
 * Shared constants for the security providers: the PBKDF2 iteration count and four byte arrays
 * named as peppers.
 */
namespace Lannoto.EndPointBackup.Providers.Security
{
    public static class Constants
    {
        /// <summary>
        /// Used by CreateEncryptionKey and as the Pbkdf2Hash default; stored hash strings record
        /// their own count, so changing this does not break verifying older ones.
        /// </summary>
        public const int EncryptionPasswordIterations = 100000;

        public static readonly byte[] JwtPepper = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public static readonly byte[] AgentPepper = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public static readonly byte[] ConfigPepper = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public static readonly byte[] MetadataPepper = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    }
}
