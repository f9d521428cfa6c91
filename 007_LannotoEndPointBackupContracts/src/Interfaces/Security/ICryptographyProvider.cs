using Lannoto.Common.Encryption;
using Newtonsoft.Json;

namespace Lannoto.EndPointBackup.Contracts.Interfaces.Security
{
    /// <summary>
    /// Symmetric operations take an EncryptionKey. Data from the Protect family is bound to the
    /// machine key, so it can only be read back where the same key is available.
    /// </summary>
    public interface ICryptographyProvider
    {
        /// <summary>
        /// Sign some clear text with the same signing algorithm as encryptUsingHMAC, HMAC + SHA512,
        /// and base64 encode it
        /// </summary>
        /// <param name="clearText">The text to sign</param>
        /// <param name="signingKey">Signing key</param>
        /// <returns>Base64 encoded hash value</returns>
        string HmacSha512Sign(string clearText, string signingKey);

        #region Symmetric Encryption

        /// <summary>
        /// Generate the symmetric encryption parameters
        /// This can be reproduced later by reusing the resulting parameters structure
        /// </summary>
        /// <param name="encryptionKey">The key used to encrypt</param>
        /// <param name="randomSalt">Randomly salt</param>
        /// <returns>The generated symmetric encryption parameters structure</returns>
        ISymmetricParameters AesGenerateSymmetricParameters(string encryptionKey, bool randomSalt = false);


        #region Encrypt

        /// <summary>
        /// Encrypt some byte content using the AES algorithm
        /// </summary>
        /// <param name="byteContent">Content to encrypt</param>
        /// <param name="encryptionKey">Encryption key to use</param>
        /// <returns>Encrypted cypher text</returns>
        byte[] AesEncrypt(byte[] byteContent, EncryptionKey encryptionKey);

        /// <summary>
        /// Encrypt some text using the AES algorithm
        /// </summary>
        /// <param name="clearText">Text to encrypt</param>
        /// <param name="encryptionKey">Encryption key to use</param>        
        /// <returns>Encrypted cypher text</returns>
        string AesEncrypt(string clearText, EncryptionKey encryptionKey);

        #endregion

        #region Decrypt

        /// <summary>
        /// Decrypt some byte cypher text using the AES algorithm
        /// </summary>
        /// <param name="byteContent">Cypher text to decrypt</param>
        /// <param name="encryptionKey">Encryption key to use</param>
        /// <returns>Decrypted content</returns>
        byte[] AesDecrypt(byte[] byteContent, EncryptionKey encryptionKey);

        /// <summary>
        /// Decrypt some cypher text using the AES algorithm
        /// </summary>
        /// <param name="clearText">Cypher text to decrypt</param>
        /// <param name="encryptionKey">Encryption key to use</param> 
        /// <returns>Decrypted content</returns>
        string AesDecrypt(string clearText, EncryptionKey encryptionKey);

        #endregion

        #endregion

        #region Asymmetric Encryption

        /// <summary>
        /// Save and protect (encrypt) some private data at the specified path.
        /// This serializes and encrypts the data before writing it to file.
        /// (*) Uses 3DES with MachineKey.Protect
        /// </summary>
        /// <param name="path">The path to where the protected data should be saved</param>
        /// <param name="unprotectedData">The unprotected data</param>
        void SaveAndProtect(string path, object unprotectedData);

        /// <summary>
        /// Read and unprotect the private data at the specified path into type T.
        /// This reads the protected data from file, decrypts and deserializes it..
        /// (*) Uses 3DES with MachineKey.Unprotect
        /// </summary>
        /// <typeparam name="T">Unprotected type which will be returned</typeparam>
        /// <param name="path">Path where the protected data is located</param>
        /// <param name="serializerSettings">Serializer settings</param>
        /// <returns>The unprotected data, null if (path does not exist or ) the unprotect fails</returns>
        T ReadAndUnProtect<T>(string path, JsonSerializerSettings serializerSettings = null);

        /// <summary>
        /// Read and decrypt the string from the path.
        /// This reads a string that was encrypted with SaveAndProtect.
        /// (*) Uses 3DES with MachineKey.Unprotect
        /// </summary>
        /// <param name="filePath">Path to the protected data you wish to unprotect.</param>
        /// <returns>The decrypted string, null if the read fails (e.g. file does not exist)</returns>
        string ReadAndUnProtectData(string filePath);

        /// <summary>
        /// Protect the string using 3DES with MachineKey.Protect
        /// </summary>
        /// <param name="unprotectedString">The unprotected string you wish to protect with 3DES</param>
        /// <returns>The base64 encoded protected value</returns>
        string ProtectString(string unprotectedString);

        /// <summary>
        /// Unprotect the string using 3DES with MachineKey.Unprotect.
        /// </summary>
        /// <param name="protectedString">The protected string you wish to unprotect with 3DES, base64 encoded.</param>
        /// <returns>The unprotected value</returns>
        string UnProtectString(string protectedString);

        #endregion

        /// <summary>
        /// Make an encryption key with the specified password. 
        /// </summary>
        /// <param name="password">Raw password used to generate the key</param>
        /// <param name="salt">Salt used to steer key generation</param>
        EncryptionKey CreateEncryptionKey(string password, byte[] salt);


    }
}
