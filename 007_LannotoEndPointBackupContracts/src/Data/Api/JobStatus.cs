namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    /// <summary>
    /// Unknown is first, so an unset value of 0 reads as Unknown.
    /// </summary>
    public enum JobStatus
    {
        Unknown,
        Queued,
        InProgress,
        Success,
        Failed,
        Aborted

    }
}
