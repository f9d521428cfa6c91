using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Data.Licensing
{
	/// <summary>
	/// DaysToExpiry can be zero or negative once expiry is reached.
	/// </summary>
	public class LicenseWithExpiryIssues
	{
		public LicenseDetails LicenseDetails { get; set; }

		public string RenewalUrl { get; set; }

		public int DaysToExpiry { get; set; }
	}
}
