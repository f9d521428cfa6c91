/*
 * Pairs a license's details with a renewal URL and a count of days to its expiry.
 */
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Data.Licensing
{
	public class LicenseWithExpiryIssues
	{
		public Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails LicenseDetails { get; set; }

		public string RenewalUrl { get; set; }

		/// <summary>
		/// A plain int, so nothing here stops it from being zero or negative.
		/// </summary>
		public int DaysToExpiry { get; set; }
	}
}
