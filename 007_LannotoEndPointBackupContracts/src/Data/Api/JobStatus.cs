/*
 * Six distinct job states, Unknown through Aborted, with values zero to five; every later name is
 * an alias of one of those six values.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    public enum JobStatus
    {
        Unknown,
        Queued,
        InProgress,
        Success,
        Failed,
        Aborted,
        /// <summary>
        /// Because aliases share values, ToString on such a value may return either name.
        /// </summary>
        Running = InProgress,
        Done = Success,
        Processing = InProgress,
        Completed = Success,
        FinishedWithError = Failed,
        Starting = Queued,
        Failure = Failed,
        Cancelled = Aborted,
        SuccessRestarted = Success,
        None = Unknown,
        inProgress = InProgress,
        queued = Queued

    }
}
