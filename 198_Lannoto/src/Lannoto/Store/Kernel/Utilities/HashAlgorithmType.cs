/*
 * Enumerates three hash algorithms by name: SHA-256, MD5 and SHA-1.
 */
namespace Lannoto.Store.Kernel.Utilities
{
    public enum HashAlgorithmType
    {
        SHA256,
        MD5,
        SHA1
    }
}
