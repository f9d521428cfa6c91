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
        Blacklisted = 5,
        // Appended for the licensing provider (210), which names them.
        OverSubscribed = 6,
        TemporarilyAccessible = 7,
        Disabled = 8,
        // Appended for the profile migration (156), which names them.
        SuspendedDueToGracePeriodExceeded = 9,
        SubscriptionNotFound = 10,
        SubscriptionCanceled = 11
    }
}
