/*
 * Login credentials as three strings: username, password and TOTP code.
 */
namespace WelleRix.Contracts.Dto.AuthenticationApi
{
    public class CredentialsBrief
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string TotpCode { get; set; }
    }
}
