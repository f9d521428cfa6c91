/*
 * Hashes a password with one or two salts, and generates new passwords of a given length.
 */
using System;

namespace Lannoto.Contracts.Providers.Security
{
    public interface IPasswordSecurity
    {
        String HashPassword(String salt1, String salt2, String password);
        String HashPassword(String salt, String password);

        String GenerateNewPassword(Int32 length);
    }
}
