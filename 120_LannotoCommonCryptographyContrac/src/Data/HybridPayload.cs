/*
 * Carries three strings: the output of IHybridCryptographyProvider.Encrypt and the input of its
 * Decrypt.
 */
namespace Lannoto.Common.Cryptography.Contracts.Data
{
    public class HybridPayload
    {
        public string KeyCipherText { get; set; }
        public string IvCipherText { get; set; }
        public string CipherText { get; set; }
    }
}
