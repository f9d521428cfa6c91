/*
 * Encrypt and decrypt contract with no key or parameters, offering string overloads with an
 * optional Encoding and byte-array overloads.
 */
using System.Text;

namespace Lannoto.Common.Cryptography.Contracts.Interfaces
{
    public interface IMachineCryptographyProvider
    {
        string Encrypt(string clearText, Encoding encoding = null);

        byte[] Encrypt(byte[] clearBytes);

        string Decrypt(string cipherText, Encoding encoding = null);

        byte[] Decrypt(byte[] cipherBytes);
    }
}
