/*
 * Dequeue outcomes stored as a byte; Success is zero, so an unset value reads as Success.
 */
namespace Lannoto.Contracts.Data.RemoteDataTransfer
{
    public enum RemoteDataTransferDequeueResult : byte
    {
        Success,
        None,
        QueueIsEmpty,
        QueueDoesNotExist,
        Error,
        NetworkError,
        QueueCompleted,
        QueueCancelled
    }
}
