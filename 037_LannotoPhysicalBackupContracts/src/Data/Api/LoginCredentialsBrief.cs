/*
 * Login credentials: a domain, user name and password, plus a flag to remember the login.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public class LoginCredentialsBrief
    {
        public string Domain { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool RememberMe { get; set; }
    }
}
