using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers
{
    public static class CredentialsMapper
    {
        /// <summary>
        /// Builds agent login credentials from API input, wrapping the password in
        /// LannotoEncryptedString. A null input gives null.
        /// </summary>
        public static LoginCredentials ToLoginCredentials(this LoginCredentialsBrief loginCredentialsBrief)
        {
            if (loginCredentialsBrief == null)
            {
                return null;
            }
            return new LoginCredentials
            {
                Domain = loginCredentialsBrief.Domain,
                Username = loginCredentialsBrief.Username,
                Password = new LannotoEncryptedString(loginCredentialsBrief.Password)
            };
        }
    }
}
