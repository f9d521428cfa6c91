/*
 * Builds a signature from an object key and a data hash, and checks one. When verifying, the hash
 * is optional.
 */
namespace Lannoto.Store.Foundation.Contracts.Integrity
{
    public interface IObjectSignatureProvider
    {
        byte[] GetSignature(string objectKey, byte[] objectDataHash);
        void VerifySignature(byte[] signature, string objectKey, byte[] objectDataHash = null);
    }
}
