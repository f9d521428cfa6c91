using Lannoto.PhysicalBackup.Contracts;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class CredentialsMapper
    {
        /// <summary>
        /// Returns null for null input. The plain password is wrapped in LannotoEncryptedString
        /// before it goes on to the service.
        /// </summary>
        public static LoginCredentials ToLoginCredentials(this LoginCredentialsBrief loginCredentialsBrief)
        {
            if (loginCredentialsBrief == null)
            {
                return null;
            }

            return new LoginCredentials()
            {
                Domain = loginCredentialsBrief.Domain,
                Username = loginCredentialsBrief.Username,
                Password = new Contracts.Data.LannotoEncryptedString(loginCredentialsBrief.Password)
            };
        }
    }
}
