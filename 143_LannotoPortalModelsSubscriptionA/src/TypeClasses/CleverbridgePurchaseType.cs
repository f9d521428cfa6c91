/*
 * String constants for purchase types; Renewal's value is Renew, not its own name.
 */
namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    public class CleverbridgePurchaseType
    {
        public const string Renewal = "Renew";
        public const string Upgrade = "Upgrade";
        public const string TopUp = "TopUp";
    }
}
