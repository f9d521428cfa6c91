/*
 * Handles RSA key pairs as XML strings in the RSAKeyValue layout and encrypts or decrypts short
 * byte arrays with them. ToXmlString and FromXmlString convert between an RSACryptoServiceProvider
 * and that XML by hand, and the other methods go through them, creating and disposing a provider
 * per call.
 */
using Lannoto.Common.Cryptography.Contracts.Interfaces;
using System;
using System.Security.Cryptography;
using System.Xml;

namespace Lannoto.Common.Cryptography.General
{
    public class RsaProvider : IRsaProvider
    {
        /// <summary>
        /// A new RSACryptoServiceProvider gets a fresh random key pair of the default size,
        /// exported here with its private parameters.
        /// </summary>
        public string
            GeneratePrivatePublicKeys() //will return XmlString with public and private (note public is subset of private)
        {
            using (RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider())
            {
                return this.ToXmlString(rsaCryptoServiceProvider, true);
            }
        }

        /// <summary>
        /// Round-trips through FromXmlString and exports without private parameters, leaving only
        /// Modulus and Exponent.
        /// </summary>
        public string GetPublicKeyFromPrivateXmlString(string privateXmlString)
        {
            using (var rsaCryptoServiceProvider = this.FromXmlString(privateXmlString))
            {
                return this.ToXmlString(rsaCryptoServiceProvider, false);
            }
        }

        /// <summary>
        /// false selects PKCS#1 v1.5 padding, which caps the input at the modulus length minus 11
        /// bytes (117 for a 1024-bit key), so a 32-byte AES key fits; the output is as long as the
        /// modulus.
        /// </summary>
        public byte[] Encrypt(byte[] dataToEncrypt, string publicXmlString)
        {
            using (var rsa = this.FromXmlString(publicXmlString))
            {
                return rsa.Encrypt(dataToEncrypt, false);
            }
        }

        /// <summary>
        /// Needs the private parameters in the XML, and the padding flag must match Encrypt; a
        /// public-only string makes Decrypt throw.
        /// </summary>
        public byte[] Decrypt(byte[] dataToDecrypt, string privateXmlString)
        {
            using (var rsa = this.FromXmlString(privateXmlString))
            {
                return rsa.Decrypt(dataToDecrypt, false);
            }
        }

        public string ToXmlString(RSACryptoServiceProvider rsaCryptoServiceProvider,
            bool includePrivateParameters = false)
        {
            // ExportParameters(false) leaves P, Q, DP, DQ, InverseQ and D null, which is why they
            // are only read in the private branch; asking for private parameters from a
            // public-only key throws here.
            RSAParameters parameters = rsaCryptoServiceProvider.ExportParameters(includePrivateParameters);
            var modulus = Convert.ToBase64String(parameters.Modulus);
            var exponent = Convert.ToBase64String(parameters.Exponent);

            if (includePrivateParameters)
            {
                // Public key & Private key
                var p = Convert.ToBase64String(parameters.P);
                var q = Convert.ToBase64String(parameters.Q);
                var dp = Convert.ToBase64String(parameters.DP);
                var dq = Convert.ToBase64String(parameters.DQ);
                var inverseQ = Convert.ToBase64String(parameters.InverseQ);
                var d = Convert.ToBase64String(parameters.D);

                return $"<RSAKeyValue><Modulus>{modulus}</Modulus><Exponent>{exponent}</Exponent><P>{p}</P><Q>{q}</Q><DP>{dp}</DP><DQ>{dq}</DQ><InverseQ>{inverseQ}</InverseQ><D>{d}</D></RSAKeyValue>";
            }

            // Public key only
            return $"<RSAKeyValue><Modulus>{modulus}</Modulus><Exponent>{exponent}</Exponent></RSAKeyValue>";
        }


        /// <summary>
        /// The caller owns and must dispose the returned provider. Child elements are matched by
        /// name in any order and unknown ones are ignored; if only Modulus and Exponent are
        /// present, the result is a public-only key.
        /// </summary>
        public RSACryptoServiceProvider FromXmlString(string xmlString)
        {
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
            RSAParameters parameters = new RSAParameters();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);

            if (xmlDoc.DocumentElement.Name.Equals("RSAKeyValue"))
            {
                foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "Modulus": parameters.Modulus = Convert.FromBase64String(node.InnerText); break;
                        case "Exponent": parameters.Exponent = Convert.FromBase64String(node.InnerText); break;
                        case "P": parameters.P = Convert.FromBase64String(node.InnerText); break;
                        case "Q": parameters.Q = Convert.FromBase64String(node.InnerText); break;
                        case "DP": parameters.DP = Convert.FromBase64String(node.InnerText); break;
                        case "DQ": parameters.DQ = Convert.FromBase64String(node.InnerText); break;
                        case "InverseQ": parameters.InverseQ = Convert.FromBase64String(node.InnerText); break;
                        case "D": parameters.D = Convert.FromBase64String(node.InnerText); break;
                    }
                }
            }
            else
            {
                // Disposed here because the caller never receives the provider when the root
                // element is wrong.
                rsaCryptoServiceProvider.Dispose();
                throw new Exception("Invalid RSA Xml String");
            }

            rsaCryptoServiceProvider.ImportParameters(parameters);
            return rsaCryptoServiceProvider;
        }
    }
}
