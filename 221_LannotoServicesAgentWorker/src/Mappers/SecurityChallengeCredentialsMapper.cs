/*
 * Copies the domain, username, password, encryption key and skip-validation flag from a security
 * challenge brief into a new SecurityChallengeCredentials object.
 */
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class SecurityChallengeCredentialsMapper
    {
        /// <summary>
        /// Called as an extension on the brief. A null brief throws NullReferenceException on the
        /// first property read.
        /// </summary>
        public static SecurityChallengeCredentials ToSecurityChallengeCredentials(this SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief)
        {
            return new SecurityChallengeCredentials
            {
                Domain = securityChallengeCredentialsBrief.Domain,
                Username = securityChallengeCredentialsBrief.Username,
                Password = securityChallengeCredentialsBrief.Password,
                EncryptionKey = securityChallengeCredentialsBrief.EncryptionKey,
                ForceSkipEncryptionKeyValidation = securityChallengeCredentialsBrief.ForceSkipEncryptionKeyValidation
            };
        }
    }
}
