/*
 * Encrypt takes a public key string and yields a HybridPayload; Decrypt takes that payload with a
 * private key string.
 */
using Lannoto.Common.Cryptography.Contracts.Data;

namespace Lannoto.Common.Cryptography.Contracts.Interfaces
{
    public interface IHybridCryptographyProvider
    {
        HybridPayload Encrypt(byte[] dataToEncrypt, string publicXmlString);
        byte[] Decrypt(HybridPayload hybridPayload, string privateXmlString);
    }
}
