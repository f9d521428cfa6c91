/*
 * Contract for symmetric encryption in two styles. GenerateSymmetricParameters turns a string into
 * a SymmetricParameters object, which the string and byte-array Encrypt and Decrypt overloads then
 * take. The last Encrypt and Decrypt pair skips that object and takes the padding mode, key size,
 * key and IV directly.
 */
using System.Security.Cryptography;
using System.Text;
using Lannoto.Common.Cryptography.Contracts.Data;

namespace Lannoto.Common.Cryptography.Contracts.Interfaces
{
    public interface IAesCryptographyProvider
    {
        /// <summary>
        /// Decrypting a result takes the same SymmetricParameters that produced it, since symmetric
        /// ciphers reuse one key and IV.
        /// </summary>
        SymmetricParameters GenerateSymmetricParameters(string encryptionKey);

        string Encrypt(string clearText,
            SymmetricParameters symmetricParameters,
            Encoding encoding = null);

        byte[] Encrypt(byte[] clearBytes,
            SymmetricParameters symmetricParameters);

        string Decrypt(string cipherText,
            SymmetricParameters symmetricParameters,
            Encoding encoding = null);

        byte[] Decrypt(byte[] cipherBytes,
            SymmetricParameters symmetricParameters);

        /// <param name="paddingMode">Type of padding mode</param>
        /// <param name="keySize">Key size</param>
        /// <param name="key">Key</param>
        /// <param name="iv">Initialization vector (IV)</param>
        byte[] Encrypt(byte[] dataToEncrypt,
            PaddingMode paddingMode,
            int keySize,
            byte[] key,
            byte[] iv);


        /// <param name="paddingMode">Padding mode type</param>
        /// <param name="keySize">Key size</param>
        /// <param name="key">Key</param>
        /// <param name="iv">Initialization vector (IV)</param>
        byte[] Decrypt(byte[] dataToDecrypt,
            PaddingMode paddingMode,
            int keySize,
            byte[] key,
            byte[] iv);
    }
}
