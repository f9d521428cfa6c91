namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
    /// <summary>
    /// Not a data contract; Unknown is 0.
    /// </summary>
    public enum SubscriptionStatus
    {
        Unknown = 0,
        Active = 1,
        Expired = 2,
        OversubscribedWarning = 3,
        OversubscribedError = 4,
        Blacklisted = 5,
        InActive,
        NoSubscription,
        SubscriptionOverDue,
        LicenseNotLinkedToSubscription,
        EndOfSubscriptionFinalRenewal,
        // Appended for the licensing provider (210), which names them.
        OverSubscribed,
        TemporarilyAccessible,
        Disabled,
        // Appended for the profile migration (156), which names them.
        NotApplicable,
        SuspendedDueToGracePeriodExceeded,
        SubscriptionNotFound,
        SubscriptionCanceled,
        // Appended for the engine (221), which names them.
        ForceExpire = 18,
        Invalidated = 19,
        Overuse = 20,
        AutomaticallyCanceledRequiresAction = 21
    }
}
