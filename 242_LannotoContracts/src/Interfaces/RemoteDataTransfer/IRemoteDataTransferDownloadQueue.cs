/*
 * Contract for download queues keyed by file id. AddNewDownloadQueue creates a queue with a size,
 * EnqueueNewData adds byte arrays, and DequeueData takes them out with a result value. A queue can
 * be closed, cancelled with an error message, or removed, and its count and closing state can be
 * queried.
 */
using System;

using Lannoto.Contracts.Data.RemoteDataTransfer;

namespace Lannoto.Contracts.Interfaces.RemoteDataTransfer
{
    public interface IRemoteDataTransferDownloadQueue
    {
        event EventHandler<RemoteDataTransferDequeuedEventArgs> DataDequeuedEvent;

        void AddNewDownloadQueue(string fileId, int queueSize);

        bool RemoveDownloadQueue(string fileId);

        void CloseDownloadQueue(string fileId);

        void CancelDownloadQueue(string fileId, string errorMessage);

        void EnqueueNewData(string fileId, byte[] data);

        bool DoesDownloadQueueExist(string fileId);

        RemoteDataTransferDequeueResult DequeueData(string fileId, out byte[] data);

        int QueueCount(string fileId);

        bool QueueClosing(string fileId);

        string GetErrorMessage(string fileId);
    }
}
