/*
 * Runs the client side of a backup to a remote secondary target over an OffsiteBus carried on an
 * authenticated TCP connection. The public constructor builds an AES-256 session key from the
 * transfer response and opens the first connection. It then creates the bus and passes
 * EstablishDataConnection to it as a callback, so reconnections share one attempt budget. Start
 * reads the server's first control command and, when a backup is required, starts four tasks. They
 * relay progress and config events, and they hand block requests through a blocking queue to a
 * processor that raises BlockRequestEvent. Callers then push config, the encoded mapping and
 * blocks. End closes the queue, exchanges End with the server, disposes the bus, waits for the
 * tasks and clears the key.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.AosV7.Helpers;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Contracts.Backup;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Encoder = Lannoto.Store.Operation.Providers.DataTransfer.MappingTransfer.Encoder;

// ReSharper disable All

namespace Lannoto.Store.AosV7
{
    /// <summary>
    /// Shared state across its tasks is backupState, which receives local and server errors, the
    /// ending flag, which stops reconnects, and blockRequestsQueue.
    /// </summary>
    public class RemoteSecondaryTargetClientBackupProvider : ISecondaryTargetBackupProvider
    {
        /// <summary>
        /// The default buffer size used when writing the encoded mapping.
        /// </summary>
        private const int DefaultBufferSize = 2 * 1024 * 1024;

        /// <summary>
        /// The name of the temporary file used to store a compressed representation of the mapping.
        /// </summary>
        internal const string MappingEncodingFileName = "MapData.bin";

        /// <summary>
        /// Error code of the server when it aborts an operation.
        /// </summary>
        private const string ServerAbortCode = "SERVERABORT";


        /// <summary>
        /// Host name used for each TCP connection; the port comes from startBusTransferResponse.
        /// </summary>
        private readonly string serverAddress;
        private readonly StartBusTransferResponse startBusTransferResponse;

        /// <summary>
        /// Counted across every call of EstablishDataConnection, including reconnects made by the
        /// bus, so MaxFailedConnectionAttempts limits the whole operation and not a single
        /// reconnect.
        /// </summary>
        private int totalConnectionAttempts = 0;
        private TcpClient clientConnection;

        /// <summary>
        /// Session key built from the server's response; End clears it and sets it to null.
        /// </summary>
        private EncryptionKey encKeyBus = null;
        private OffsiteBus bus;

        /// <summary>
        /// Both counters are incremented on every call and appear only in trace messages.
        /// </summary>
        private ulong blockRequestEventCount = 0;
        private ulong progressEventCount = 0;

        /// <summary>
        /// When a deadline has expired, the current event is traced and the deadline is reset to
        /// one minute ahead, so detailed tracing happens at most about once a minute per event
        /// kind.
        /// </summary>
        private Deadline traceBlockRequestDeadline = default(Deadline);
        private Deadline traceProgressDeadline = default(Deadline);
        /// <summary>
        /// Decouples reading block requests from the bus from running the handlers. ForceEnqueue
        /// adds from the request task, Dequeue feeds the processor task, and ClearAndClose in End
        /// makes the processor's loop end.
        /// </summary>
        readonly BlockingQueueV2<BlockTransferBackupEventArgs> blockRequestsQueue = new BlockingQueueV2<BlockTransferBackupEventArgs>(initialCapacity: 1);

        private readonly IOBSClientOptions obsClientOptions;
        private readonly IOBSCommonOptions obsCommonOptions;

        /// <summary>
        /// Stays null when Start finds no backup is required, and End then skips waiting for tasks.
        /// </summary>
        private Task[] tasks;

        /// <summary>
        /// Set by Start or by the internal constructor; errors from any task, from the server or
        /// from the mapping upload are recorded here.
        /// </summary>
        private OperationState backupState;
        /// <summary>
        /// Set by AbortBackup and End; EstablishDataConnection checks it before each attempt and
        /// after each delay, so no new connection is opened once the operation winds down.
        /// </summary>
        private bool ending;


        public RemoteSecondaryTargetClientBackupProvider
        (
            string serverAddress,
            StartBusTransferResponse startBusTransferResponse,
            IOBSClientOptions obsClientOptions,
            IOBSCommonOptions obsCommonOptions,
            IConcurrencyConfig concurrencyConfig
        )
        {
            // The port and authorisation token used by EstablishDataConnection both come from
            // startBusTransferResponse, so both arguments must be present before any connection is
            // tried.
            if (serverAddress == null)
            {
                throw new ArgumentNullException(nameof(serverAddress));
            }
            if (startBusTransferResponse == null)
            {
                throw new ArgumentNullException(nameof(startBusTransferResponse));
            }

            this.serverAddress = serverAddress;
            this.startBusTransferResponse = startBusTransferResponse;
            this.obsClientOptions = obsClientOptions ?? throw new ArgumentNullException(nameof(obsClientOptions));
            this.obsCommonOptions = obsCommonOptions ?? throw new ArgumentNullException(nameof(obsCommonOptions));

            // The key must exist before the bus is built because the bus receives it for the whole
            // session.
            encKeyBus = EncryptionKey.Create(EncryptionAlgorithm.Aes256, startBusTransferResponse.SessionEncryptionKey);
            encKeyBus.ZeroIv();

            Tracer.Info(message: "Instantiating", caller: this);

            // EstablishDataConnection runs once here for the initial stream and is also passed as
            // a delegate so the bus can call it again to reconnect; if every attempt fails, the
            // constructor throws AosV7Exception with code FailedToConnectToAos.
            this.bus = new OffsiteBus(EstablishDataConnection(), concurrencyConfig.BufferDegreeOfParallelism, this.encKeyBus, EstablishDataConnection, this.obsCommonOptions.BusMaxPayloadSize);

            Tracer.Info(message: "Offsite bus created", caller: this);
        }

        /// <summary>
        /// Builds an instance with no bus, key or connection; only members that need just the
        /// options and backupState, such as EncodeMapping, have what they need.
        /// </summary>
        internal RemoteSecondaryTargetClientBackupProvider
        (
            IOBSClientOptions obsClientOptions,
            IOBSCommonOptions obsCommonOptions,
            OperationState backupState
        )
        {
            this.obsClientOptions = obsClientOptions ?? throw new ArgumentNullException(nameof(obsClientOptions));
            this.obsCommonOptions = obsCommonOptions ?? throw new ArgumentNullException(nameof(obsCommonOptions));
            this.backupState = backupState;
        }

        /// <summary>
        /// If not already closed, closes the connection.
        /// </summary>
        private void DisposeConnection()
        {
            // Nulling the field after disposal makes repeated calls harmless and lets each
            // connection attempt start from a clean state.
            if (clientConnection != null)
            {
                Tracer.Info(message: "Closing connection", caller: this);
                clientConnection.Dispose();
                clientConnection = null;
                Tracer.Info(message: "Connection closed", caller: this);
            }
        }

        /// <summary>
        /// Kills the operation by setting the specified exception as its error.
        /// </summary>
        /// <param name="ex">The exception to report.</param>
        private void KillClientOperation(Exception ex)
        {
            Tracer.Info(message: $"Killing operation ({ex?.GetType().Name}: {ex?.Message})", caller: this);
            // Records the failure as LocalFailure on the shared state rather than throwing, so the
            // calling task can keep running or exit on its own terms.
            this.backupState.SetError(ex, OperationStateType.LocalFailure);
            Tracer.Info(message: "Killed operation", caller: this);
        }

        /// <summary>
        /// Opens a connection to the server and sends the authentication token.
        /// </summary>
        /// <returns>An initialized <see cref="Stream"/> to the underlying connected <see cref="TcpClient"/>.</returns>
        private Stream EstablishDataConnection()
        {
            int consecutiveAttempts = 0;

            // Assigned fresh on each call, so the consecutive-failure timeout applies to one
            // connect or reconnect sequence.
            Deadline deadline = obsCommonOptions.ConsecutiveFailedConnectionAttemptsTimeout;

            Exception lastException = null;

            // Decides which error code is thrown: FailedToConnectToAos if no attempt had been made
            // before this call, FailedToReconnectToAos otherwise.
            Boolean firstAttempt = totalConnectionAttempts == 0;

            // Four limits stop the loop. For example, with MaxConsecutiveFailedConnectionAttempts
            // 3 and MaxFailedConnectionAttempts 10, each call tries at most three times, and once
            // ten attempts have been used over the life of the provider, later calls make none and
            // throw at once.
            while ((consecutiveAttempts < obsClientOptions.MaxConsecutiveFailedConnectionAttempts) && (totalConnectionAttempts < obsCommonOptions.MaxFailedConnectionAttempts) && (!deadline.Expired) && (!ending))
            {
                if (consecutiveAttempts > 0)
                {
                    Tracer.Info(message: "Waiting before attempting to reconnect", caller: this);
                    // The delay is applied only between attempts of the same call, never before
                    // the first one.
                    Thread.Sleep(obsClientOptions.ConsecutiveFailedConnectionAttemptsDelay);
                    // Re-checked after the sleep so an End or abort issued during the delay does
                    // not trigger another connection.
                    if (ending)
                    {
                        break;
                    }
                }

                // Prepare for next attempt.
                consecutiveAttempts++;
                totalConnectionAttempts++;

                try
                {
                    // Ensure previous failed instance is closed.
                    DisposeConnection();

                    Tracer.Info(message: $"Connecting to {serverAddress}:{startBusTransferResponse.TcpPort}" + $" (attempt {totalConnectionAttempts}, consecutive attempt {consecutiveAttempts})", caller: this);

                    // Open connection and send authentication token.
                    clientConnection = new TcpClient(serverAddress, startBusTransferResponse.TcpPort);
                    // The TcpClient stays in clientConnection so the next attempt, or a later
                    // reconnect, can dispose it.
                    NetworkStream NetStream = clientConnection.GetStream();

                    // The UTF-8 bytes of the authorisation token are wrapped in a TxFrame limited
                    // to BusMaxPayloadSize, and the framed raw bytes are the first thing written
                    // on the new stream.
                    byte[] authenticationToken = new TxFrame(Encoding.UTF8.GetBytes(startBusTransferResponse.AuthorisationToken), obsCommonOptions.BusMaxPayloadSize).RawData;
                    NetStream.Write(authenticationToken, 0, authenticationToken.Length);
                    Tracer.Info(message: "Connected", caller: this);

                    return NetStream;
                }
                catch (Exception x)
                {
                    Tracer.Error(message: "Connection failed", error: x, caller: this);
                    // Keeps the first failure of this call as the inner exception, not the latest.
                    lastException = lastException ?? x;
                }
            }
            if (ending)
            {
                Tracer.Info(message: $"Operation is ending, cannot reconnect", caller: this);
                // While ending, the caller receives null instead of an exception.
                return null;
            }
            Tracer.Info(message: $"Too many failed connection attempts to {serverAddress}:{startBusTransferResponse.TcpPort}" + $" (attempt {totalConnectionAttempts}, consecutive attempt {consecutiveAttempts})", caller: this);
            throw new AosV7Exception(firstAttempt ? "FailedToConnectToAos" : "FailedToReconnectToAos", lastException);
        }

        /// <summary>
        /// Implements the Progress thread method.
        /// </summary>
        private void ProgressThreadMethod()
        {
            // Runs until RaiseProgressEvent returns false; an exception only ends the loop with a
            // trace and is not recorded on backupState.
            Tracer.Info(message: "Progress Thread started", caller: this);
            try
            {
                while (RaiseProgressEvent()) ;
            }
            catch (Exception x)
            {
                Tracer.Error(message: $"Progress Thread error: {x.GetType().FullName} - {x.Message}", caller: this);
            }
            finally
            {
                Tracer.Info(message: "Progress Thread finished", caller: this);
            }

        }

        /// <summary>
        /// Implements the TransferredEntityConfig thread method.
        /// </summary>
        private void TransferredEntityConfigThreadMethod()
        {
            Tracer.Info(message: "Transferred Entity Config Thread started", caller: this);
            try
            {
                // A failing TransferredVmConfigEvent handler marks the operation as failed but
                // does not stop the loop, so later config events are still pulled and raised.
                while (true)
                {
                    Tracer.Info(message: "Pulling Entity Config event", caller: this);
                    VmConfigDetailsEventArgs eventDetails = this.bus.ConfigEvents.PullEvent();
                    // A null event means the bus has no more config events and ends the task.
                    if (eventDetails == null)
                    {
                        Tracer.Info(message: "No more Entity Config events", caller: this);
                        break;
                    }
                    try
                    {
                        Tracer.Info(message: "Raising Entity Config event", caller: this);
                        TransferredVmConfigEvent?.Invoke(this, eventDetails);
                        Tracer.Info(message: "Entity Config event raised", caller: this);
                    }
                    catch (Exception x)
                    {
                        this.KillClientOperation(x);
                    }
                }
            }
            catch (Exception x)
            {
                Tracer.Error(message: $"Transferred Entity Config error: {x.GetType().FullName} - {x.Message}", caller: this);
            }
            finally
            {
                Tracer.Info(message: "Transferred Entity Config finished", caller: this);
            }
        }

        /// <summary>
        /// Implements the Block Requests thread method.
        /// </summary>
        private void BlockRequestThreadMethod()
        {
            Tracer.Info(message: "Block Request Thread started", caller: this);
            try
            {
                // Only moves requests from the bus into blockRequestsQueue, so pulling from the
                // bus never waits on slow handlers.
                for (; ; )
                {
                    BlockTransferBackupEventArgs eventArgs = this.bus.BlockTransferEvents.PullEvent();
                    // Null from PullEvent ends the pump; the processor keeps draining what is
                    // queued until the queue is closed.
                    if (eventArgs == null)
                    {
                        Tracer.Info(message: "Block Request Thread received null event", caller: this);
                        break;
                    }
                    try
                    {
                        blockRequestsQueue.ForceEnqueue(eventArgs);
                    }
                    catch (Exception x)
                    {
                        this.KillClientOperation(x);
                    }
                }
            }
            catch (Exception x)
            {
                Tracer.Info(message: $"Block Request Thread error: {x.GetType().FullName} - {x.Message}", caller: this);
            }
            finally
            {
                Tracer.Info(message: "Block Request Thread finished", caller: this);
            }
        }

        /// <summary>
        /// Implements the Block Processor thread method.
        /// </summary>
        private void BlockProcessorThreadMethod()
        {
            Tracer.Info(message: "Block Processor Thread started", caller: this);
            try
            {
                BlockTransferBackupEventArgs blockRequestEventDetails;
                // Dequeue returning false, once End has called ClearAndClose, is the normal exit.
                while (blockRequestsQueue.Dequeue(out blockRequestEventDetails))
                {
                    RaiseRequestBlockEvent(blockRequestEventDetails);
                }
            }
            catch (Exception x)
            {
                // Any exception thrown by a block handler stops all further block processing and
                // marks the operation as a local failure.
                Tracer.Error(message: $"Block Processor Thread error, ABORTING", error: x, caller: this);
                this.KillClientOperation(x);
            }
            finally
            {
                Tracer.Info(message: "Block Processor Thread finished", caller: this);
            }
        }

        /// <summary>
        /// Raises a BlockRequestEvent event.
        /// </summary>
        /// <param name="eventDetails">The event details.</param>
        private void RaiseRequestBlockEvent(BlockTransferBackupEventArgs eventDetails)
        {
            // Incremented before the null check so the trace for a null event shows its sequence
            // number.
            this.blockRequestEventCount++;

            // The same flag gates every trace for this event, so a traced event is followed from
            // receipt to completion.
            bool traceThisEvent = this.traceBlockRequestDeadline.Expired;
            if (traceThisEvent)
            {
                Tracer.Info(message: $"Received block request event #{this.blockRequestEventCount}", caller: this);
                this.traceBlockRequestDeadline = TimeSpan.FromMinutes(1);
            }

            if (eventDetails == null)
            {
                Tracer.Info(message: $"Unexpected null block request event #{this.blockRequestEventCount}", caller: this);
                throw new InvalidOperationException("Unexpected null block request event");
            }

            if (traceThisEvent)
            {
                Tracer.Info(message: "Raising block request event", caller: this);
            }
            try
            {
                // The exception is logged and rethrown so BlockProcessorThreadMethod ends and
                // kills the operation.
                BlockRequestEvent?.Invoke(this, eventDetails);
                if (traceThisEvent)
                {
                    Tracer.Info(message: "Block request event raised", caller: this);
                }
            }
            catch (Exception x)
            {
                Tracer.Fatal(message: $"Error invoking BlockRequestEvent handler", error: x, caller: this);
                throw;
            }
        }

        /// <summary>
        /// Raises a progress event.
        /// </summary>
        /// <returns><b>true</b> to continue, <b>false</b> to exit the progress thread.</returns>
        private bool RaiseProgressEvent()
        {
            this.progressEventCount++;

            bool traceThisEvent = this.traceProgressDeadline.Expired;
            if (traceThisEvent)
            {
                Tracer.Info(message: $"Pulling progress event #{this.progressEventCount}", caller: this);
                this.traceProgressDeadline = TimeSpan.FromMinutes(1);
            }

            // Blocks until the bus yields a progress event or null.
            SecondaryProgressEventArgs eventDetails = bus.ProgressEvents.PullEvent();

            // Check if the connection was closed by us.
            if (eventDetails == null)
            {
                Tracer.Info(message: "No more progress events", caller: this);
                return false;
            }

            if (traceThisEvent)
            {
                Tracer.Info(message: "Raising progress event", caller: this);
            }

            // An event carrying an error is applied to backupState instead of being forwarded as
            // progress; the method still returns true, so the progress task keeps pulling after a
            // server error.
            bool handleProgress = this.HandleErrorOrAbort(eventDetails);

            if (!handleProgress)
            {
                // Only error-free events are converted to SecondaryBackupProgress and passed to
                // ProgressEvent subscribers.
                SecondaryBackupProgress progress = SecondaryProgressEventArgs.ConvertToSblBackupProgress(eventDetails);
                ProgressEvent?.Invoke(this, progress);

                if (traceThisEvent)
                {
                    Tracer.Info(message: "Progress event raised", caller: this);
                }
            }
            return true;
        }


        /// <summary>
        /// Process a progress event to determine if an error or abort has been reported by the server.
        /// </summary>
        /// <param name="eventDetails">The event details.</param>
        /// <returns><b>true</b> if an exception has been reported by the server.</returns>
        private bool HandleErrorOrAbort(SecondaryProgressEventArgs eventDetails)
        {
            bool result = false;

            if (eventDetails.Error != null)
            {
                Tracer.Error(message: "Received error from server", caller: this);

                // An error whose message is exactly SERVERABORT, compared ordinally and
                // case-sensitively, marks a server abort; any other message is turned into an
                // exception and recorded as ServerFailure.
                if (eventDetails.Error.Message.Equals(ServerAbortCode))
                {
                    this.backupState.ServerAbortedFailureState();
                }
                else
                {
                    this.backupState.SetError(ExceptionHelpers.ExtractAndLogServerException(eventDetails.Error), OperationStateType.ServerFailure);
                }
                result = true;
            }
            return result;
        }


        /// <summary>
        /// Starts the backup operation.
        /// </summary>
        /// <param name="backupState">The backup operation state.</param>
        public bool Start(OperationState backupState)
        {
            // Must be called before Start reads anything, because the tasks and TransferMapping
            // report errors to this state.
            this.backupState = backupState;

            Tracer.Info(message: "Starting target", caller: this);

            // The server's first control command decides the outcome: StartBackupFailed,
            // StartBackup or anything else.
            OffsiteBus.ControlCommand command = this.bus.ReceiveControlCommand();

            Tracer.Info(message: "Received control command: " + command.ToString(), caller: this);

            if (command == OffsiteBus.ControlCommand.StartBackupFailed)
            {
                // On failure the server's reason is read from one progress event; if that event
                // has no error, a generic InvalidOperationException is thrown instead.
                SecondaryProgressEventArgs progressArgs = this.bus.ProgressEvents.PullEvent();
                Exception exception = progressArgs.Error != null ? ExceptionHelpers.ExtractAndLogServerException(progressArgs.Error) : new InvalidOperationException("Server failed to start");
                Tracer.Error(message: "Throwing server exception", error: exception, caller: this);
                throw exception;
            }

            if (command != OffsiteBus.ControlCommand.StartBackup)
            {
                throw new InvalidOperationException("Received unexpected command: " + command.ToString());
            }

            Tracer.Info(message: "Received start command", caller: this);

            // A boolean follows the StartBackup command on the control reader and tells whether
            // the server needs this backup.
            bool backupRequired = this.bus.ControlReader.ReadBoolean();

            Tracer.Info(message: "Backup required = " + backupRequired.ToString(), caller: this);

            if (backupRequired)
            {
                Tracer.Info(message: "Starting progress thread", caller: this);

                // Tasks are created first and started afterwards, so the array is fully filled
                // before End can wait on it.
                tasks = new Task[4];
                tasks[0] = new Task(this.ProgressThreadMethod);
                tasks[1] = new Task(this.TransferredEntityConfigThreadMethod);
                tasks[2] = new Task(this.BlockRequestThreadMethod);
                tasks[3] = new Task(this.BlockProcessorThreadMethod);

                foreach (Task task in tasks)
                {
                    task.Start();
                }
            }
            else
            {
                Tracer.Info(message: "Backup already taken", caller: this);
            }

            Tracer.Info(message: "Exiting start", caller: this);
            // When false, no tasks run and the caller is told the backup already exists on the
            // server.
            return backupRequired;
        }

        /// <summary>
        /// Transfers the specified vm configuration to the other end.
        /// </summary>
        /// <param name="vmConfig">The vm configuration details to transfer.</param>
        public void TransferVmConfig(VmConfigDetails vmConfig)
        {
            // The command carrying the config id and plaintext checksum is sent before the
            // content, and the end of the content is then marked on ConfigStream.
            bus.SendControlCommand(OffsiteBus.ControlCommand.TransferVmConfig, writer =>
            {
                writer.Write(vmConfig.Id);
                writer.Write(vmConfig.PlaintextChecksum);
            });
            using (Stream stream = vmConfig.SourceStream())
            {
                stream.CopyTo(bus.ConfigStream);
                bus.ConfigStream.SignalEndOfStream();
            }
        }

        /// <summary>
        /// Event raised each time a VM config is uploaded successfully.
        /// </summary>
        public event EventHandler<VmConfigDetailsEventArgs> TransferredVmConfigEvent;

        /// <summary>
        /// Transfers the mapping to the other end.
        /// </summary>
        public void TransferMapping(IMappingDatabase mapping, String tempFolder)
        {
            Stream sourceStream = null;
            BinaryWriter writer = null;

            try
            {
                // The mapping is fully encoded to a temporary file before anything is sent, so the
                // non-blank block count can go out ahead of the data.
                ulong nonBlankBlocks = this.EncodeMapping(mapping, tempFolder, out sourceStream, out writer);
                this.BusTransferMapping(nonBlankBlocks, sourceStream);
                Tracer.Info(message: "Completed upload successfully", caller: this);
            }
            catch (Exception x)
            {
                Tracer.Fatal(message: "Upload mapping database exception", error: x, caller: this);
                // Records the failure as LocalFailure and throws the value SetError returns.
                throw this.backupState.SetError(x, OperationStateType.LocalFailure);
            }
            finally
            {
                // The writer is disposed before the stream it writes to.
                writer?.Dispose();
                sourceStream?.Dispose();
            }

        }

        /// <summary>
        /// Encodes the mapping into a temporary file.
        /// </summary>
        /// <param name="mapping">The mapping database.</param>
        /// <param name="tempFolder">The temporary folder name.</param>
        /// <param name="uploadMappingDataStream">The <see cref="Stream"/> to the newly created temporary file.</param>
        /// <param name="writer">The initialised <see cref="BinaryWriter"/>.</param>
        internal ulong EncodeMapping(IMappingDatabase mapping, String tempFolder, out Stream uploadMappingDataStream, out BinaryWriter writer)
        {
            // Uses backupState's cancellation token, so backupState must be set by Start or the
            // internal constructor before this runs.
            Encoder encoder = new Encoder() { CancellationToken = this.backupState.CancellationToken };
            String fileName = Path.Combine(tempFolder, MappingEncodingFileName);
            // FileMode.CreateNew throws IOException if MapData.bin already exists in tempFolder;
            // the file is opened read-write so it can be read back for the upload.
            uploadMappingDataStream = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            // Encoded output goes through a 2 MiB write buffer (DefaultBufferSize) before reaching
            // the file.
            writer = new BinaryWriter(new WriteBufferedStream(uploadMappingDataStream, DefaultBufferSize, true), Encoding.UTF8);
            encoder.EncodeMapping(mapping, writer);

            Tracer.Info(message: "Starting upload", caller: this);
            // Rewound so the later copy to the bus reads the file from its start.
            uploadMappingDataStream.Position = 0;
            return encoder.TotalNonBlankBlocks;
        }

        /// <summary>
        /// Transfers the mapping over the data bus.
        /// </summary>
        /// <param name="nonBlankBlockCount">The number of non blank blocks contained in the mapping.</param>
        /// <param name="sourceStream">The source <see cref="Stream"/> containing the data to upload.</param>
        private void BusTransferMapping(ulong nonBlankBlockCount, Stream sourceStream)
        {
            // The non-blank block count is sent in compact form in the command payload, before the
            // mapping bytes follow on MappingStream.
            bus.SendControlCommand(
                OffsiteBus.ControlCommand.TransferMappingDb, writer => writer.Write(Compact.GetBytes(nonBlankBlockCount)));
            // The using disposes the source stream once copying and the end-of-stream signal are
            // done.
            using (sourceStream)
            {
                sourceStream.CopyTo(bus.MappingStream);
                bus.MappingStream.SignalEndOfStream();
            }
        }

        /// <summary>
        /// Event raised each time a block request is received and processed.
        /// </summary>
        public event EventHandler<BlockTransferBackupEventArgs> BlockRequestEvent;

        /// <summary>
        /// Transfers the specified block with payload to the offsite store.
        /// </summary>
        /// <param name="block">The block to transfer.</param>  
        public void TransferBlock(BlockInfo block)
        {
            // The plaintext checksum is taken from the shared block, while the treated and
            // compressed checksums, lengths, IV and payload come from the BlockInfo itself.
            BlockWithPayload wp = new BlockWithPayload { PlaintextChecksum = block.SharedBlock.PlaintextChecksum, TreatedChecksum = block.TreatedChecksum, CompressedChecksum = block.CompressedChecksum, PlaintextLength = block.PlaintextLength, TreatedLength = block.TreatedLength, EncryptionIV = block.EncryptionIV, Payload = block.Payload };
            bus.BlockTransfer.PushBlock(wp);
        }

        /// <summary>
        /// Event raised when new progress is reported by the server.
        /// </summary>
        public event EventHandler<SecondaryBackupProgress> ProgressEvent;

        /// <summary>
        /// Aborts the backup on the other end.
        /// </summary>
        public void AbortBackup()
        {
            Tracer.Info(message: "Aborting", caller: this);
            // Set before sending so any reconnect attempt still running stops; a failed abort send
            // is only logged.
            this.ending = true;
            try
            {
                // The null-conditional covers an instance that has no bus.
                this.bus?.SendControlCommand(OffsiteBus.ControlCommand.AbortBus);
            }
            catch (Exception x)
            {
                Tracer.Warn(message: "Failed sending abort to server", error: x, caller: this);
            }
            Tracer.Info(message: "Aborted", caller: this);
        }

        /// <summary>
        /// Ends the backup operation.
        /// </summary>
        public void End()
        {
            Tracer.Info(message: "Ending", caller: this);
            this.ending = true;
            // Closing the queue first lets the block processor task exit before the bus is torn
            // down.
            this.blockRequestsQueue?.ClearAndClose();
            Tracer.Info(message: "Closed queue", caller: this);
            try
            {
                // A local copy keeps the send and the ACK wait on the same bus instance that the
                // lambda captures.
                OffsiteBus busCopy = this.bus;
                if (busCopy != null)
                {
                    Tracer.Info(message: "Sending end to server", caller: this);
                    busCopy.SendControlCommand(OffsiteBus.ControlCommand.End);

                    Tracer.Info(message: "Waiting for end ACK", caller: this);
                    using (PromiseInvokerThread invoker = new PromiseInvokerThread("WaitForAOSServerEnd"))
                    {
                        invoker.Start();
                        // The reply is awaited on a separate invoker thread with
                        // EndSecondaryBackupTimeout; any reply other than End raises an exception,
                        // which the catch below logs as a warning.
                        OffsiteBus.ControlCommand endResult = (OffsiteBus.ControlCommand)invoker.InvokeAndWait(new Promise(() => busCopy.ReceiveControlCommand()), this.obsClientOptions.EndSecondaryBackupTimeout);
                        if (endResult != OffsiteBus.ControlCommand.End)
                        {
                            throw new InvalidOperationException("End ACK not received");
                        }
                    }

                    Tracer.Info(message: "ACK Received", caller: this);
                    // Waits EndWaitBeforeBusDispose after the ACK before the bus is disposed.
                    Thread.Sleep(this.obsCommonOptions.EndWaitBeforeBusDispose);
                }
            }
            catch (Exception x)
            {
                Tracer.Warn(message: "Failed sending end to server", error: x, caller: this);
            }

            // The bus is disposed whether or not the End exchange succeeded, and before waiting on
            // the tasks that pull from it.
            this.bus?.Dispose();

            Tracer.Info(message: "Waiting for tasks to finish", caller: this);
            if (this.tasks != null)
            {
                try
                {
                    // Waits at most EndSecondaryBackupTimeout; if the tasks have not finished by
                    // then, End carries on.
                    Task.WaitAll(this.tasks, this.obsClientOptions.EndSecondaryBackupTimeout);
                }
                catch (Exception x)
                {
                    Tracer.Warn(message: "Failed to wait for all tasks to finish", error: x, caller: this);
                }
            }

            this.bus = null;

            // The session key is cleared last, after the bus that used it has been disposed.
            if (encKeyBus != null)
            {
                encKeyBus.Clear();
                encKeyBus = null;
            }

            Tracer.Info(message: "Ended", caller: this);
        }
    }
}
