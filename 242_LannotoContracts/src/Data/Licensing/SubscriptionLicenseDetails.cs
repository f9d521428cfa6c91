/*
 * A plain holder for a license key, a technical contact email and a default-license flag.
 */
namespace Lannoto.Contracts.Data.Licensing
{
	public class SubscriptionLicenseDetails
	{
		public string LicenseKey { get; set; }
		public string TechnicalContactEmail { get; set; }
		public bool IsDefaultLicense { get; set; }
	}
}
