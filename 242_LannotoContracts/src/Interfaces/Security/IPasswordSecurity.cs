namespace Lannoto.Contracts.Interfaces.Security
{
    /// <summary>
    /// Password hashing and random secret generation.
    /// </summary>
    public interface IPasswordSecurity
    {
        /// <summary>
        /// Hashes the password given
        /// </summary>
        string HashPassword(string salt1, string salt2, string password);

        /// <summary>
        /// Hashes the password given
        /// </summary>
        string HashPassword(string salt, string password);

        /// <summary>
        /// Generates a new long random password
        /// </summary>
        string GenerateNewPassword(int length);

        /// <summary>
        /// Produces a random numeric string of the given length.
        /// </summary>
        string GenerateRandomNumber(int lenght);
    }
}
