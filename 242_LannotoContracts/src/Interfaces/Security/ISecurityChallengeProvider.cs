/*
 * Declares validation of SecurityChallengeCredentials with an encryption-key check flag, and
 * hashing and protecting the current user from domain, username and salt.
 */
using Lannoto.Contracts.Data.Security;

namespace Lannoto.Contracts.Interfaces.Security
{
    public interface ISecurityChallengeProvider
    {
        bool ValidateChallenge(SecurityChallengeCredentials credentials, bool validateEncryptionKey);

        void HashAndProtectCurrentUser(string domain, string username, string salt);
    }
}
