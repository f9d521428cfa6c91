namespace Lannoto.Management.Job.Handler.Enums
{
    /// <summary>
    /// Result received after attempting to Dequeue from OperationQueue.
    /// </summary>
    public enum DequeueResult
    {
        /// <summary>
        /// Default value zero, so an unset result reads as Unknown rather than a real outcome.
        /// </summary>
        Unknown,
        QueueIsEmpty,
        Dequeued,
        WaitingForVssManager,
        MaxConcurrentOperationsReached,
        DequeueFailed,
        OperationOnHold
    }
}
