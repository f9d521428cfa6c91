using Lannoto.Contracts.Data.Rest;
using sec = Lannoto.Contracts.Data.Security;

namespace Lannoto.Contracts.Mappers.Rest
{
    public static class SecurityChallengeCredentialsMapper
    {
        /// <summary>
        /// Takes a UserLoginCredentials, returning a new SecurityChallengeCredentials object with the passed in credentials
        /// </summary>
        public static sec.SecurityChallengeCredentials ToSecurityChallengeCredentials(this UserLoginCredentials userLoginCredentials)
        {
            // No encryption key is set here; only the other overload carries one.
            return new sec.SecurityChallengeCredentials
            {
                Domain = userLoginCredentials.Domain,
                Username = userLoginCredentials.Username,
                Password = userLoginCredentials.Password
            };
        }

        /// <summary>
        /// Takes a SecurityChallengeCredentials (REST) object, returning a SecurityChallengeCredentials (Contracts) with the passed in credentials
        /// and encryption key
        /// </summary>
        public static sec.SecurityChallengeCredentials ToSecurityChallengeCredentials(this SecurityChallengeCredentials securityChallengeCredentials)
        {
            // The REST DecryptionKey becomes the contracts EncryptionKey; the names differ but the
            // value is the same.
            return new sec.SecurityChallengeCredentials
            {
                Domain = securityChallengeCredentials.Domain,
                Username = securityChallengeCredentials.Username,
                Password = securityChallengeCredentials.Password,
                EncryptionKey = securityChallengeCredentials.DecryptionKey
            };
        }
    }
}
