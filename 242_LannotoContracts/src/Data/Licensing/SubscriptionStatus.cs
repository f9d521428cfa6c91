/*
 * Subscription states with Unknown at zero; carries no serialization attributes.
 */
namespace Lannoto.Contracts.Data.Licensing
{
    public enum SubscriptionStatus
    {
        Unknown,
        Active,
        Expired,
        OversubscribedWarning,
        OversubscribedError,
        Blacklisted
    }
}
