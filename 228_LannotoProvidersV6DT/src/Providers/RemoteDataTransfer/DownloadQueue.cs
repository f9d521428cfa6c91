using System;
using System.Collections.Generic;
using System.Linq;

using Lannoto.Base.Utilities.Queues;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer
{
    /// <summary>
    /// A thread-safe queue implementation for passing download data.
    /// </summary>
    public class DownloadQueue : IRemoteDataTransferDownloadQueue
    {
#region Events
        /// <summary>
        /// Event raised when data has been dequeued
        /// </summary>
        public event EventHandler<RemoteDataTransferDequeuedEventArgs> DataDequeuedEvent;
        /// <summary>
        /// Raise data dequeued event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnDataDequeuedEvent(RemoteDataTransferDequeuedEventArgs e)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null reference.
            EventHandler<RemoteDataTransferDequeuedEventArgs> handler = DataDequeuedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }
#endregion
#region Members
        /// <summary>
        /// A list of all the download queues. The key is the File ID.
        /// </summary>
        private readonly SortedList<string, AdvancedBlockingQueue<byte[]>> downloadQueues = new SortedList<string, AdvancedBlockingQueue<byte[]>>();
#endregion
        /// <summary>
        /// Add a new download queue to this instance.
        /// </summary>
        public void AddNewDownloadQueue(string fileId, int queueSize)
        {
            lock (downloadQueues)
            {
                // A file ID may own only one queue at a time; a second add with that ID throws
                // instead of replacing the existing queue.
                if (downloadQueues.ContainsKey(fileId))
                {
                    // ALTERR_DOWNLOADQUEUE_001 - Tried to create a duplicate download queue.
                    throw new Exception("ALTERR_DOWNLOADQUEUE_001|" + fileId);
                }
                downloadQueues.Add(fileId, new AdvancedBlockingQueue<byte[]>(queueSize));
            }
        }

        /// <summary>
        /// Remove a download queue from the list of queues.
        /// </summary>
        public bool RemoveDownloadQueue(string fileId)
        {
            lock (downloadQueues)
            {
                return downloadQueues.Remove(fileId);
            }
        }

        /// <summary>
        /// Close a download queue.
        /// </summary>
        public void CloseDownloadQueue(string fileId)
        {
            lock (downloadQueues)
            {
                // Unknown file IDs throw KeyNotFoundException here and in the other indexer
                // lookups, unlike DequeueData which reports a result instead.
                downloadQueues[fileId].Close();
            }
        }

        /// <summary>
        /// Cancel a download queue.
        /// </summary>
        public void CancelDownloadQueue(string fileId, string errorMessage)
        {
            lock (downloadQueues)
            {
                downloadQueues[fileId].Cancel(errorMessage);
            }
        }

        /// <summary>
        /// Enqueue new data.
        /// </summary>
        public void EnqueueNewData(string fileId, byte[] data)
        {
            AdvancedBlockingQueue<byte[]> queue;
            // Only the lookup is locked; the enqueue runs outside so a full blocking queue waits
            // without holding the shared lock and stalling every other file.
            lock (downloadQueues)
            {
                queue = downloadQueues[fileId];
            }
            // The queue may be removed from the list after lookup, in which case data still goes
            // into the detached queue.
            queue.Enqueue(data);
        }

        /// <summary>
        /// Return true if a download queue with this file ID exists.
        /// </summary>
        public bool DoesDownloadQueueExist(string fileId)
        {
            lock (downloadQueues)
            {
                return downloadQueues.ContainsKey(fileId);
            }
        }

        /// <summary>
        /// Dequeue data if available, otherwise report the state of the queue.
        /// </summary>
        public RemoteDataTransferDequeueResult DequeueData(string fileId, out byte[] data)
        {
            data = null;
            lock (downloadQueues)
            {
                // Absence is reported as a result rather than an exception so a reader can poll
                // for a queue that is not yet created or already removed.
                if (!downloadQueues.ContainsKey(fileId))
                {
                    return RemoteDataTransferDequeueResult.QueueDoesNotExist;
                }
                AdvancedBlockingQueue<byte[]> advancedBlockingQueue = downloadQueues[fileId];
                int currentCount = advancedBlockingQueue.CurrentCount;
                bool closing = advancedBlockingQueue.Closing;
                bool cancelling = advancedBlockingQueue.Cancelling;
                // Queued data is always drained before closing or cancelling is reported, so a
                // closed queue still yields everything already in it.
                if (currentCount > 0)
                {
                    data = advancedBlockingQueue.NonBlockingDequeue();
                    // The event fires while the shared lock is held, so a handler that blocks
                    // stalls every other queue operation.
                    OnDataDequeuedEvent(new RemoteDataTransferDequeuedEventArgs(fileId));
                    return RemoteDataTransferDequeueResult.Success;
                }
                else if (closing)
                {
                    // When both flags are set, closing wins over cancelling.
                    return RemoteDataTransferDequeueResult.QueueCompleted;
                }
                else if (cancelling)
                {
                    return RemoteDataTransferDequeueResult.QueueCancelled;
                }
                else
                {
                    return RemoteDataTransferDequeueResult.QueueIsEmpty;
                }
            }
        }

        /// <summary>
        /// Return the number of entries in the queue.
        /// </summary>
        public int QueueCount(string fileId)
        {
            lock (downloadQueues)
            {
                return downloadQueues[fileId].CurrentCount;
            }
        }

        /// <summary>
        /// Return true if the queue is closing.
        /// </summary>
        public bool QueueClosing(string fileId)
        {
            lock (downloadQueues)
            {
                return downloadQueues[fileId].Closing;
            }
        }

        /// <summary>
        /// Return the error message if there was one.
        /// </summary>
        public string GetErrorMessage(string fileId)
        {
            lock (downloadQueues)
            {
                return downloadQueues[fileId].ErrorMessage;
            }
        }
    }
}
