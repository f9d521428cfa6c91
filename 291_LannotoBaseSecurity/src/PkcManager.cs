using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lannoto.Base.IO;

namespace Lannoto.Base.Security
{
    /// <summary>
    ///     Helper to manage encrypting, decrypting and signing functions.
    /// </summary>
    public static class PkcManager
    {
        #region Constants, static readonly and static variables

        /// <summary>
        ///     Needed for DPAPI to protect the data.
        /// </summary>
        /// <remarks>
        ///     Just a salt but actually used as entropy.
        /// </remarks>
        private static readonly byte[] EntropyKey = Encoding.ASCII.GetBytes("ENTROPY_PLACEHOLDER");

        private const string SigningAlgorithm = "SHA1";
        private static SHA1Managed PkcSigner = new SHA1Managed();
        private static readonly DataProtector DataProtector = new DataProtector();

        #endregion Constants, static readonly and static variables
        
        #region Key generation

        /// <summary>
        ///     Generates a 1024 (the default) key pair consisting of a public and a private key
        ///     The non-portable form can be provided by invoking ToXmlString(false)
        ///     whereas the portable form must be generated through the ExportParameters call.
        /// </summary>
        /// <returns>RSAKeyPair that contains the public and the private key</returns>
        public static RSACryptoServiceProvider Generate()
        {
            return new RSACryptoServiceProvider();
        }

        #endregion Key gneration

        #region Encryption

        /// <summary>
        ///     RSA encryption data
        /// </summary>
        /// <param name="keyXml"></param>
        /// <param name="data">data being encrypted</param>
        /// <returns>encrypted data</returns>
        public static byte[] Encrypt(string keyXml, byte[] data)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.FromXmlString(keyXml);
            return Encrypt(rsaKey, data);
        }

        /// <summary>
        ///     RSA encryption data
        /// </summary>
        /// <param name="keyParameters"></param>
        /// <param name="data">data being encrypted</param>
        /// <returns>encrypted data</returns>
        public static byte[] Encrypt(RSAParameters keyParameters, byte[] data)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.ImportParameters(keyParameters);
            return Encrypt(rsaKey, data);
        }

        /// <summary>
        ///     RSA encryption data
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data">data being encrypted</param>
        /// <returns>encrypted data</returns>
        public static byte[] Encrypt(RSACryptoServiceProvider key, byte[] data)
        {
            return key.Encrypt(data, false);
        }

        /// <summary>
        ///     Protects the RSACryptoServiceProvider keypair
        /// </summary>
        /// <param name="key">key pair to protect, as obtained from Generate</param>
        /// <returns>base64 encrypted string which can be used with the Unprotect function</returns>
        public static string Protect(RSACryptoServiceProvider key)
        {
            return DataProtector.ProtectData(key.ToXmlString(true), EntropyKey, true);
        }

        /// <summary>
        ///     Protects the RSACryptoServiceProvider keypair
        /// </summary>
        /// <param name="keyParameters">key pair to protect, as obtained from ExportParameters()</param>
        /// <returns>
        ///     base64 encrypted string which can be used with the Unprotect function;
        ///     store it in a file such as privatekey.info
        /// </returns>
        public static string Protect(RSAParameters keyParameters)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.ImportParameters(keyParameters);
            return DataProtector.ProtectData(rsaKey.ToXmlString(true), EntropyKey, true);
        }

        /// <summary>
        ///     Protects the RSA key that is in xml format
        /// </summary>
        /// <param name="keyXml">key pair to protect, as obtained from RSAKeyPair.ToXmlString(true) for the private key</param>
        /// <returns>
        ///     base64 encrypted string which can be used with the Unprotect function;
        ///     store it in a file such as privatekey.info
        /// </returns>
        public static string Protect(string keyXml)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.FromXmlString(keyXml);
            return DataProtector.ProtectData(rsaKey.ToXmlString(true), EntropyKey, true);
        }

        /// <summary>
        ///     Unprotects the previously encrypted string and returns a RSAKeyPair from the data
        /// </summary>
        /// <param name="protectedKey">the key blob to decrypt</param>
        /// <returns>RSAKeyPair</returns>
        public static RSACryptoServiceProvider Unprotect(string protectedKey)
        {
            var keyXml = DataProtector.UnprotectData(protectedKey, EntropyKey, true);
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.FromXmlString(keyXml);
            return rsaKey;
        }

        /// <summary>
        ///     Encrypts the provided RSAKeyPair
        /// </summary>
        /// <param name="pki">RSAKeyPair to encrypt</param>
        /// <param name="filePath">full path to file where the encrypted key will be saved</param>
        public static void ProtectAndSave(RSACryptoServiceProvider pki, string filePath)
        {
            var protectedKey = DataProtector.ProtectData(pki.ToXmlString(true), EntropyKey, true);
            TextWriter.WriteAllText(filePath, protectedKey);
        }

        /// <summary>
        ///     Loads a RSAKeyPair from file and decrypts it
        /// </summary>
        /// <param name="filePath">full path to file where the encrypted key is stored</param>
        /// <returns>RSAKeyPair</returns>
        public static RSACryptoServiceProvider LoadAndUnprotect(string filePath)
        {
            var keyRaw = TextWriter.ReadAllText(filePath);
            var keyXml = DataProtector.UnprotectData(keyRaw, EntropyKey, true);
            var key = new RSACryptoServiceProvider();
            key.FromXmlString(keyXml);
            return key;
        }

        #endregion Encryption

        #region Decryption

        /// <summary>
        ///     RSA decryption data
        /// </summary>
        /// <param name="key"></param>
        /// <param name="encryptedData">data being decrypted</param>
        /// <returns>decrypted data</returns>
        public static byte[] Decrypt(RSACryptoServiceProvider key, byte[] encryptedData)
        {
            if (key.PublicOnly)
            {
                throw new CryptographicUnexpectedOperationException("ALTERR_PKCMANAGER_001");
            }

            return key.Decrypt(encryptedData, false);
        }

        /// <summary>
        ///     RSA decryption data
        /// </summary>
        /// <param name="keyParameters"></param>
        /// <param name="encryptedData">data being decrypted</param>
        /// <returns>decrypted data</returns>
        public static byte[] Decrypt(RSAParameters keyParameters, byte[] encryptedData)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.ImportParameters(keyParameters);
            return Decrypt(rsaKey, encryptedData);
        }

        public static string DecryptFromBase64(string privateKeyPath, string value)
        {
            using (var rsa = LoadAndUnprotect(privateKeyPath))
            {
                var content = Convert.FromBase64String(value);
                var result1 = rsa.Decrypt(content, false);
                var result = Encoding.UTF8.GetString(result1);
                return result;
            }

        }

        /// <summary>
        ///     RSA decryption data
        /// </summary>
        /// <param name="keyXml"></param>
        /// <param name="encryptedData">data being decrypted</param>
        /// <returns>decrypted data</returns>
        public static byte[] Decrypt(string keyXml, byte[] encryptedData)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.FromXmlString(keyXml);
            return Decrypt(rsaKey, encryptedData);
        }

        #endregion Decryption

        #region Signing

        /// <summary>
        ///     Signs the data contained in the byte array
        /// </summary>
        /// <param name="key">key used to perform signing</param>
        /// <param name="data">data to sign</param>
        /// <returns>signature for the data</returns>
        public static byte[] SignData(RSACryptoServiceProvider key, byte[] data)
        {
            if (key.PublicOnly)
            {
                throw new CryptographicUnexpectedOperationException("ALTERR_PKCMANAGER_002");
            }

            var signatureOID = CryptoConfig.MapNameToOID(SigningAlgorithm);
            return key.SignData(data, signatureOID);
        }

        /// <summary>
        ///     Signs the data contained in the byte array
        /// </summary>
        /// <param name="keyParameters">key used to perform signing</param>
        /// <param name="data">data to sign</param>
        /// <returns>signature for the data</returns>
        public static byte[] SignData(RSAParameters keyParameters, byte[] data)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.ImportParameters(keyParameters);
            return SignData(rsaKey, data);
        }

        /// <summary>
        ///     Signs the data contained in the byte array
        /// </summary>
        /// <param name="keyXml">key in xml format</param>
        /// <param name="data">data to sign</param>
        /// <returns>signature for the data</returns>
        public static byte[] SignData(string keyXml, byte[] data)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.FromXmlString(keyXml);
            return SignData(rsaKey, data);
        }

        /// <summary>
        ///     Verifies the data contained in the data byte array using the provided signature
        ///     signature and key pair.
        /// </summary>
        /// <param name="key">key used to perform verification</param>
        /// <param name="data">data to verify</param>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static bool VerifyData(RSACryptoServiceProvider key, byte[] data, byte[] signature)
        {
            var signatureOID = CryptoConfig.MapNameToOID(SigningAlgorithm);
            return key.VerifyData(data, signatureOID, signature);
        }

        /// <summary>
        ///     Verifies the data contained in the data byte array using the provided signature
        ///     signature and key pair.
        /// </summary>
        /// <param name="keyParameters">key used to perform verification</param>
        /// <param name="data">data to verify</param>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static bool VerifyData(RSAParameters keyParameters, byte[] data, byte[] signature)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.ImportParameters(keyParameters);
            return VerifyData(rsaKey, data, signature);
        }

        /// <summary>
        ///     Verifies the data contained in the data byte array using the provided signature
        ///     signature and key pair.
        /// </summary>
        /// <param name="keyXml">key used to perform verification (in xml format)</param>
        /// <param name="data">data to verify</param>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static bool VerifyData(string keyXml, byte[] data, byte[] signature)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.FromXmlString(keyXml);
            return VerifyData(rsaKey, data, signature);
        }

        #endregion Signing

        #region Signing with digital certificate

        /// <summary>
        ///     Signs the sha-1 hash of the data contained in the byte array
        /// </summary>
        /// <param name="key">key used to perform signing</param>
        /// <param name="data">data to sign</param>
        /// <returns>signature for the data</returns>
        public static byte[] SignHash(RSACryptoServiceProvider key, byte[] data)
        {
            if (key.PublicOnly)
            {
                throw new CryptographicUnexpectedOperationException("ALTERR_PKCMANAGER_003");
            }

            byte[] dataHash;
            lock (PkcSigner)
            {
                dataHash = PkcSigner.ComputeHash(data);
            }
            var signatureOID = CryptoConfig.MapNameToOID(SigningAlgorithm);
            var hashSignature = key.SignHash(dataHash, signatureOID);
            return hashSignature;
        }

        /// <summary>
        ///     Signs the sha-1 hash of the data contained in the byte array
        /// </summary>
        /// <param name="keyParameters">key used to perform signing</param>
        /// <param name="data">data to sign</param>
        /// <returns>signature for the data</returns>
        public static byte[] SignHash(RSAParameters keyParameters, byte[] data)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.ImportParameters(keyParameters);
            return SignHash(rsaKey, data);
        }

        /// <summary>
        ///     Signs the sha-1 hash of the data contained in the byte array
        /// </summary>
        /// <param name="keyXml">key in xml format</param>
        /// <param name="data">data to sign</param>
        /// <returns>signature for the data</returns>
        public static byte[] SignHash(string keyXml, byte[] data)
        {
            var rsaKey = new RSACryptoServiceProvider();
            rsaKey.FromXmlString(keyXml);
            return SignHash(rsaKey, data);
        }

        /// <summary>
        ///     Signs the sha-1 hash of the data contained in the byte array
        /// </summary>
        /// <param name="certSubject">Certificate / Distinguished Name</param>
        /// <param name="storeName"></param>
        /// <param name="storeLocation"></param>
        /// <param name="data">data to sign</param>
        /// <returns>signature for the data</returns>
        public static byte[] SignHash(byte[] data, string certSubject, StoreName storeName,
            StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);

            store.Open(OpenFlags.ReadOnly);

            var certCollection = store.Certificates;

            var enumerator = certCollection.GetEnumerator();

            while (enumerator.MoveNext())
            {
                var cert2 = enumerator.Current;

                if (!cert2.Subject.Contains(certSubject))
                {
                    continue;
                }

                var privateKey = (RSACryptoServiceProvider)cert2.PrivateKey;

                return SignHash(privateKey, data);
            }

            throw new Exception("ALTERR_PKCMANAGER_004");
        }

        /// <summary>
        ///     Verifies the sha-1 hash of the data contained in the byte array
        /// </summary>
        /// <param name="key">key used to perform verification</param>
        /// <param name="data">data to verify</param>
        /// <param name="signature"></param>
        /// <returns>true if the signature matches the data</returns>
        public static bool VerifyHash(RSACryptoServiceProvider key, byte[] data, byte[] signature)
        {
            byte[] dataHash;
            lock (PkcSigner)
            {
                dataHash = PkcSigner.ComputeHash(data);
            }
            var signatureOID = CryptoConfig.MapNameToOID(SigningAlgorithm);
            var status = key.VerifyHash(dataHash, signatureOID, signature);
            return status;
        }

        /// <summary>
        ///     Verifies the sha-1 hash of the data contained in the byte array
        /// </summary>
        /// <param name="data"></param>
        /// <param name="signature"></param>
        /// <param name="certSubject">Certificate / Distinguished Name</param>
        /// <param name="storeName"></param>
        /// <param name="storeLocation"></param>
        /// <returns></returns>
        public static bool VerifyHash(byte[] data, byte[] signature, string certSubject, StoreName storeName,
            StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);

            store.Open(OpenFlags.ReadOnly);

            var certCollection = store.Certificates;

            var enumerator = certCollection.GetEnumerator();

            while (enumerator.MoveNext())
            {
                var cert2 = enumerator.Current;

                if (!cert2.Subject.Contains(certSubject))
                {
                    continue;
                }

                var publicKey = (RSACryptoServiceProvider)cert2.PublicKey.Key;

                return VerifyHash(publicKey, data, signature);
            }

            throw new Exception("ALTERR_PKCMANAGER_005");
        }

        #endregion Signing with digital certificate

        #region Helpers

        /// <summary>
        ///     Returns the public key portion of the key pair
        /// </summary>
        /// <param name="key"></param>
        /// <returns>RSAKeyPair</returns>
        public static RSACryptoServiceProvider GetPublicKey(RSACryptoServiceProvider key)
        {
            var publicKey = new RSACryptoServiceProvider();
            var publicKeyXml = key.ToXmlString(false);
            publicKey.FromXmlString(publicKeyXml);
            return publicKey;
        }

        /// <summary>
        ///     Returns the public key portion of the key pair
        /// </summary>
        /// <param name="key"></param>
        /// <returns>string containing the xml representation of the public key</returns>
        public static string GetPublicKeyXml(RSACryptoServiceProvider key)
        {
            return key.ToXmlString(false);
        }

        /// <summary>
        ///     Gets a X509 certificate
        /// </summary>
        /// <param name="certificateName"></param>
        /// <param name="storeName"></param>
        /// <param name="storeLocation"></param>
        /// <returns></returns>
        public static System.Security.Cryptography.X509Certificates.X509Certificate GetCertificate(
            string certificateName, StoreName storeName, StoreLocation storeLocation)
        {
            var x509Store = new X509Store(storeName, storeLocation);

            x509Store.Open(OpenFlags.ReadOnly);

            var certCollection = x509Store.Certificates;

            var enumerator = certCollection.GetEnumerator();

            while (enumerator.MoveNext())
            {
                var cert2 = enumerator.Current;

                if (!cert2.Subject.Contains(certificateName))
                {
                    continue;
                }

                return cert2;
            }

            throw new Exception("ALTERR_PKCMANAGER_006");
        }

        #endregion Helpers

        #region Hashing

        /// <summary>
        ///     Signs a plain text string using the Hmac Sha512 protocol
        /// </summary>
        /// <param name="clearText"></param>
        /// <param name="signingKey"></param>
        /// <returns></returns>
        public static string HmacSha512Sign(string clearText, string signingKey)
        {
            try
            {
                var hashHMAC = new HMACSHA512(Encoding.Unicode.GetBytes(signingKey));
                var byteContent = Encoding.Unicode.GetBytes(clearText);

                return Convert.ToBase64String(hashHMAC.ComputeHash(byteContent));
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_001", ex);
            }
        }

        #endregion Hashing

        #region AES

        /// <summary>
        ///     Encrypts a byte array of plain text using the AesCryptoProvider
        /// </summary>
        /// <param name="byteContent"></param>
        /// <param name="symmetricParameters"></param>
        /// <returns></returns>

        public static byte[] AesEncrypt(byte[] byteContent,
            Contracts.Interfaces.JsonWebToken.ISymmetricParameters symmetricParameters)
        {
            try
            {
                byte[] encrypted;
                using (var msEncrypt = new System.IO.MemoryStream())
                {
                    using (var aesAlg = new AesCryptoServiceProvider())
                    {
                        using (var encryptor = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(
                            symmetricParameters.Key, symmetricParameters.InitializationVector), CryptoStreamMode.Write))
                        {
                            encryptor.Write(byteContent, 0, byteContent.Length);
                            encryptor.Close();
                        }

                        encrypted = msEncrypt.ToArray();
                    }
                }

                return encrypted;
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_003", ex);
            }
        }

        /// <summary>
        ///     Encrypts a plain text string using the AesCryptoProvider
        /// </summary>
        /// <param name="clearText"></param>
        /// <param name="symmetricParameters"></param>
        /// <returns></returns>
        
        public static string AesEncrypt(string clearText,
            Contracts.Interfaces.JsonWebToken.ISymmetricParameters symmetricParameters)
        {
            try
            {
                return Convert.ToBase64String(AesEncrypt(Encoding.Unicode.GetBytes(clearText), symmetricParameters));
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_003", ex);
            }
        }

        /// <summary>
        ///     Decrypts a byte array of encrypted content using the AesCryptoProvider
        /// </summary>
        /// <param name="byteContent"></param>
        /// <param name="symmetricParameters"></param>
        /// <returns></returns>
        public static byte[] AesDecrypt(byte[] byteContent,
            Contracts.Interfaces.JsonWebToken.ISymmetricParameters symmetricParameters)
        {
            try
            {
                byte[] decrypted;
                using (var msDecrypt = new System.IO.MemoryStream())
                {
                    using (var aesAlg = new AesCryptoServiceProvider())
                    {
                        using (var decryptor = new CryptoStream(msDecrypt, aesAlg.CreateDecryptor(
                            symmetricParameters.Key, symmetricParameters.InitializationVector), CryptoStreamMode.Write))
                        {
                            decryptor.Write(byteContent, 0, byteContent.Length);
                            decryptor.Close();
                        }

                        decrypted = msDecrypt.ToArray();
                    }
                }

                return decrypted;
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_004", ex);
            }
        }

        /// <summary>
        ///     Decrypts an encrypted string using the AesCryptoProvider
        /// </summary>
        /// <param name="clearText"></param>
        /// <param name="symmetricParameters"></param>
        /// <returns></returns>
        
        public static string AesDecrypt(string clearText,
            Contracts.Interfaces.JsonWebToken.ISymmetricParameters symmetricParameters)
        {
            try
            {
                var byteContent = Convert.FromBase64String(clearText);
                return Encoding.Unicode.GetString(AesDecrypt(byteContent, symmetricParameters));
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_005", ex);
            }
        }

        /// <summary>
        ///     Retreives the current generated symmetricParameters from the the secrets
        /// </summary>
        /// <param name="encryptionKey"></param>
        /// <param name="randomSalt"></param>
        /// <returns></returns>
        
        public static Contracts.Interfaces.JsonWebToken.ISymmetricParameters AesGenerateSymmetricParameters(
            string encryptionKey, bool randomSalt = false)
        {
            try
            {
                byte[] salt;

                if (!randomSalt)
                {
                    salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
                }
                else
                {
                    salt = GenerateRandomSaltBytes();
                }

                var derivedBytes = new Rfc2898DeriveBytes(encryptionKey, salt);

                using (var aesAlg = new AesCryptoServiceProvider())
                {
                    return new Contracts.Data.Cryptography.SymmetricParameters(
                        derivedBytes.GetBytes(aesAlg.BlockSize / 8),
                        derivedBytes.GetBytes(aesAlg.KeySize / 8));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("INTERR_CRYPTOPROVIDER_002", ex);
            }
        }

        /// <summary>
        ///     Generates a cryptographically secure random salt (24 bytes by default) for use in cryptographic operations together with
        ///     the AES crypto generator.
        /// </summary>
        /// <returns>The random salt bytes.</returns>
        public static byte[] GenerateRandomSaltBytes(int size = 24)
        {
            var rngCryptoServiceProvider = new RNGCryptoServiceProvider();
            var randomSalt = new byte[size];
            rngCryptoServiceProvider.GetBytes(randomSalt);

            return randomSalt;
        }

        /// <summary>
        ///     Generates a cryptographically secure random salt string (24 bytes by default) for use in cryptographic operations together with
        ///     the AES crypto generator.
        /// </summary>
        /// <returns>The salt encoded as a base64 string.</returns>
        public static string GenerateRandomSaltString(int size = 24)
        {
            return Convert.ToBase64String(GenerateRandomSaltBytes(size));
        }

        #endregion AES
    }
}
