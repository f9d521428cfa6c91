/*
 * Response with a single settable Url string, built through the default constructor.
 */
namespace Lannoto.PortalModels.SubscriptionApi.CartFunction
{
    public class GetUpgradeLinksResponse
    {
        public string Url { get; set; }
    }
}
