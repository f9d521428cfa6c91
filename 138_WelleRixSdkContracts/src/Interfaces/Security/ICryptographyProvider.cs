/*
 * Declares RSA operations over RSACryptoServiceProvider: key generation, XML import and export of
 * keys, and encryption and decryption of bytes. A string Encrypt overload takes the key as XML
 * instead of a key object.
 */
using System.Security.Cryptography;

namespace WelleRix.Sdk.Contracts.Interfaces.Security
{
    public interface ICryptographyProvider
    {
        RSACryptoServiceProvider Generate();
        string GetPublicKeyXml(RSACryptoServiceProvider key);
        string Encrypt(string keyXml, string data);
        byte[] Encrypt(RSACryptoServiceProvider key, byte[] data);
        byte[] Decrypt(RSACryptoServiceProvider key, byte[] encryptedData);
        void FromXmlString(RSACryptoServiceProvider rsa, string xmlString);
        string ToXmlString(RSACryptoServiceProvider key, bool includePrivateParameters = false);
    }
}
