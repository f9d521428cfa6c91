/*
 * Contract returning bytes for a given keySize and iterations count.
 */
namespace Lannoto.Common.Cryptography.Contracts.Interfaces
{
    public interface ISecurityProvider
    {
        byte[] GenerateRandomBytes(int keySize, int iterations);
    }
}
