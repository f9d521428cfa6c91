/*
 * Wraps RSACryptoServiceProvider to create keys, import and export them as XML, and encrypt and
 * decrypt with RSA. The string Encrypt overload turns the text into UTF-8 bytes, loads the key
 * from XML into a new provider and returns the ciphertext as Base64. The byte overloads work on a
 * key that is already loaded.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using WelleRix.Sdk.Contracts.Interfaces.Security;

namespace WelleRix.Sdk.Provider.Security
{
    public class CryptographyProvider : ICryptographyProvider
    {
        public RSACryptoServiceProvider Generate()
        {
            return new RSACryptoServiceProvider();
        }

        public string GetPublicKeyXml(RSACryptoServiceProvider key)
        {
            return ToXmlString(key, false);
        }

        public string Encrypt(string keyXml, string data)
        {
            var dataToEncrypt = Encoding.UTF8.GetBytes(data);

            var publicKeyvp = new RSACryptoServiceProvider();
            FromXmlString(publicKeyvp, keyXml);
            return Convert.ToBase64String(Encrypt(publicKeyvp, dataToEncrypt));
        }

        public byte[] Encrypt(RSACryptoServiceProvider key, byte[] data)
        {
            // Passing false selects PKCS#1 v1.5 padding, and Decrypt passes the same flag, so both
            // sides must agree on the padding.
            return key.Encrypt(data, false);
        }

        public byte[] Decrypt(RSACryptoServiceProvider key, byte[] encryptedData)
        {
            // A key loaded from public-only XML has no private parameters, so it is rejected
            // before any decryption is attempted.
            if(key.PublicOnly) throw new CryptographicUnexpectedOperationException();
            return key.Decrypt(encryptedData, false);
        }

        public void FromXmlString(RSACryptoServiceProvider rsa, string xmlString)
        {
            rsa.FromXmlString(xmlString);
        }

        public string ToXmlString(RSACryptoServiceProvider key, bool includePrivateParameters = false)
        {
            return key.ToXmlString(includePrivateParameters);
        }
    }
}
