namespace Lannoto.PhysicalBackup.Contracts.Interfaces.Security
{
    /// <summary>
    /// Contract for signing, AES encryption and on-disk protection; callers depend only on these
    /// signatures, so every implementation must keep encrypt and decrypt pairs symmetric.
    /// </summary>
    public interface ICryptographyProvider
    {
        /// <summary>
        /// This is an HMAC that results in a 512 bit signing HMAC based on the input parameters
        /// signingKey must be unique per call site to protect from multi-usage replay attacks
        /// https://en.wikipedia.org/wiki/HMAC
        /// </summary>
        /// <param name="clearText">Clear text to be signed</param>
        /// <param name="signingKey">Key to be used to generate unique HMAC</param>
        string HmacSha512Sign(string clearText, string signingKey);
        /// <summary>
        /// With randomSalt true, each call yields different parameters, so data can only be
        /// decrypted with the same returned parameters.
        /// </summary>
        ISymmetricParameters AesGenerateSymmetricParameters(string encryptionKey, bool randomSalt = false);
        byte[] AesEncrypt(byte[] byteContent, ISymmetricParameters symmetricParameters);
        string AesEncrypt(string clearText, ISymmetricParameters symmetricParameters);
        byte[] AesDecrypt(byte[] byteContent, ISymmetricParameters symmetricParameters);
        string AesDecrypt(string clearText, ISymmetricParameters symmetricParameters);
        /// <summary>
        /// Data written here is meant to be read back only through ReadAndUnProtect with a matching
        /// type.
        /// </summary>
        void SaveAndProtect(string path, object unprotectedData);
        T ReadAndUnProtect<T>(string path);
        /// <summary>
        /// Output is only meant for UnProtectString.
        /// </summary>
        string ProtectString(string unprotectedString);
        string UnProtectString(string protectedString);
    }
}
