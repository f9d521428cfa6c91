namespace Lannoto.Contracts.Data.Services
{
    /// <summary>
    /// Short is 0 and is the default. Custom and Sbl are separate members from the fixed lengths.
    /// </summary>
    public enum ServiceTimeoutType
    {
        Short,
        Medium,
        Long,
        Infinite,
        Custom,
        Sbl,
        OnConnect,
        // Appended for the callers that name them; client managers give them their custom timeouts.
        Extended,
        Default,
        FileCopy,
        // The backup agent's (259) config download.
        Control,
        // The older name of Long (217, 190).
        LongOperation = Long
    }
}
