/*
 * Response whose single constructor takes the URL; Url stays publicly settable afterwards.
 */
namespace Lannoto.PortalModels.SubscriptionApi.CartFunction
{
    public class GetRenewalLinkResponse
    {
        public GetRenewalLinkResponse(string a_url)
        {
            Url = a_url;
        }

        public string Url { get; set; }
    }
}
