namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    /// <summary>
    /// Starts at 1; a default field holds 0, which names no status.
    /// </summary>
    public enum SubscriptionStatus
    {
        Active = 1,
        Expired = 2,
        OversubscribedWarning = 3,
        OversubscribedError = 4,
        Blacklisted = 5
    }
}
