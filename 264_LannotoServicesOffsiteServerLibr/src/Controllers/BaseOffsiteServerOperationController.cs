/*
 * Keeps per-file transfer state for offsite server operations. Each transfer gets a new GUID
 * string id, and that id keys two things: its FileTransferDetails, which hold the acknowledgement
 * buffer and error flag, and a blocking queue of DataBlocks. A producer pushes blocks with
 * EnqueueBlock while a consumer pulls them with DequeueBlock, and AcknowledgeBlock and
 * AllBlocksTransferred track which sequence numbers are confirmed. CompleteFileForTransfer ends
 * the queue but keeps both entries, while RemoveFileForTransfer ends it and drops both. Each
 * dictionary is guarded by locking on itself.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Base.Utilities;
using System.Linq;
using System.Collections;
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Service.Data;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Base.Utilities.Queues;

namespace Lannoto.Services.OffsiteServer.Library.Controllers {
    internal class BaseOffsiteServerOperationController : BaseOperationController {
        private readonly SortedList<string, FileTransferDetails> fileList = new SortedList<string, FileTransferDetails>();
        private readonly SortedList<string, AdvancedBlockingQueue<DataBlock>> fileDataQueue = new SortedList<string, AdvancedBlockingQueue<DataBlock>>();
        public BaseOffsiteServerOperationController(Job job, IOffsiteServerProviderFactory providerFactory, ILogProvider logger) : base(job, providerFactory, logger) {
        }
        /// <summary>
        /// Holds fileList and then fileDataQueue; this is the only place both locks are held at
        /// once, so any other nested locking should keep this order to avoid deadlock.
        /// </summary>
        protected string PrepareFileForTransfer(FileTransferDetails fileDetails, FileTransferType transferType) {
            lock (fileList) {
                string fileId = Guid.NewGuid().ToString();
                fileList.Add(fileId, fileDetails);
                lock (fileDataQueue) {
                    fileDataQueue.Add(fileId, new AdvancedBlockingQueue<DataBlock>(20));
                }
                return fileId;
            }
        }
        /// <summary>
        /// Returns an empty string when the id is unknown, including after RemoveFileForTransfer
        /// has dropped the queue, so the message must be read before removal.
        /// </summary>
        protected string GetFileTransferError(string fileId) {
            lock (fileDataQueue) {
                if (fileDataQueue.ContainsKey(fileId)) {
                    return fileDataQueue[fileId].ErrorMessage;
                }
            }
            return "";
        }
        protected void RemoveFileForTransfer(string fileId, bool error = false, string errorParam = "") {
            lock (fileList) {
                if (fileList.ContainsKey(fileId)) {
                    fileList.Remove(fileId);
                }
            }
            lock (fileDataQueue) {
                if (fileDataQueue.ContainsKey(fileId)) {
                    if (error) {
                        fileDataQueue[fileId].Cancel(errorParam);
                    } else {
                        fileDataQueue[fileId].Close();
                    }
                    fileDataQueue.Remove(fileId);
                }
            }
        }
        /// <summary>
        /// Unlike RemoveFileForTransfer, this leaves both entries in place so a consumer can still
        /// drain the remaining blocks and read the error message.
        /// </summary>
        protected void CompleteFileForTransfer(string fileId, bool error = false, string errorParam = "") {
            lock (fileDataQueue) {
                if (fileDataQueue.ContainsKey(fileId)) {
                    if (error) {
                        fileDataQueue[fileId].Cancel(errorParam);
                    } else {
                        fileDataQueue[fileId].Close();
                    }
                }
            }
        }
        protected FileTransferDetails GetFileTransferDetails(string fileId) {
            lock (fileList) {
                if (fileList.ContainsKey(fileId)) {
                    return fileList[fileId];
                }
            }
            throw new Exception("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002");
        }
        protected bool AllBlocksTransferred(string fileId) {
            lock (fileList) {
                // An empty buffer has no false entry, so it counts as fully transferred; an
                // unknown id makes the SortedList indexer throw KeyNotFoundException.
                var unAcked = fileList[fileId].AckBuffer.Any(delegate (bool ack) {
                    return !ack;
                });
                if (unAcked) { return false; }
                return true;
            }
        }
        protected bool BlockErrors(string fileId) {
            lock (fileList) {
                return fileList[fileId].Error;
            }
        }
        protected void AcknowledgeBlock(string fileId, int sequence) {
            lock (fileList) {
                fileList[fileId].AckBuffer[sequence] = true;
            }
        }
        protected void EnqueueBlock(string fileId, DataBlock data) {
            AdvancedBlockingQueue<DataBlock> queue = null;
            lock (fileDataQueue) {
                if (!(fileDataQueue.ContainsKey(fileId))) {
                    throw new Exception("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003");
                }
                queue = fileDataQueue[fileId];
            }
            if (queue == null) {
                throw new Exception("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004");
            }
            // The enqueue runs after the lock is released, so the dictionary is not held during
            // the queue call.
            queue.Enqueue(data);
        }
        protected BlockTransferResult DequeueBlock(string fileId, bool waitIfEmpty, out DataBlock data) {
            data = null;
            AdvancedBlockingQueue<DataBlock> queue = null;
            lock (fileDataQueue) {
                if (!(fileDataQueue.ContainsKey(fileId))) {
                    // A removed or never-prepared id reads as end of data rather than as an error.
                    return BlockTransferResult.EndOfData;
                }
                queue = fileDataQueue[fileId];
            }
            if (queue == null) {
                throw new Exception("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_001");
            }
            // The count is taken before dequeuing and is used only to tell an empty non-blocking
            // read apart from other null results.
            var weWereEmpty = queue.CurrentCount;
            if (waitIfEmpty) {
                data = queue.BlockingDequeue();
            } else {
                data = queue.NonBlockingDequeue();
            }
            // A null block is classified by checking Closed, then Cancelled, then Empty. For
            // example, a non-blocking call on an open queue that held 0 blocks gives Empty, while
            // one that held blocks yet returned null gives Error.
            if (data == null) {
                if (queue.Closed) {
                    return BlockTransferResult.Closed;
                } else if (queue.Cancelled) {
                    return BlockTransferResult.Cancelled;
                } else if (!waitIfEmpty && weWereEmpty == 0) {
                    return BlockTransferResult.Empty;
                }
                return BlockTransferResult.Error;
            }
            return BlockTransferResult.OK;
        }
    }
}
