/*
 * Builds the agent SecurityChallengeCredentials from either a user login or a posted security
 * challenge, copying domain, username and password as given. Only the challenge overload also
 * carries a key: the posted DecryptionKey is stored as EncryptionKey.
 */
using Lannoto.Contracts.Data.Security;
using agent = Lannoto.Contracts.Data.Security;
using rest = Lannoto.Services.Rest.Library.Interface.POST;

namespace Lannoto.Services.Rest.Library.Mappers
{
    public static class SecurityChallengeCredentialsMapper
    {
        /// <summary>
        /// The login form has no key, so EncryptionKey keeps its default here.
        /// </summary>
        public static agent.SecurityChallengeCredentials ToSecurityChallengeCredentials(this Lannoto.Contracts.Data.Rest.UserLoginCredentials userLoginCredentials)
        {
            var agentUserCredentials = new SecurityChallengeCredentials()
            {
                Domain = userLoginCredentials.Domain,
                Username = userLoginCredentials.Username,
                Password = userLoginCredentials.Password
            };

            return agentUserCredentials;
        }

        public static agent.SecurityChallengeCredentials ToSecurityChallengeCredentials(this rest.SecurityChallengeCredentials securityChallengeCredentials)
        {
            var agentUserCredentials = new SecurityChallengeCredentials()
            {
                Domain = securityChallengeCredentials.Domain,
                Username = securityChallengeCredentials.Username,
                Password = securityChallengeCredentials.Password,
                EncryptionKey = securityChallengeCredentials.DecryptionKey
            };

            return agentUserCredentials;
        }
    }   
}
