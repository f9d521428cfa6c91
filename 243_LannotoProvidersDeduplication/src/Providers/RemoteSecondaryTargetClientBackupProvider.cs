/*
 * Drives the client side of a secondary backup transfer to a remote offsite server over an
 * OffsiteBus that is built on an encrypted TCP data connection. The constructor derives the
 * session key and opens the bus, and Start reads the server's first control command; when a backup
 * is required it starts four worker threads that pull progress events, VM config events and block
 * requests from the bus and raise them to subscribers. Block requests pass through a one-slot
 * queue from the pulling thread to a processor thread, which raises BlockRequestEvent. Callers
 * push VM config, mapping data and blocks back through the bus. End closes the queue, does an end
 * handshake with a timeout, disposes the bus, joins the threads and clears the key, and handler
 * failures are reported to subscribers as an error ProgressEvent.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Obs.SharedContracts.Data;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.AosV7.Helpers;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class RemoteSecondaryTargetClientBackupProvider : ISecondaryTargetBackupProvider
    {
        /// <summary>
        /// Throttles the periodic trace lines: each counter logs when the current time passes its
        /// next-progress mark and then moves that mark one minute ahead.
        /// </summary>
        private static readonly TimeSpan ProgressUpdateInterval = TimeSpan.FromMinutes(1.0);

        /// <summary>
        /// Holds one item and links BlockRequestThreadMethod, which fills it, to
        /// BlockProcessorThreadMethod, which drains it; End clears and closes it, and the processor
        /// loop stops once Dequeue returns false.
        /// </summary>
        private readonly BlockingQueueV2<BlockTransferBackupEventArgs> blockRequestsQueue =
            new BlockingQueueV2<BlockTransferBackupEventArgs>(1);

        /// <summary>
        /// AES-256 session key built from the start response; End clears it and sets it to null.
        /// </summary>
        private Lannoto.Common.Encryption.EncryptionKey encKeyBus;
        private OffsiteBus bus;
        private readonly IBackupControllerOptions backupControllerOptions;
        private readonly IOBSCommonOptions obsCommonOptions;
        private readonly ConnectionHelper _connectionHelper;
        /// <summary>
        /// Set by the first End call so that later calls return at once.
        /// </summary>
        private bool ended;

        private Thread progressThread;
        private Thread transferredVmConfigThread;
        private Thread blockRequestThread;
        private Thread blockProcessorThread;

        /// <summary>
        /// Each counter below is changed only by RaiseRequestBlockEvent or RaiseProgressEvent,
        /// which run on the processor thread and the progress thread.
        /// </summary>
        private ulong blockRequestEventCount;
        private ulong progressEventCount;

        /// <summary>
        /// Starting at the current time makes the first event of each kind get logged at once.
        /// </summary>
        private DateTime blockRequestEventNextProgress = DateTime.UtcNow;
        private DateTime progressEventNextProgress = DateTime.UtcNow;


        /// <summary>
        /// Reports a failure to subscribers as an EndTransferError progress event instead of
        /// throwing, so the worker thread that calls it keeps running. The trace line uses
        /// null-conditional access, so a null exception is still logged. If a ProgressEvent handler
        /// throws, that exception is only logged as a warning.
        /// </summary>
        private void KillClientOperation(Exception ex)
        {
            Tracer.Info("Killing operation (" + ex?.GetType().Name + ": " + ex?.Message +
                        "), propagating error via ProgressEvent", this);
            try
            {
                ProgressEvent?.Invoke(this,
                    SecondaryProgressEventArgs.CreateError(SecondaryProgressEventArgs.OperationType.EndTransferError,
                        ex));
            }
            catch (Exception ex2)
            {
                Tracer.Warn("Failed to propagate error", ex2, this);
            }
        }

        /// <summary>
        /// Wraps any connection failure in a DedupException whose code depends on FirstConnect:
        /// DataConnectionFailed if the helper reports a first connect, and DataConnectionLost
        /// otherwise. The constructor calls it once and also passes it to the bus as a delegate.
        /// </summary>
        private Stream EstablishDataConnection()
        {
            try
            {
                return _connectionHelper.EstablishDataConnection();
            }
            catch (Exception ex)
            {
                throw new DedupException(
                    _connectionHelper.FirstConnect
                        ? DedupException.Codes.DataConnectionFailed
                        : DedupException.Codes.DataConnectionLost,
                    ex);
            }
        }

        /// <summary>
        /// Raises progress events until RaiseProgressEvent pulls a null. An
        /// ObjectDisposedException, which can come when End disposes the bus, is logged at info
        /// level as a normal stop. An exception thrown by a ProgressEvent handler ends this thread
        /// with an error trace and is not passed to KillClientOperation.
        /// </summary>
        private void ProgressThreadMethod()
        {
            Tracer.Info("Thread started", this);
            try
            {
                while (RaiseProgressEvent())
                {
                }

                return;
            }
            catch (ObjectDisposedException disposedEx)
            {
                Tracer.Info("Object disposed: " + disposedEx.ObjectName, this);
                return;
            }
            catch (Exception ex)
            {
                Tracer.Error("Thread error: " + ex.GetType().FullName + " - " + ex.Message, this);
                return;
            }
            finally
            {
                Tracer.Info("Thread finished", this);
            }
        }

        /// <summary>
        /// Forwards VM config events until the bus returns null. A throwing handler is reported
        /// through KillClientOperation, and the loop goes on with the next event.
        /// </summary>
        private void TransferredVmConfigThreadMethod()
        {
            Tracer.Info("Thread started", this);
            try
            {
                VmConfigDetailsEventArgs eventDetails;

                do
                {
                    Tracer.Info("Pulling VM Config event", this);
                    eventDetails = bus.ConfigEvents.PullEvent();
                    if (eventDetails == null)
                    {
                        Tracer.Info("No more VM Config events", this);
                        // In a do-while, continue jumps to the condition, which is false for a
                        // null event, so this leaves the loop.
                        continue;
                    }

                    try
                    {
                        Tracer.Info("Raising VM Config event", this);
                        TransferredVmConfigEvent?.Invoke(this, eventDetails);
                    }
                    catch (Exception ex)
                    {
                        KillClientOperation(ex);
                    }
                } while (eventDetails != null);

                return;
            }
            catch (ObjectDisposedException disposedEx)
            {
                Tracer.Info("Object disposed: " + disposedEx.ObjectName, this);
                return;
            }
            catch (Exception ex)
            {
                Tracer.Error("Thread error: " + ex.GetType().FullName + " - " + ex.Message, this);
                return;
            }
            finally
            {
                Tracer.Info("Thread finished", this);
            }
        }

        /// <summary>
        /// Moves block requests from the bus into blockRequestsQueue, so the event handlers run on
        /// the processor thread and not on this one. A null pull ends the loop, so no null is ever
        /// put in the queue.
        /// </summary>
        private void BlockRequestThreadMethod()
        {
            Tracer.Info("Thread started", this);

            ulong eventsPulled = 0;
            var nextProgress = DateTime.UtcNow;

            try
            {
                BlockTransferBackupEventArgs eventDetails;
                do
                {
                    eventDetails = bus.BlockTransferEvents.PullEvent();

                    // Jumps to the loop condition, which ends the loop on null.
                    if (eventDetails == null)
                        continue;

                    eventsPulled++;
                    if (DateTime.UtcNow >= nextProgress)
                    {
                        Tracer.Info($"Pulled {eventsPulled} events", this);
                        nextProgress = DateTime.UtcNow + ProgressUpdateInterval;
                    }

                    try
                    {
                        // A failed enqueue is reported as an error progress event, and pulling
                        // goes on.
                        blockRequestsQueue.ForceEnqueue(eventDetails);
                    }
                    catch (Exception ex)
                    {
                        KillClientOperation(ex);
                    }
                } while (eventDetails != null);

                // Reached only after the bus returned null.
                Tracer.Info("Received null event", this);
                return;
            }
            catch (ObjectDisposedException disposedEx)
            {
                Tracer.Info("Object disposed: " + disposedEx.ObjectName, this);
                return;
            }
            catch (Exception ex)
            {
                Tracer.Error("Thread error: " + ex.GetType().FullName + " - " + ex.Message, this);
                return;
            }
            finally
            {
                Tracer.Trace("Thread finished", this);
            }
        }

        /// <summary>
        /// Takes queued block requests with no deadline and raises BlockRequestEvent for each one.
        /// Any exception, including a handler exception rethrown by RaiseRequestBlockEvent, stops
        /// this thread and is reported through KillClientOperation. Unlike the other threads, it
        /// has no special case for ObjectDisposedException.
        /// </summary>
        private void BlockProcessorThreadMethod()
        {
            Tracer.Info("Thread started", this);

            try
            {
                var blockProcessorEventCount = 0ul;
                var blockProcessorEventNextProgress = DateTime.UtcNow;

                while (blockRequestsQueue.Dequeue(out var blockRequest, Deadline.Infinite))
                {
                    blockProcessorEventCount++;
                    if (DateTime.UtcNow >= blockProcessorEventNextProgress)
                    {
                        Tracer.Info($"{nameof(blockProcessorThread)} pulled {blockProcessorEventCount} events", this);
                        blockProcessorEventNextProgress = DateTime.UtcNow + ProgressUpdateInterval;
                    }

                    RaiseRequestBlockEvent(blockRequest);
                }

                return;
            }
            catch (Exception ex)
            {
                Tracer.Error("Thread error, ABORTING", WrappedException.Unwrap(ex), this);
                KillClientOperation(ex);
            }
            finally
            {
                Tracer.Trace("Thread finished", this);
            }

            // Reached only after the catch block has reported the error.
            return;
        }

        /// <summary>
        /// The request thread never enqueues null, so a null here is treated as a broken invariant
        /// and thrown, which stops the processor thread through its catch.
        /// </summary>
        private void RaiseRequestBlockEvent(BlockTransferBackupEventArgs eventDetails)
        {
            if (eventDetails == null)
            {
                Tracer.Error($"Unexpected null block request event (raised {blockRequestEventCount} events)", this);
                throw new InvalidOperationException();
            }

            blockRequestEventCount++;
            if (DateTime.UtcNow >= blockRequestEventNextProgress)
            {
                Tracer.Info($"Raising block request event, {blockRequestEventCount} events raised thus far", this);
                blockRequestEventNextProgress = DateTime.UtcNow + ProgressUpdateInterval;
            }

            try
            {
                BlockRequestEvent?.Invoke(this, eventDetails);
            }
            catch (Exception ex)
            {
                Tracer.Error("Error invoking BlockRequestEvent handler", WrappedException.Unwrap(ex), this);
                // Rethrown so that BlockProcessorThreadMethod stops and reports the failure.
                throw;
            }
        }

        /// <summary>
        /// Pulls one progress event and raises it, and returns false when the bus returns null to
        /// mark the end of progress events. Handler exceptions are not caught here, so they reach
        /// ProgressThreadMethod.
        /// </summary>
        private bool RaiseProgressEvent()
        {
            var eventDetails = bus.ProgressEvents.PullEvent();

            if (eventDetails == null)
            {
                Tracer.Info("No more progress events", this);
                return false;
            }

            progressEventCount++;
            if (DateTime.UtcNow >= progressEventNextProgress)
            {
                Tracer.Info($"Pulled progress event, {progressEventCount} events raised thus far", this);
                progressEventNextProgress = DateTime.UtcNow + ProgressUpdateInterval;
            }

            ProgressEvent?.Invoke(this, eventDetails);

            return true;
        }

        /// <summary>
        /// Checks its arguments, builds the session key and connection helper, and opens the first
        /// data connection at once, so an unreachable server makes construction fail with the
        /// DedupException from EstablishDataConnection.
        /// </summary>
        public RemoteSecondaryTargetClientBackupProvider(
            string serverAddress,
            StartBusTransferResponse startBusTransferResponse,
            IBackupControllerOptions backupControllerOptions,
            IOBSCommonOptions obsCommonOptions,
            IOBSClientOptions obsClientOptions,
            IConcurrencyConfig concurrencyConfig
        )
        {
            if (serverAddress == null)
                throw new ArgumentNullException(nameof(serverAddress));
            if (startBusTransferResponse == null)
                throw new ArgumentNullException(nameof(startBusTransferResponse));
            if (backupControllerOptions == null)
                throw new ArgumentNullException(nameof(backupControllerOptions));
            if (obsCommonOptions == null)
                throw new ArgumentNullException(nameof(obsCommonOptions));
            if (obsClientOptions == null)
                throw new ArgumentNullException(nameof(obsClientOptions));
            this.backupControllerOptions = backupControllerOptions;
            this.obsCommonOptions = obsCommonOptions;

            encKeyBus = Lannoto.Common.Encryption.EncryptionKey.Create(EncryptionAlgorithm.Aes256,
                startBusTransferResponse.SessionEncryptionKey);
            encKeyBus.ZeroIv();

            // The authorisation token is sent as its UTF-8 bytes.
            _connectionHelper = new ConnectionHelper(
                serverAddress,
                startBusTransferResponse.TcpPort,
                Encoding.UTF8.GetBytes(startBusTransferResponse.AuthorisationToken),
                obsCommonOptions,
                obsClientOptions);

            Tracer.Info("Creating offsite bus", this);

            // The first argument is a connection that is already open; the method group lets the
            // bus open further connections through the same error mapping.
            bus = new OffsiteBus(
                EstablishDataConnection(),
                concurrencyConfig.BufferDegreeOfParallelism,
                encKeyBus,
                EstablishDataConnection,
                obsCommonOptions.BusMaxPayloadSize
            );

            Tracer.Info("Offsite bus created", this);
        }

        /// <summary>
        /// Must be called after construction and before any transfer method, and blocks until the
        /// server sends its first control command. It returns false without starting any thread
        /// when the server reports that no backup is required, or throws if the server reports an
        /// error or sends any other command.
        /// </summary>
        public bool Start()
        {
            Tracer.Info("Starting target", this);

            var command = bus.ReceiveControlCommand();

            switch (command)
            {
                case OffsiteBus.ControlCommand.ErrorReport:

                    // On ErrorReport, the server's error details come in the next progress event.
                    var eventDetails = bus.ProgressEvents.PullEvent();

                    // The fallback is used only when the reported error is null, since the parser
                    // returns true for every non-null error.
                    if (!TryParseOffsiteServerError(eventDetails.Error, out var error))
                        error = new InvalidOperationException("Server failed to start");

                    Tracer.Error("Throwing server exception", error, this);

                    throw error;

                case OffsiteBus.ControlCommand.StartBackup:

                    // A boolean that follows StartBackup on the control channel says whether the
                    // transfer goes on.
                    var backupRequired = bus.ControlReader.ReadBoolean();

                    Tracer.Info("Backup required = " + backupRequired, this);

                    if (backupRequired)
                    {
                        Tracer.Info("Starting progress thread", this);
                        progressThread =
                            Threads.Create(ProgressThreadMethod, nameof(ProgressThreadMethod));
                        progressThread.Start();

                        Tracer.Info("Starting transferred config thread", this);
                        transferredVmConfigThread =
                            Threads.Create(TransferredVmConfigThreadMethod, nameof(TransferredVmConfigThreadMethod));
                        transferredVmConfigThread.Start();

                        Tracer.Info("Starting block request thread", this);
                        blockRequestThread =
                            Threads.Create(BlockRequestThreadMethod, nameof(BlockRequestThreadMethod));
                        blockRequestThread.Start();

                        Tracer.Info("Starting block processor thread", this);
                        blockProcessorThread =
                            Threads.Create(BlockProcessorThreadMethod, nameof(BlockProcessorThreadMethod));
                        blockProcessorThread.Start();
                    }

                    Tracer.Info("Exiting start", this);
                    return backupRequired;

                default:
                    throw new InvalidOperationException("Received unexpected command: " + command);
            }
        }

        /// <summary>
        /// Returns false only for a null error, and true otherwise, with either a LannotoError or
        /// the original exception. Parsing is tried only when the message has no ALTERR_ prefix
        /// (case ignored): the text after the last "|^|" is read as an ExceptionInfo in JSON form.
        /// For example, in "abc|^|{...}" LastIndexOf gives 3, so the index is 6 and the JSON part
        /// is read.
        /// </summary>
        private bool TryParseOffsiteServerError(Exception error, out Exception parsedError)
        {
            parsedError = null;

            if (error == null) return false;

            // If message doesn't start with an error code
            if (!error.Message.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
            {
                // Try to parse server's message
                try
                {
                    var operation = error.Message;
                    var index = operation.LastIndexOf("|^|") + 3;
                    var serverException =
                        JsonSerializerHelper.DeserializeFromString<ExceptionInfo>(
                            operation.Substring(index, operation.Length - index));

                    Tracer.Info("Server exception", serverException, this);

                    // If exception is an LannotoError
                    if (serverException.ContainsErrorInfo)
                    {
                        // When ContainsErrorInfo is set, the message of the server exception holds
                        // a serialized ErrorInfo.
                        var errorInfo =
                            JsonSerializerHelper.DeserializeFromString<ErrorInfo>(serverException.Message);

                        parsedError = new LannotoError(errorInfo);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to extract server exception", ex, this);
                }
            }

            // Used for ALTERR_ messages, for failed parsing, and for server exceptions that carry
            // no error info.
            parsedError = error;
            return true;
        }

        /// <summary>
        /// Sends the config id and plaintext checksum as the command header, then streams the
        /// config content and signals end of stream. The source stream is created by calling the
        /// delegate and is disposed afterwards.
        /// </summary>
        public void TransferVmConfig(VmConfigDetails vmConfig)
        {
            bus.SendControlCommand(OffsiteBus.ControlCommand.TransferVmConfig, writer =>
            {
                writer.Write(vmConfig.Id);
                writer.Write(vmConfig.PlaintextChecksum);
            });

            using (var sourceStream = vmConfig.SourceStream.Invoke())
            {
                sourceStream.CopyTo(bus.ConfigStream);
                bus.ConfigStream.SignalEndOfStream();
            }
        }

        public event EventHandler<VmConfigDetailsEventArgs> TransferredVmConfigEvent;

        /// <summary>
        /// Sends the non-blank block count in Compact encoding as the command header, then copies
        /// the mapping stream and signals end of stream. This method takes ownership of
        /// sourceStream and disposes it.
        /// </summary>
        public void TransferMappingData(
            ulong nonBlankBlockCount,
            Stream sourceStream)
        {
            Action<BinaryWriter> writeInitBackup = writer =>
            {
                var nonBlankBlockCountBytes = Compact.GetBytes(nonBlankBlockCount);
                writer.Write(nonBlankBlockCountBytes);
            };

            bus.SendControlCommand(
                OffsiteBus.ControlCommand.TransferMappingDb,
                writeInitBackup
            );

            using (sourceStream)
            {
                sourceStream.CopyTo(bus.MappingStream);
                bus.MappingStream.SignalEndOfStream();
            }
        }

        public event EventHandler<BlockTransferBackupEventArgs> BlockRequestEvent;

        /// <summary>
        /// Pushes the payload onto the bus's block transfer channel, which is how replies to
        /// BlockRequestEvent go back to the server.
        /// </summary>
        public void TransferBlock(BlockWithPayload block)
        {
            bus.BlockTransfer.PushBlock(block);
        }

        public event EventHandler<SecondaryProgressEventArgs> ProgressEvent;

        /// <summary>
        /// Marks the connection helper as ending and tells the server to abort, logging and
        /// dropping any send failure. It neither stops the worker threads nor disposes the bus; End
        /// does that.
        /// </summary>
        public void AbortBackup(bool userAbort)
        {
            Tracer.Info("Aborting", this);

            _connectionHelper.Ending = true;

            try
            {
                bus?.SendControlCommand(OffsiteBus.ControlCommand.AbortBackup, null);
            }
            catch (Exception ex)
            {
                // Swallow any exception
                Tracer.Warn("Failed sending abort to server", ex, this);
            }

            Tracer.Info("Aborted", this);
        }

        /// <summary>
        /// The order matters: the queue is closed first so the processor thread stops, then the end
        /// handshake runs, then the bus is disposed before the threads are joined, and the key is
        /// cleared last. A second call returns at once.
        /// </summary>
        public void End()
        {
            if (ended)
            {
                Tracer.Trace("Already ended", this);
                return;
            }

            ended = true;
            Tracer.Info("Ending", this);

            _connectionHelper.Ending = true;
            blockRequestsQueue.ClearAndClose();

            Tracer.Info("Closed queue", this);

            try
            {
                // The local copy makes the ACK wait use the same bus instance that got the end
                // command.
                var busCopy = bus;

                if (busCopy != null)
                {
                    busCopy.SendControlCommand(OffsiteBus.ControlCommand.EndSecondaryTransfer, null);

                    Tracer.Info("Waiting for end ACK", this);

                    // The ACK is read on a separate invoker thread so the wait can be bounded by
                    // EndSecondaryBackupTimeout.
                    using (var invoker = new PromiseInvokerThread(
                               name: "WaitForAOSServerEnd"))
                    {
                        invoker.Start();
                        var command = (OffsiteBus.ControlCommand)invoker.InvokeAndWait(
                            promise: new Promise(() => busCopy.ReceiveControlCommand()),
                            deadline: backupControllerOptions.EndSecondaryBackupTimeout,
                            argument: null);

                        // Any other reply counts as a failed handshake; the catch below logs it.
                        if (command != OffsiteBus.ControlCommand.EndSecondaryTransfer)
                            throw new InvalidOperationException("End ACK not received");
                    }

                    Tracer.Info("ACK Received", this);

                    // After the ACK there is a set pause before the bus is disposed.
                    Thread.Sleep(obsCommonOptions.EndWaitBeforeBusDispose);
                }
            }
            catch (Exception ex)
            {
                // A failed or timed-out handshake is only logged, so disposal and joining still
                // run.
                Tracer.Warn("Failed sending end to server", ex, this);
            }

            // Disposal comes before the join; the worker threads treat an ObjectDisposedException
            // as a normal stop.
            bus?.Dispose();

            // Joins every worker thread with the same timeout that bounds the end handshake.
            Threads.Join(new[] { progressThread, transferredVmConfigThread, blockRequestThread, blockProcessorThread
                }, backupControllerOptions.EndSecondaryBackupTimeout, this);

            bus = null;

            // The key is cleared before its reference is dropped.
            if (encKeyBus != null)
            {
                encKeyBus.Clear();
                encKeyBus = null;
            }

            Tracer.Info("Ended", this);
        }
    }
}
