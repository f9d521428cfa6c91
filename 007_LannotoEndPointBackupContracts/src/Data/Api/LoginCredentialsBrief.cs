/*
 * Holds domain, user name and password for a login, plus a remember-me choice.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
	public class LoginCredentialsBrief
	{
		public string Domain { get; set; }

		public string Username { get; set; }

		public string Password { get; set; }

		public bool RememberMe { get; set; }
	}
}
