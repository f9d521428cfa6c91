namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    /// <summary>
    /// Members after Unknown are numbered 1 to 5 in declaration order.
    /// </summary>
    public enum JobStatus
    {
        Unknown = 0,
        Queued,
        InProgress,
        Success,
        Failed,
        Aborted,
        // Names the console mappers and the callback queue use for the same states.
        Waiting = Queued,
        Running = InProgress,
        Completed = Success,
        Cancelled = Aborted,
        Error = Failed,
        CompletedWithWarnings = 6
    }
}
