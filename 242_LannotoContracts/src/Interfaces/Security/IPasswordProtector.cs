namespace Lannoto.Contracts.Interfaces.Security
{
    /// <summary>
    /// Password encryption that reports failure by its result and does not throw.
    /// </summary>
    public interface IPasswordProtector
    {
        /// <summary>
        ///     Encrypt the password
        /// </summary>
        /// <returns>the encrypted password, empty string if the operation fails</returns>
        string Encrypt(string clearText, string password);

        /// <summary>
        ///     Decrypt the password
        /// </summary>
        /// <returns>
        ///     False if the decyption failed
        /// </returns>
        bool Decrypt(string cipherText, string password, out string clearText);
    }
}
