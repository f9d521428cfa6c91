/*
 * Declares Encrypt and Decrypt in two forms: byte arrays with an explicit key and IV, or bytes or
 * strings with a password. Only the password form has string overloads.
 */
namespace Lannoto.Contracts.Interfaces.Security
{
    public interface IEncryption
    {
        byte[] Encrypt(byte[] clearData, byte[] key, byte[] iv);
        byte[] Encrypt(byte[] clearData, string password);
        string Encrypt(string clearText, string password);

        byte[] Decrypt(byte[] cipherData, byte[] key, byte[] iv);
        string Decrypt(string cipherText, string password);
        byte[] Decrypt(byte[] cipherData, string password);
    }
}
