namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    /// <summary>
    /// State reported by PollVerificationReady while a verification job started by
    /// PerformVerification is tracked.
    /// </summary>
    public enum VerificationStatus
    {
        VerificationPending,
        VerificationPostponed,
        VerificationNotRequired,
        VerificationSucceeded,
        VerificationFailed,
        // Set by the WAN proxy (222) before the server reports a state.
        Unknown
    }
}
