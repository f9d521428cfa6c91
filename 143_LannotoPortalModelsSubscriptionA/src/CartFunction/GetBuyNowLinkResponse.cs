/*
 * Response carrying one URL, which its only constructor sets; the setter stays public.
 */
namespace Lannoto.PortalModels.SubscriptionApi.CartFunction
{
    public class GetBuyNowLinkResponse
    {
        public GetBuyNowLinkResponse(string a_Url)
        {
            Url = a_Url;
        }

        public string Url { get; set; }
    }
}
