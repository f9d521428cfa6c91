/*
 * Request pairing an agent id with a customer entity type; left unset, CustomerEntity reads as
 * Unk, value 0.
 */
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;

namespace Lannoto.PortalModels.SubscriptionApi.CartFunction
{
    public class GetBuyNowLinkRequest
    {
        public string AgentId { get; set; }

        public EnumCustomerEntityType CustomerEntity { get; set; }
    }
}
