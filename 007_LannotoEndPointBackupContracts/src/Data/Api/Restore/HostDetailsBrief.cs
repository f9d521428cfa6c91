/*
 * Identifies the host for a restore and checks that it has what a connection needs.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class HostDetailsBrief
	{
		public string ServerAddress { get; set; }

		public bool IsLocalAddress { get; set; }

		public LoginCredentialsBrief Credentials { get; set; }

		public bool IsValid()
		{
			// A local address needs only a non-blank ServerAddress; any credentials are ignored.
			if (this.IsLocalAddress == true)
			{
				return !string.IsNullOrWhiteSpace(ServerAddress);
			}
			else
			{
				// A remote host also needs non-null Credentials with a non-blank Username and
				// Password; Domain is not checked.
				return !string.IsNullOrWhiteSpace(ServerAddress)
					&& Credentials != null
					&& !string.IsNullOrWhiteSpace(Credentials.Username)
					&& !string.IsNullOrWhiteSpace(Credentials.Password);
			}
		}
	}
}
