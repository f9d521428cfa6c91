/*
 * Pairs an email address with a customer identifier.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Partner
{
    public class ProductLinkEmailBrief
    {
        public string EmailAddress { get; set; }
        public string CustomerId { get; set; }
    }
}
