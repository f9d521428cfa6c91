/*
 * Encrypt and Decrypt come in matching overloads: raw key plus IV, password over bytes, and
 * password over strings.
 */
using System;

namespace Lannoto.Contracts.Providers.Security
{
    public interface IEncryption
    {
        byte[] Encrypt(byte[] clearData, byte[] key, byte[] iv);
        byte[] Encrypt(byte[] clearData, String password);
        string Encrypt(string clearText, String password);

        byte[] Decrypt(byte[] cipherData, byte[] key, byte[] iv);
        string Decrypt(string cipherText, String password);
        byte[] Decrypt(byte[] cipherData, String password);
    }
}
