/*
 * Copies a security challenge credentials DTO into the service worker's
 * SecurityChallengeCredentials object, field for field.
 */
using Lannoto.Contracts.Data.Security;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    /// <summary>
    /// Provides methods to map between DTO and service worker security challenge credential objects.
    /// </summary>
    public static class SecurityChallengeCredentialsMapper
    {
        /// <summary>
        /// No value is checked or transformed, including the flag that skips encryption key
        /// validation; a null brief throws NullReferenceException.
        /// </summary>
        public static SecurityChallengeCredentials ToSecurityChallengeCredentials(SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief)
        {
            return new SecurityChallengeCredentials
            {
                Domain = securityChallengeCredentialsBrief.Domain,
                Username = securityChallengeCredentialsBrief.Username,
                Password = securityChallengeCredentialsBrief.Password,

                EncryptionKey = securityChallengeCredentialsBrief.EncryptionKey,
                ForceSkipEncryptionKeyValidation = securityChallengeCredentialsBrief.ForceSkipEncryptionKeyValidation,
            };
        }
    }
}
