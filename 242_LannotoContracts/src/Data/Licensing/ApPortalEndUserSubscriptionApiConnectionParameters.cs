/*
 * A plain holder for the API key and base URL used to reach the subscription licenses API.
 */
namespace Lannoto.Contracts.Data.Licensing
{
	public class ApPortalEndUserSubscriptionApiConnectionParameters
	{
		public string SubscriptionLicensesApiKey { get; set; }
		public string SubscriptionLicensesBaseUrl { get; set; }
	}
}
