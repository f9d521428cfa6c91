/*
 * RSA key size used by the key records: 4096 bits, 512 bytes.
 */
namespace Lannoto.Providers.Scrambling
{
    public static class Defines
    {
        public const int RSAKeySizeBits = 4096;
        public const int RSAKeySizeBytes = RSAKeySizeBits / 8;
    }
}
