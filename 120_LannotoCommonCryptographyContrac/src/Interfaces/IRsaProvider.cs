/*
 * RSA contract built on key strings. GeneratePrivatePublicKeys yields a string that
 * GetPublicKeyFromPrivateXmlString takes, and ToXmlString and FromXmlString convert between such
 * strings and RSACryptoServiceProvider.
 */
using System.Security.Cryptography;

namespace Lannoto.Common.Cryptography.Contracts.Interfaces
{
    public interface IRsaProvider
    {        
        string GeneratePrivatePublicKeys();
        string GetPublicKeyFromPrivateXmlString(string privateXmlString);
        byte[] Encrypt(byte[] dataToEncrypt, string publicXmlString);
        byte[] Decrypt(byte[] dataToDecrypt, string privateXmlString);
        string ToXmlString(RSACryptoServiceProvider rsaCryptoServiceProvider, bool includePrivateParameters = false);
        RSACryptoServiceProvider FromXmlString(string xmlString);
    }
}
