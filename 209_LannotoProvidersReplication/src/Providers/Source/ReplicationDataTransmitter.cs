/*
 * Streams replication data and mapping files to an offsite server through proxy calls. Producer
 * threads each call OpenWorkerThread, then feed blocks to SendReplicationBlock, which batches them
 * in thread-static buffers and pushes each batch into a bounded BlockingCollection. StartFile
 * creates that queue and long-running sender tasks that drain it, and EndCurrentFile completes the
 * queue, waits for the tasks and returns their statistics. Every server call goes through
 * SendCallWithRetries, which retries timeouts and communication failures with growing delays while
 * holding a named semaphore that caps concurrent connections per server and port. Errors from any
 * thread go through SetError, which keeps only the first one and sets a shared flag that stops
 * further sending.
 */
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Replication.Statistics;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Providers.Replication.Providers.Source {
    /// <summary>
    /// Calls are expected in order: SetMappings, then per file StartFile, producer threads sending
    /// blocks, and EndCurrentFile. Mapping upload and download are separate operations that share
    /// the same retry and error handling.
    /// </summary>
    public class ReplicationDataTransmitter : IReplicationDataTransmitter, IDisposable {
        /// <summary>
        /// A producer's batch is pushed once its byte count goes above this value (4 MiB), so a
        /// batch can exceed it by up to one block.
        /// </summary>
        private const int maxTransmissionBufferSize = 4194304;
        /// <summary>
        /// Batches larger than this (5 MiB) are still sent, but a warning is logged first.
        /// </summary>
        private const int maxTransmissionBufferSizeLimit = 5242880;
        /// <summary>
        /// A producer's batch is also pushed when it reaches exactly this many blocks, even if its
        /// byte count is small.
        /// </summary>
        private const int maxTransmissionBufferLength = 4096;

        /// <summary>
        /// Wait in milliseconds after failed tries 1 to 4 (5 s, 10 s, 30 s, 120 s); its length plus
        /// one gives the total number of tries per call.
        /// </summary>
        private static long[] retriesDelays = new long[] { 5 * 1000, 10 * 1000, 30 * 1000, 120 * 1000 };
        private static TimeSpan maxRetryDelay = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Each producer thread has its own buffer and counters, so SendReplicationBlock needs no
        /// locking. A ThreadStatic initializer runs only once, so OpenWorkerThread must set the
        /// buffer on every thread that sends.
        /// </summary>
        [ThreadStatic]
        private static List<ReplicationBlockDetails> currentThreadTransmissionBuffer = null;
        [ThreadStatic]
        private static long currentThreadByteCount = 0;
        [ThreadStatic]
        private static long currentThreadTotalByteCount = 0;
        /// <summary>
        /// Set only while a sender task runs and reset to null when it ends, so SendCallWithRetries
        /// uses null-conditional calls on threads that are not sender tasks.
        /// </summary>
        [ThreadStatic]
        private static ReplicationDataTransmitterStatistics currentThreadStatistics = null;

        private readonly string sessionId;
        private readonly Guid replicationSessionId;
        private readonly IReplicationControllerOptions replicationControllerOptions;
        private readonly ReplicationDataConnectionDetails connectionDetails;
        private readonly CancellationToken cancellationToken;
        private readonly ILogProvider logger;

        private Dictionary<string, ulong> replicationPathMappings;
        private ReplicationDataProxy replicationDataProxy;
        /// <summary>
        /// Id of the file being sent; zero means no file is open, which EndCurrentFile uses to
        /// ignore a call made without StartFile.
        /// </summary>
        private ulong currentFileId;

        /// <summary>
        /// The first recorded exception and error code win. errorOccured makes senders, producers
        /// and retry loops stop, and errorRaised makes sure the exception is thrown to a caller
        /// only once.
        /// </summary>
        private Exception firstExceptionError;
        private string firstErrorCode = string.Empty;
        private bool errorOccured;
        private bool errorRaised;
        /// <summary>
        /// Bounded queue of ready batches between producer threads and sender tasks; created per
        /// file in StartFile and disposed in EndCurrentFile.
        /// </summary>
        private BlockingCollection<ReplicationBlockDetails[]> wcfQueue;
        /// <summary>
        /// Named semaphore shared by every Semaphore opened with the same server:port name, so all
        /// transmitters targeting one server together respect the connection limit.
        /// </summary>
        private Semaphore resourceLock;
        private List<Task> senderTasks = new List<Task>();
        private List<string> taskThreadIds = new List<string>();
        /// <summary>
        /// Next chunk offset for the mapping chunk generators; reset to zero before each upload or
        /// download.
        /// </summary>
        private long mappingTransferNextOffset;
        private Random random = new Random();
        private long allThreadsTotalByteCount;
        /// <summary>
        /// Sender task statistics per file id. An entry is added by StartFile and kept after
        /// EndCurrentFile, so the same file id cannot be started twice on one transmitter.
        /// </summary>
        private Dictionary<ulong, List<ReplicationDataTransmitterStatistics>> allFilesStatistics = new Dictionary<ulong, List<ReplicationDataTransmitterStatistics>>();

        public ReplicationDataTransmitter(string sessionId, Guid replicationSessionId, IReplicationControllerOptions replicationControllerOptions,
            string serverAddress, string userName, string password, int serverPort, CancellationToken cancellationToken, ILogProvider logger) {
            if (sessionId == null) {
                throw new ArgumentNullException(nameof(sessionId));
            }
            if (replicationSessionId == Guid.Empty) {
                throw new ArgumentNullException(nameof(replicationSessionId));
            }
            if (replicationControllerOptions == null) {
                throw new ArgumentNullException(nameof(replicationControllerOptions));
            }
            if (serverAddress == null) {
                throw new ArgumentNullException(nameof(serverAddress));
            }
            if (userName == null) {
                throw new ArgumentNullException(nameof(userName));
            }
            if (password == null) {
                throw new ArgumentNullException(nameof(password));
            }
            // A real token is required; CancellationToken.None is rejected as if it were null.
            if (cancellationToken == CancellationToken.None) {
                throw new ArgumentNullException(nameof(cancellationToken));
            }
            if (logger == null) {
                throw new ArgumentNullException(nameof(logger));
            }

            this.sessionId = sessionId;
            this.replicationSessionId = replicationSessionId;
            this.replicationControllerOptions = replicationControllerOptions;
            this.connectionDetails = new ReplicationDataConnectionDetails() {
                ServerAddress = serverAddress,
                UserName = userName,
                Password = password,
                ServerPort = serverPort
            };
            this.cancellationToken = cancellationToken;
            this.logger = logger;

            replicationDataProxy = new ReplicationDataProxy(this.connectionDetails, logger);

            string semaphoreName = string.Format("{0}:{1}", connectionDetails.ServerAddress, connectionDetails.ServerPort);
            bool createdNew;
            // If a semaphore with this name already exists, it is opened with its current count
            // and the initial count is ignored; createdNew reports which case happened.
            resourceLock = new Semaphore(initialCount: replicationControllerOptions.SendingMaxConcurrentConnections,
                maximumCount: replicationControllerOptions.SendingMaxConcurrentConnections, name: semaphoreName, out createdNew);
            logger.Trace(this, MethodBase.GetCurrentMethod(), $"Semaphore {semaphoreName} initialised createdNew: {createdNew}");
        }

        public Exception FirstError {
            get { return firstExceptionError; }
        }

        public void SetMappings(Dictionary<string, ulong> mappings) {
            if (mappings == null) {
                throw new ArgumentNullException(nameof(mappings));
            }
            // Copied with a case-insensitive comparer so StartFile matches paths regardless of
            // letter case; later changes to the caller's dictionary have no effect.
            this.replicationPathMappings = new Dictionary<string, ulong>(mappings, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Called by producer threads after OpenWorkerThread and while a file is open. A null block
        /// flushes whatever is buffered; otherwise the block is buffered and the batch is pushed
        /// when a size or count limit is reached. Example with 1 MiB blocks: after the fifth block
        /// the count is 5242880, which is above 4194304, so five blocks are queued together.
        /// </summary>
        public void SendReplicationBlock(ReplicationBlockDetails blockDetails) {
            if (!errorOccured) {
                if (blockDetails == null) {
                    if (currentThreadTransmissionBuffer.Count > 0) {
                        PushBufferDataToWCFQueue();
                    }
                } else {
                    currentThreadTransmissionBuffer.Add(blockDetails);

                    // Blocks without data are still buffered and count toward the block limit, but
                    // add no bytes.
                    if (blockDetails.Data != null) {
                        currentThreadByteCount += blockDetails.Data.Length;
                        currentThreadTotalByteCount += blockDetails.Data.Length;
                    }

                    if (currentThreadByteCount > maxTransmissionBufferSize || currentThreadTransmissionBuffer.Count == maxTransmissionBufferLength) {
                        PushBufferDataToWCFQueue();
                    }
                }
            } else {
                // After an error, buffered blocks are discarded rather than sent, and the first
                // producer thread to get here rethrows the first recorded error; later calls
                // return without throwing.
                if (currentThreadByteCount > 0) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Clearing current thread tranmission buffer as error has occured");
                    currentThreadTransmissionBuffer.Clear();
                    currentThreadByteCount = 0;
                }

                ThrowErrorIfNeeded();
            }
        }

        /// <summary>
        /// Double-checked under the lock so that across all threads the first error is thrown only
        /// once.
        /// </summary>
        private void ThrowErrorIfNeeded() {
            if (!errorRaised) {
                lock (this) {
                    if (!errorRaised) {
                        errorRaised = true;
                        throw firstExceptionError;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the buffer to an array so the thread's list can be cleared and reused while the
        /// batch waits in the queue.
        /// </summary>
        private void PushBufferDataToWCFQueue() {
            var transmissionBuffer = currentThreadTransmissionBuffer.ToArray();
            // Blocks while the queue is full (SendingThreadCount × 2 batches). If senders do not
            // free space within QueueBlockTimeout, the timeout is recorded as an error and thrown
            // when it is the first.
            bool added = wcfQueue.TryAdd(transmissionBuffer, (int)replicationControllerOptions.QueueBlockTimeout.TotalMilliseconds, cancellationToken);
            if (!added) {
                SetError(new Exception("ALTERR_REPLICATIONTRANSMITTER_002"), new Exception("ALTERR_REPLICATIONTRANSMITTER_002"), canThrow: true);
            }
            currentThreadTransmissionBuffer.Clear();
            currentThreadByteCount = 0;
        }

        /// <summary>
        /// Keeps the original exception when its message already starts with an ALTERR code or when
        /// it is a cancellation; otherwise uses the alternative. Example: an IOException from a
        /// sender task is recorded as ALTERR_REPLICATIONTRANSMITTER_007. With canThrow, it throws
        /// only when this is the first error; later errors are merged in silently.
        /// </summary>
        private void SetError(Exception originalException, Exception alternativeException, bool canThrow = false) {
            var exceptionToUse = originalException.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ||
                originalException is OperationCanceledException ?
                originalException : alternativeException;

            lock (this) {
                SetError(exceptionToUse.Message);
                if (firstExceptionError == null) {
                    if (exceptionToUse != originalException) {
                        // The original is logged here because the recorded exception replaces it
                        // and would otherwise hide its details.
                        logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Transmitter Original Error", originalException);
                    }

                    firstExceptionError = exceptionToUse;

                    if (canThrow) {
                        errorRaised = true;
                        throw exceptionToUse;
                    }
                }
            }
        }

        /// <summary>
        /// Only the first error code is kept, and errorOccured is raised at the same time.
        /// </summary>
        private void SetError(string errorCode) {
            lock (this) {
                if (string.IsNullOrEmpty(firstErrorCode)) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting error: " + errorCode);
                    firstErrorCode = errorCode;
                    errorOccured = true;
                }
            }
        }

        private void AddTaskStatistics(ReplicationDataTransmitterStatistics taskStats) {
            lock (allFilesStatistics) {
                allFilesStatistics[currentFileId].Add(taskStats);
            }
        }

        /// <summary>
        /// Requires SetMappings first; an unknown path resets the file id to zero and throws
        /// KeyNotFoundException. On success it resets the byte total, creates a fresh queue and
        /// statistics list, and starts the sender tasks before returning the file id.
        /// </summary>
        public ulong StartFile(string originalPath) {
            if (replicationPathMappings == null) {
                throw new NullReferenceException(nameof(this.replicationPathMappings));
            }
            if (!replicationPathMappings.TryGetValue(originalPath, out currentFileId)) {
                currentFileId = 0;
                throw new KeyNotFoundException("Path not found " + originalPath);
            }

            allThreadsTotalByteCount = 0;

            logger.Trace(this, MethodBase.GetCurrentMethod(), $"Initialising file: {originalPath} id: {currentFileId}");
            // Capacity of twice the sender count gives each sender about two batches of backlog;
            // beyond that, producers block in PushBufferDataToWCFQueue.
            wcfQueue = new BlockingCollection<ReplicationBlockDetails[]>(new ConcurrentQueue<ReplicationBlockDetails[]>(), this.replicationControllerOptions.SendingThreadCount * 2);

            allFilesStatistics.Add(currentFileId, new List<ReplicationDataTransmitterStatistics>());
            InitialiseWorkerTasks();
            
            return currentFileId;
        }

        /// <summary>
        /// Starts one long-running task per configured sending thread; all of them drain the same
        /// queue.
        /// </summary>
        private void InitialiseWorkerTasks() {
            for (int i = 0; i < replicationControllerOptions.SendingThreadCount; i++) {
                Task t = Task.Factory.StartNew(() => {
                    SendDataToTargetWorker();
                }, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                senderTasks.Add(t);
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), "Finished starting tasks");
        }

        /// <summary>
        /// Loops taking batches until TryTake returns false. After CompleteAdding, the queue being
        /// completed means a normal end. Otherwise no batch arrived within DeQueueBlockTimeout,
        /// which is turned into a timeout error. All exceptions are recorded through SetError, so
        /// the task does not fault from them.
        /// </summary>
        private void SendDataToTargetWorker() {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Started task with thread id: " + Thread.CurrentThread.ManagedThreadId.ToString("D4"));
            try {
                currentThreadStatistics = new ReplicationDataTransmitterStatistics(Thread.CurrentThread.ManagedThreadId);
                AddTaskStatistics(currentThreadStatistics);

                while (true) {
                    currentThreadStatistics.StartWait();
                    ReplicationBlockDetails[] dataToSendPackage;
                    bool dequeued = wcfQueue.TryTake(out dataToSendPackage, (int)replicationControllerOptions.DeQueueBlockTimeout.TotalMilliseconds,
                        cancellationToken);
                    currentThreadStatistics.StopWait();

                    if (!dequeued) {
                        break;
                    }

                    // After an error, batches are still dequeued but not sent, so the queue keeps
                    // draining and producers blocked on a full queue can continue.
                    if (!errorOccured) {
                        SendDataWithRetries(dataToSendPackage);

                        // Counts the sum of each block's Length, not the size of its data array.
                        var totalBytes = dataToSendPackage.Sum(x => x.Length);
                        currentThreadStatistics.IncrementBytes(totalBytes);
                    }
                }

                if (wcfQueue.IsCompleted) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Stop Thread: Queue empty no more data to send");
                } else {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Unable to dequeue within {0}", replicationControllerOptions.DeQueueBlockTimeout));
                    throw new TimeoutException("ALTERR_REPLICATIONTRANSMITTER_001");
                }
            } catch (OperationCanceledException ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Unable to send data to target as operation is cancelled", ex);
                SetError(ex, ex, canThrow: false);
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Unable to send data to target", ex);
                SetError(ex, new Exception("ALTERR_REPLICATIONTRANSMITTER_007"), canThrow: false);
            } finally {
                currentThreadStatistics = null;
            }
        }

        /// <summary>
        /// Logs oversized batches and sends the whole batch as one call for the current file.
        /// Failures are recorded as the shared error (ALTERR_REPLICATIONTRANSMITTER_013 unless
        /// already coded) instead of being thrown to the sender loop.
        /// </summary>
        private void SendDataWithRetries(ReplicationBlockDetails[] data) {
            try {
                if (data != null) {
                    var totalByteLength = data.Sum(x => x.Data == null ? 0L : x.Data.Length);
                    if (totalByteLength > maxTransmissionBufferSizeLimit) {
                        logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Total batch size to send is " + StringUtilities.FormatBytesAsHumanReadable(totalByteLength));
                    }

                    if (data.Length > maxTransmissionBufferLength) {
                        logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Total batch array size to send is {data.Length}");
                    }
                }

                SendCallWithRetries(p => p.TransferVmData(sessionId, replicationSessionId, currentFileId, data));
            } catch (OperationCanceledException ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Unable to send data to target as operation is cancelled", ex);
                SetError(ex, ex, canThrow: false);
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Unable to send data to target", ex);
                SetError(ex, new Exception("ALTERR_REPLICATIONTRANSMITTER_013"), canThrow: false);
            }
        }

        /// <summary>
        /// Makes up to five tries. Timeout and communication exceptions are retried after 5, 10, 30
        /// and 120 seconds, and on the fifth failure they are rethrown; any other exception leaves
        /// at once. If another thread records an error, the loop stops and a new T carrying the
        /// first error's message is returned, which is why T needs a parameterless constructor.
        /// </summary>
        private T SendCallWithRetries<T>(Func<ReplicationDataProxy, T> wcfAction) where T : Obs.SharedContracts.Service.Data.Responses.BaseResponse, new() {
            int currentTry = 0;
            int maxTries = retriesDelays.Length + 1;
            
            bool aquiredSemaphore = false;

            while (currentTry < maxTries && !errorOccured) {
                TimeSpan currentWait;

                try {
                    cancellationToken.ThrowIfCancellationRequested();

                    currentTry++;
                    // The connection slot is taken per try and released in the finally block, so
                    // it is not held while sleeping between retries. Failing to get it in time
                    // counts as a failed try.
                    if (!resourceLock.WaitOne(replicationControllerOptions.WaitResourceTimeout)) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to acquire semaphore lock within {replicationControllerOptions.WaitResourceTimeout}");
                        throw new TimeoutException("ALTERR_REPLICATIONTRANSMITTER_005");
                    }
                    aquiredSemaphore = true;

                    cancellationToken.ThrowIfCancellationRequested();

                    currentThreadStatistics?.StartSend();
                    T response = wcfAction(replicationDataProxy);

                    // Turns an error reported in the response into an exception; whether that
                    // exception is retried depends on its type.
                    response.ThrowIfError();

                    return response;
                } catch (TimeoutException ex) {
                    logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "WCF Timeout exception", ex);
                    if (currentTry == maxTries) {
                        throw;
                    }
                } catch (CommunicationException ex) {
                    logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "WCF Communication exception", ex);
                    if (currentTry == maxTries) {
                        throw;
                    }
                } finally {
                    currentThreadStatistics?.StopSend();
                    if (aquiredSemaphore) {
                        resourceLock.Release();
                        aquiredSemaphore = false;
                    }

                    if (currentThreadStatistics != null && currentThreadStatistics.LastCallSendingTimeExceeded) {
                        logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Send call took : " + StringUtilities.FormatTimeSpanAsHumanReadable(currentThreadStatistics.LastCallSendingTime));
                    }
                }

                // currentTry has already been increased, so after the first failure this reads
                // index 0 (5 s), and after the fourth it reads index 3 (120 s).
                currentWait = TimeSpan.FromMilliseconds(retriesDelays[currentTry - 1]);

                if (!errorOccured) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Waiting for {StringUtilities.FormatTimeSpanAsHumanReadable(currentWait)} before retrying try {currentTry + 1}");
                    Thread.Sleep(currentWait);

                    currentThreadStatistics?.IncrementRetries();
                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            T defaultResponse = new T();
            defaultResponse.ErrorCode = firstExceptionError.Message;

            return defaultResponse;
        }

        private int GetRandomDelay() {
            lock (random) {
                return random.Next(minValue: 10000, maxValue: (int)maxRetryDelay.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Returns null if no file is open. Otherwise it closes the queue to new batches, waits up
        /// to EndFileTimeout for every sender task, and returns statistics for the file. On success
        /// the queue and task list are cleared so the next StartFile begins fresh.
        /// </summary>
        public ReplicationDataTransmitterStatisticsSummary EndCurrentFile() {
            var method = MethodBase.GetCurrentMethod();

            if (wcfQueue == null || currentFileId == 0) {
                logger.Trace(this, method, "Igoring end current file as queue is not initialised");
                return null;
            }

            logger.Trace(this, method,
                $"Total transmitted data for file {currentFileId} is {StringUtilities.FormatBytesAsHumanReadable(allThreadsTotalByteCount)}");

            if (!wcfQueue.IsAddingCompleted) {
                // Completing the queue lets each sender's TryTake return false once the remaining
                // batches are taken, so the tasks can finish.
                wcfQueue.CompleteAdding();
            }

            bool allTasksCompleted = Task.WaitAll(senderTasks.ToArray(), replicationControllerOptions.EndFileTimeout);

            var summary = new ReplicationDataTransmitterStatisticsSummary(allFilesStatistics[currentFileId]);
            // Reset before the checks below, so an end that fails still leaves no file open.
            currentFileId = 0;

            if (!allTasksCompleted) {
                logger.Trace(this, method, $"Not all sender tasks have completed within {replicationControllerOptions.EndFileTimeout}");
                const string errorCode = "ALTERR_REPLICATIONTRANSMITTER_003";
                // Records the timeout and throws it if it is the first error. If an earlier error
                // exists, the TimeoutException on the next line is thrown instead.
                SetError(new Exception(errorCode), new Exception(errorCode), canThrow: true);
                throw new TimeoutException(errorCode);
            }

            foreach (Task t in senderTasks) {
                if (t.IsFaulted && t.Exception != null) {
                    logger.TraceWarning(this, method, $"Task with id {t.Id} failed", t.Exception);
                    // Throws only when this is the first error; otherwise later faulted tasks are
                    // just logged and recorded.
                    SetError(t.Exception, new Exception("ALTERR_REPLICATIONTRANSMITTER_006"), canThrow: true);
                }
            }

            if (!wcfQueue.IsCompleted) {
                logger.Trace(this, method, "All sender tasks have completed but queue is not empty");
                throw new Exception("ALTERR_REPLICATIONTRANSMITTER_004");
            }

            wcfQueue.Dispose();
            wcfQueue = null;
            senderTasks.Clear();
            taskThreadIds.Clear();

            return summary;
        }

        /// <summary>
        /// Must be called on each producer thread before it sends, because the buffer is
        /// thread-static and otherwise null on that thread.
        /// </summary>
        public void OpenWorkerThread() {
            currentThreadTransmissionBuffer = new List<ReplicationBlockDetails>(maxTransmissionBufferLength);
            currentThreadByteCount = 0;
        }

        /// <summary>
        /// Blocks still buffered here mean the producer did not flush with a null block. That is an
        /// error unless cancellation was requested. The thread's total is added atomically to the
        /// all-threads total that EndCurrentFile logs.
        /// </summary>
        public void CloseWorkerThread() {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Total bytes sent: " + StringUtilities.FormatBytesAsHumanReadable(currentThreadTotalByteCount));
            if (currentThreadTransmissionBuffer.Count > 0) {
                if (!cancellationToken.IsCancellationRequested) {
                    throw new Exception("ALTERR_REPLICATIONTRANSMITTER_014");
                }
            }

            Interlocked.Add(ref allThreadsTotalByteCount, currentThreadTotalByteCount);
            currentThreadByteCount = 0;
            currentThreadTotalByteCount = 0;
        }

        public void Dispose() {
            try {
                if (wcfQueue != null) {
                    wcfQueue.Dispose();
                    wcfQueue = null;
                }

                if (replicationDataProxy != null) {
                    this.replicationDataProxy.Dispose();
                    this.replicationDataProxy = null;
                }
            } catch (Exception ex) {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Exception during dispose", ex);
            }
        }

        /// <summary>
        /// Computes a running CRC over the whole stream, starting from uint.MaxValue and reading up
        /// to 2 MiB per pass. It reads from the current position but counts down from the full
        /// length, so the stream must start at position 0. Example: a 5 MiB stream is read as 2, 2
        /// and 1 MiB; a read that returns 0 before the end throws.
        /// </summary>
        private uint CalculateCRC(Stream stream) {
            uint crc = uint.MaxValue;

            var buffer = new byte[2097152];

            var remainingLength = stream.Length;
            while (remainingLength > 0) {
                int bytes = (int)Math.Min(stream.Length, buffer.Length);
                if ((bytes = stream.Read(buffer, 0, bytes)) == 0) {
                    throw new Exception("Unexpected EOF while checking mapping CRC");
                }

                crc = CRC32Builder.ComputeChecksum(buffer, 0, bytes, crc);
                remainingLength -= bytes;
            }

            return crc;
        }

        /// <summary>
        /// If an error is already recorded, the upload is skipped and the first error is thrown
        /// once. Otherwise the file's CRC and length are sent to start a transfer, and the file is
        /// then sent as parallel 4 MiB chunks under the returned transfer id.
        /// </summary>
        public void UploadMappingFile(string mappingFilePath) {
            if (errorOccured) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping upload of mapping file as an error has occured");

                ThrowErrorIfNeeded();
            } else {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Uploading mapping file to target");

                var uploadStarted = DateTime.UtcNow;
                using (var mappingStream = new Base.Streams.CompatibleFileStream(mappingFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, this.logger)) {
                    var crc = CalculateCRC(mappingStream);

                    var startResponse = SendCallWithRetries(p => p.StartMappingFileUpload(sessionId, replicationSessionId, mappingStream.Length, crc));
                    startResponse.ThrowIfError();

                    // CalculateCRC left the stream at its end, so it is rewound and the chunk
                    // offset reset before chunking.
                    mappingStream.Seek(0, SeekOrigin.Begin);
                    mappingTransferNextOffset = 0;

                    var options = new ParallelOptions() {
                        MaxDegreeOfParallelism = replicationControllerOptions.SendingThreadCount,
                        CancellationToken = cancellationToken
                    };

                    // At most SendingThreadCount chunks are in flight. The chunk generator is
                    // pulled by Parallel.ForEach, which reads the source one item at a time, so
                    // stream reads and offset updates stay in sequence.
                    var asyncResult = Parallel.ForEach(GetMappingChunksToUpload(mappingStream), options,
                        (chunk) => {
                            SendMappingChunk(startResponse.FileTransferGuid, chunk);
                        }
                    );

                    if (!asyncResult.IsCompleted) {
                        throw new InvalidOperationException("Unexpected parallel result");
                    }
                }
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Mapping file uploaded in " + StringUtilities.FormatTimeSpanAsHumanReadable(DateTime.UtcNow - uploadStarted));
            }
        }

        /// <summary>
        /// Reads the stream in order and yields each chunk with its start offset, shortening the
        /// last one. Example: a 10485760-byte file gives chunks at 0, 4194304 and 8388608 of
        /// 4194304, 4194304 and 2097152 bytes; an empty file gives none.
        /// </summary>
        private IEnumerable<ReplicationMappingBlockDetails> GetMappingChunksToUpload(Stream stream, int maxChunkSize = maxTransmissionBufferSize) {
            long lengthToRead = maxChunkSize;

            while (mappingTransferNextOffset < stream.Length) {
                if (mappingTransferNextOffset + lengthToRead > stream.Length) {
                    lengthToRead = (int)(stream.Length - mappingTransferNextOffset);
                }

                if (lengthToRead > 0) {
                    var data = new byte[lengthToRead];

                    stream.Read(data, 0, (int)lengthToRead);

                    yield return new ReplicationMappingBlockDetails(mappingTransferNextOffset, (int)lengthToRead, data);

                    mappingTransferNextOffset += lengthToRead;
                }
            }
        }

        /// <summary>
        /// Failures are recorded as the shared error (ALTERR_REPLICATIONTRANSMITTER_008 unless
        /// already coded) rather than thrown. Once recorded, later chunk calls stop retrying and
        /// return an error response.
        /// </summary>
        private void SendMappingChunk(Guid fileTransferGuid, ReplicationMappingBlockDetails chunkDetail) {
            UploadMappingFileChunkDetails sendChunkDetails;
            try {
                sendChunkDetails = new UploadMappingFileChunkDetails(fileTransferGuid, chunkDetail);
                SendCallWithRetries(p => p.UploadMappingFileChunk(sessionId, replicationSessionId, sendChunkDetails));
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Unable to send mapping data to target", ex);
                SetError(ex, new Exception("ALTERR_REPLICATIONTRANSMITTER_008"), canThrow: false);
            }
        }

        /// <summary>
        /// Polls the target every 10 seconds until it reports the latest mapping path as complete,
        /// then returns that path and its CRC. A trace is written on the first pass, because
        /// nextWarning starts in the past, and then at most every 5 minutes. If RollbackTimeout2012
        /// expires first, ALTERR_REPLICATIONTRANSMITTER_015 is thrown.
        /// </summary>
        protected string GetLatestMappingPath(out uint crc) {
            ReplicationGetLatestMappingPathResponse mappingStatusResponse = null;

            var timeout = this.replicationControllerOptions.RollbackTimeout2012;
            var deadline = new Lannoto.Base.Utilities.Deadline(timeout);
            var nextWarning = DateTime.UtcNow.AddMinutes(-1);

            // Loop checking the replication mapping path status from the target.
            while (!deadline.Expired) {
                if (DateTime.UtcNow > nextWarning) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Waiting for target replication to finish GetLatestMappingPath max {StringUtilities.FormatTimeSpanAsHumanReadable(timeout)}");

                    nextWarning = DateTime.UtcNow.AddMinutes(5);
                }

                mappingStatusResponse = SendCallWithRetries(p => p.GetLatestMappingPath(sessionId, replicationSessionId));
                mappingStatusResponse.ThrowIfError();
                cancellationToken.ThrowIfCancellationRequested();

                // We're done!
                if (mappingStatusResponse.IsCompleted) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Target replication GetLatestMappingPath finished");
                    
                    crc = mappingStatusResponse.Crc;
                    return mappingStatusResponse.MappingPath;
                }

                // Not ready yet. Let's sleep and try again...
                System.Threading.Thread.Sleep(10000);
            }

            // Deadline expired!
            if (deadline.Expired) {
                if (mappingStatusResponse == null || mappingStatusResponse.IsCompleted == false) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Replication GetLatestMappingPath did not finish with {timeout}");
                    throw new Exception("ALTERR_REPLICATIONTRANSMITTER_015");
                }
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Finds the target's latest mapping file, downloads it in parallel chunks into a new local
        /// file, ends the transfer, and then checks the local CRC against the one the server gave.
        /// If an error is already recorded, it is thrown once instead.
        /// </summary>
        public void DownloadMappingFile(string downloadPath) {
            if (errorOccured) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping download of mapping file as an error has occured");

                ThrowErrorIfNeeded();
            } else {
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Downloading mapping file from target to {downloadPath}");

                uint mappingCrc;
                string mappingPath = GetLatestMappingPath(out mappingCrc);

                // CreateNew makes this fail if the download path already exists, so an earlier
                // download is never overwritten.
                using (var mappingStream = new Base.Streams.CompatibleFileStream(downloadPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, this.logger)) {
                    var startResponse = SendCallWithRetries(p => p.StartMappingFileDownload(sessionId, replicationSessionId, mappingPath, mappingCrc));
                    startResponse.ThrowIfError();

                    mappingStream.Seek(0, SeekOrigin.Begin);
                    mappingTransferNextOffset = 0;

                    var options = new ParallelOptions() {
                        MaxDegreeOfParallelism = replicationControllerOptions.SendingThreadCount,
                        CancellationToken = cancellationToken
                    };

                    // Chunks can finish in any order; each one is written at its own offset by
                    // DownloadMappingChunk.
                    var asyncResult = Parallel.ForEach(GetMappingChunkToDownload(startResponse.FileSizeInBytes), options,
                        (chunk) => {
                            DownloadMappingChunk(startResponse.FileTransferGuid, chunk.Item1, chunk.Item2, mappingStream);
                        }
                    );

                    if (!asyncResult.IsCompleted) {
                        throw new InvalidOperationException("Unexpected parallel result");
                    }

                    var endResponse = SendCallWithRetries(p => p.EndDownloadMappingFile(sessionId, startResponse.FileTransferGuid));
                    endResponse.ThrowIfError();

                    mappingStream.Seek(0, SeekOrigin.Begin);

                    var crc = CalculateCRC(mappingStream);
                    // The local CRC is combined with the server's CRC, and only a result of zero
                    // is accepted; any other value fails with ALTERR_REPLICATIONTRANSMITTER_012.
                    crc = CRC32Builder.AppendWithCrc(startResponse.Crc, crc);

                    if (crc != 0) {
                        throw new Exception("ALTERR_REPLICATIONTRANSMITTER_012");
                    }
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Mapping file uploaded");
            }
        }

        /// <summary>
        /// Yields only (offset, length) pairs, because the data comes from the server. Example: a
        /// length of 9437184 gives (0, 4194304), (4194304, 4194304) and (8388608, 1048576); a
        /// length of zero gives nothing.
        /// </summary>
        private IEnumerable<LannotoTuple<long, int>> GetMappingChunkToDownload(long length, int maxChunkSize = maxTransmissionBufferSize) {
            long lengthToRead = maxChunkSize;

            while (mappingTransferNextOffset < length) {
                if (mappingTransferNextOffset + lengthToRead > length) {
                    lengthToRead = length - mappingTransferNextOffset;
                }

                if (lengthToRead > 0) {
                    yield return new LannotoTuple<long, int>(mappingTransferNextOffset, (int)lengthToRead);

                    mappingTransferNextOffset += lengthToRead;
                }
            }
        }

        /// <summary>
        /// Fetches one chunk, rejects it if the server marks its CRC invalid or returns a different
        /// length than requested, then writes it at its offset. Failures are recorded as the shared
        /// error (ALTERR_REPLICATIONTRANSMITTER_011 unless already coded).
        /// </summary>
        private void DownloadMappingChunk(Guid fileTransferGuid, long offset, int length, Stream saveStream) {
            try {
                var response = SendCallWithRetries(p => p.DownloadMappingFileChunk(sessionId, fileTransferGuid, offset, length));
                response?.ThrowIfError();

                if (!response.IsCRCValid) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Invalid CRC {response.CRC} Offset {offset} Length {length}");
                    throw new InvalidOperationException("ALTERR_REPLICATIONTRANSMITTER_009");
                }

                if (response.Data.Length != length) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"Invalid Length {response.Data.Length} Requested Length {length}");
                    throw new InvalidOperationException("ALTERR_REPLICATIONTRANSMITTER_010");
                }

                // Seek and Write must happen as one step, because parallel chunk downloads share
                // this stream; locking on it keeps another thread from moving the position in
                // between.
                lock (saveStream) {
                    saveStream.Seek(offset, SeekOrigin.Begin);
                    saveStream.Write(response.Data, 0, response.Length);
                }
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"Unable to send mapping data to target", ex);
                SetError(ex, new Exception("ALTERR_REPLICATIONTRANSMITTER_011"), canThrow: false);
            }
        }
    }
}
