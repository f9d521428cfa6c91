/*
 * Runs the server side of a remote secondary backup. A client connects over TCP, an encrypted
 * OffsiteBus is built on that connection, and the job prepares the target. It checks that the
 * operation is allowed, then receives VM configs, blocks and mapping data from the client and
 * hands them to a LocalSecondaryTargetBackupProvider. StartDoWork drives the job thread through
 * WaitForClientConnection, PreBackupOperation and MainBackupOperation, while separate threads
 * forward progress to the client, pull blocks and transfer mapping data. A lock on the controller,
 * with Monitor wait and pulse, guards the connection state shared by the job thread and incoming
 * connections. Client instructions and a keep-alive timer run alongside; any of these can end the
 * run through KillOperationFromController, after which EndDoWork waits for the main operation,
 * settles error messages and returns the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Backup;
using Lannoto.Common.Castle;
using Lannoto.Common.Compression;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Provider.Deduplication.Utils;
using Lannoto.Providers.Controllers;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.OffsiteProviders;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Services.OffsiteServer.Library.Factories;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using WelleRix.Contracts.Dto;
using AllowedOperationException = Lannoto.Contracts.Data.Controllers.AllowedOperationException;
using LannotoError = Lannoto.Common.Error.LannotoError;
using BackupHistory = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using ControlEventArgs = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.ControlEventArgs;
using ControlEvents = Lannoto.Providers.Controllers.Helpers.ControlEvents;
using ControllerException = Lannoto.Contracts.Data.Controllers.ControllerException;
using VirtualMachineIdentifier = Lannoto.Store.Contracts.VirtualMachineIdentifier;
using Deadline = Lannoto.Common.Core.Deadline;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using VmConfigDetailsEventArgs = Lannoto.Store.Operation.Essential.Contracts.VmConfigDetailsEventArgs;
using BlockTransferBackupEventArgs = Lannoto.Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs;
using Lannoto.Common.DataTransfer.Tubes;
using SessionType = Lannoto.Store.Contracts.SessionType;
using SourceFileTypes = Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;
using Threads = Lannoto.Common.Utils.Threads;
using VmConfigDetails = Lannoto.Store.Operation.Essential.Contracts.VmConfigDetails;

namespace Lannoto.Services.OffsiteServer.Library.Controllers
{
    internal class RemoteSecondaryBackupController : BaseOperationController,
        IBusTransferOperationController, IInstructionOperationController, IKeepAliveOperationController
    {
        /// <summary>
        /// Holds a resource that is created and disposed on one dedicated thread: the constructor
        /// starts the thread, which runs the factory, and Dispose signals that thread to dispose
        /// the resource and exit.
        /// </summary>
        private class SerializedDisposable : IDisposable
        {
            private readonly Thread t;

            private readonly CancellationTokenSource cancelTokenSource;

            private bool disposed;

            /// <summary>
            /// Runs on the dedicated thread. The factory runs under the token source's lock, and
            /// PulseAll in finally wakes the constructor even when the factory throws; a throwing
            /// factory leaves disposable null, which using accepts. The thread then blocks on the
            /// cancellation wait handle, so the resource lives until Dispose cancels the token and
            /// is disposed here, on the thread that created it.
            /// </summary>
            private void ThreadLoop(Object param)
            {
                IDisposable disposable = null;
                lock (cancelTokenSource)
                {
                    try
                    {
                        disposable = ((Func<IDisposable>)param)();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        Monitor.PulseAll(cancelTokenSource);
                    }
                }
                using (disposable)
                    cancelTokenSource.Token.WaitHandle.WaitOne();
            }

            /// <summary>
            /// The lock is taken before Start so the new thread cannot pulse before this thread
            /// waits. Monitor.Wait releases the lock, letting ThreadLoop enter, and returns only
            /// after the factory has run, so the object is never handed out before its resource
            /// exists.
            /// </summary>
            public SerializedDisposable(Func<IDisposable> resourceFactory)
            {
                cancelTokenSource = new CancellationTokenSource();
                t = Threads.Create(ThreadLoop);
                lock (cancelTokenSource)
                {
                    t.Start(resourceFactory);
                    Monitor.Wait(cancelTokenSource);
                }
            }

            /// <summary>
            /// The disposed flag, checked under the lock, makes a second call a no-op. Cancel
            /// releases the thread's wait, and Join makes sure the resource has been disposed
            /// before the token source itself is disposed.
            /// </summary>
            public void Dispose()
            {
                lock (cancelTokenSource)
                {
                    if (disposed)
                        return;

                    cancelTokenSource.Cancel();
                    t.Join();
                    cancelTokenSource.Dispose();
                    disposed = true;
                }
            }
        }

        /// <summary>
        /// Stored as an int in errorType so Interlocked can record the first failure source; NotSet
        /// must stay 0 because SetClientServerError compares against 0.
        /// </summary>
        private enum ErrorType
        {
            NotSet = 0,

            ClientError = 1,

            ServerError = 2
        }

        private static readonly TimeSpan checkAbortTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Each of these option properties asks the options manager again on every access instead
        /// of keeping the value.
        /// </summary>
        private IOBSCommonOptions ObsCommonOptions => optionsManager.GetOption<IOBSCommonOptions>();

        private ITubeControllerOptions TubeControllerOptions => optionsManager.GetOption<ITubeControllerOptions>();

        private IBackupControllerOptions BackupControllerOptions => optionsManager.GetOption<IBackupControllerOptions>();

        private IConcurrencyOptionsResolver concurrencyOptionsResolver =>
            optionsManager.GetOption<IConcurrencyOptionsResolver>();

        // State Information
        private EncryptionKey key;
        /// <summary>
        /// The TCP client currently serving the bus; it is replaced by SetBusTcpClient and released
        /// by DisposeConnection, both under lock(this).
        /// </summary>
        private TcpClient currentConnection;
        /// <summary>
        /// Counts every call to AcceptClientConnection over the whole job, including the first one
        /// made while creating the bus; it is never reset.
        /// </summary>
        private int totalConnectionAttempts;
        private OffsiteBus bus;
        private LocalSecondaryTargetBackupProvider targetBackupProvider;
        private Thread blockTransferThread;
        private Thread progressThread;
        private Thread transferMappingDataThread;
        private IDisposableTemporaryFolderProvider temporaryFolderProvider;
        private SecondaryTargetLogicProvider secondaryTargetLogic;
        private BackupLocation targetBackupLocation;
        /// <summary>
        /// Connection state shared by the job thread, incoming connection calls and the bus; it is
        /// changed only through SetState and awaited through WaitForState.
        /// </summary>
        private volatile State currentState;
        /// <summary>
        /// Set once phase 1 of the target logic has started, or when the job finishes;
        /// ProcessInstruction spins on it before handling any instruction other than the
        /// initialization-state query.
        /// </summary>
        private volatile bool backupPrepared;
        /// <summary>
        /// The answer to the client's QueryInitializationState: NotSet until
        /// WaitForClientConnection sets Ready or StartDoWork's catch sets ErrorEncountered.
        /// </summary>
        private volatile RemoteSecondaryBackupState initialisationState;
        private volatile Exception initialisationException;
        private readonly Inception sblInception = SblStoreHelper.GetInception();
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();
        private readonly Telemetry telemetry = new Telemetry();
        /// <summary>
        /// Capacity-one queue fed by the provider's progress events and drained by
        /// ProgressThreadMethod; EndBusTransfer closes it to end that thread.
        /// </summary>
        private readonly BlockingQueueV2<SecondaryProgressEventArgs> progressQueue = new BlockingQueueV2<SecondaryProgressEventArgs>(1);
        private RealmSelector targetRealmSelector;
        private BackupHistory latestSourceBackupHistoryEntry;
        private ICustomFileEntry latestSourceCustomFileEntry;
        private String ecHash;
        private BaseOperationResult returnResult;
        private ControlEvents controlEvents;
        /// <summary>
        /// Set by any non-abort progress error, a client Error command or a failed bus send; after
        /// the command loop it turns the run into a failure.
        /// </summary>
        private bool operationError;
        /// <summary>
        /// Becomes true only after the target provider has started and agreed on backup-required.
        /// Until then the client is still waiting for a start reply, which
        /// KillOperationFromController then sends as StartBackupFailed.
        /// </summary>
        private bool targetBackupProviderWasStarted;
        private bool mainBackupOperationFinished;
        /// <summary>
        /// Receives the last successful backup time from the allowed-operation check;
        /// DateTime.MinValue means there is no earlier backup, and the timestamp comparison is
        /// skipped.
        /// </summary>
        private DateTime lastSuccessfulBackupForTimezoneCheck = DateTime.MinValue;
        /// <summary>
        /// Error built on the server side, while wcfErrorMessage holds the one the client sends
        /// through RetrieveErrorInformation; CleanUpErrorMessages decides which of them is
        /// recorded.
        /// </summary>
        private ErrorMessage mainErrorMessage;
        private ErrorMessage wcfErrorMessage;
        private ICollection<BackupStatistics> backupStatistics;
        private OffsiteCopyParameters offsiteCopyParameters;
        private bool operationKilled;
        private bool initializationCompleted;
        private Exception initializationPhase2Exception;
        private bool clientSessionEnded;

        /// <summary>
        /// Registers this instance as its own keep-alive controller; the overrides below also
        /// return it as the bus transfer and instruction controller.
        /// </summary>
        public RemoteSecondaryBackupController(Job job, IOffsiteServerProviderFactory providerFactory, ILogProvider logger) : base(job, providerFactory, logger)
        {
            KeepAliveOperationController = this;
        }

        #region Overrides of BaseOperationController

        public override IBusTransferOperationController GetBusTransferOperation()
        {
            return this;
        }

        public override IInstructionOperationController GetInstructionOperationController()
        {
            return this;
        }

        #endregion

        /// <summary>
        /// CompareExchange writes the new type only while errorType is still 0, so the first
        /// reported source wins: a ClientError followed by a ServerError leaves ClientError. Any
        /// type other than NotSet also cancels the operation.
        /// </summary>
        private void SetClientServerError(ErrorType typeToSet)
        {
            Interlocked.CompareExchange(ref errorType, (int)typeToSet, 0);
            if (typeToSet != ErrorType.NotSet)
            {
                Cancel();
            }
        }

        /// <summary>
        /// Kills the run at most once, guarded by operationKilled, and marks a server error first
        /// so later messages are classed correctly. Aborting the target provider releases work
        /// waiting on it; the flag tells it whether the cause was a cancellation. If the provider
        /// never started, the client is still waiting for the start reply, so StartBackupFailed is
        /// sent. The error is then pushed to the client through ProcessProgress. When either send
        /// fails the bus is disposed.
        /// </summary>
        private void KillOperationFromController(Exception serverException)
        {
            if (operationKilled)
            {
                Tracer.Info("Operation already killed");
                return;
            }

            Tracer.Info("Killing operation");

            SetClientServerError(ErrorType.ServerError);

            try
            {
                // This will ensure that any waiting in places like BlockTransferThreadMethod is ended
                targetBackupProvider?.AbortBackup(serverException is OperationCanceledException);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to abort target backup provider", ex);
            }

            //if state has never been set then the client will be in stall mode
            if (!targetBackupProviderWasStarted)
            {
                try
                {
                    Tracer.Info("Sending control command: StartBackupFailed");
                    // If the bus has not been created yet, this call throws and the catch below
                    // treats it like a failed send.
                    bus.SendControlCommand(OffsiteBus.ControlCommand.StartBackupFailed, null);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to send StartBackupFailed", ex);

                    operationError = true;
                    bus?.Dispose();
                    Tracer.Info("Bus disposed");
                }
            }
            try
            {
                // Called directly instead of through progressQueue, so delivery of the error does
                // not depend on ProgressThreadMethod still running.
                ProcessProgress(SecondaryProgressEventArgs.CreateError(SecondaryProgressEventArgs.OperationType.MainPhase, serverException));
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to process progress and transfer exception to client", ex);
                operationError = true;
                bus?.Dispose();
                Tracer.Info("Bus disposed");
            }

            operationKilled = true;
            Tracer.Info("Killed operation");
        }

        /// <summary>
        /// Creates the AES-128-CBC session key once per controller, with a zeroed IV, and returns
        /// the key bytes to the caller. The bus created on the first connection is built with this
        /// key. A second call throws instead of replacing a key the bus may already use.
        /// </summary>
        public StartBusTransferResponse StartBusTransfer()
        {
            Tracer.Info("Initializing bus transfer");

            if (key != null)
            {
                throw new InvalidOperationException("Key already initialized");
            }

            key = EncryptionKey.Create(EncryptionAlgorithm.AES128_CBC);
            key.ZeroIv();

            Tracer.Info("Initialized bus transfer");

            return new StartBusTransferResponse
            {
                SessionEncryptionKey = key.Key
            };
        }

        /// <summary>
        /// Receives each TCP connection from the client. Under lock(this) it drops any previous
        /// connection, refuses the new one once the job is Finished, stores it and sets
        /// ConnectionAvailable, which wakes an AcceptClientConnection waiting for a new connection.
        /// Only the first connection creates the bus; later ones reach it through
        /// AcceptClientConnection, which is passed to the bus as a callback. Any failure finishes
        /// the job and kills the operation.
        /// </summary>
        public void SetBusTcpClient(TcpClient tcpClient)
        {
            try
            {
                Tracer.Info($"A client is connecting from {tcpClient.Client.RemoteEndPoint}");

                lock (this)
                {
                    // Passing false closes the old connection whatever the state and, unless the
                    // job is Finished, moves the state to NotConnected, so ConnectionAvailable
                    // below is a real change.
                    DisposeConnection(false);

                    if (currentState == State.Finished)
                    {
                        Tracer.Info("Closing incoming connection as the operation is ending");
                        tcpClient.Dispose();
                        return;
                    }

                    currentConnection = tcpClient;

                    SetState(State.ConnectionAvailable);

                    if (bus == null)
                    {
                        Tracer.Info("Creating bus");
                        var sblBackupLocation = ((OffsiteCopyParameters)Job.OperationParameters).TargetBackupLocation
                            .ToSblBackupLocation();
                        var concurrencyOptions = concurrencyOptionsResolver.Resolve(SessionType.Backup, sblBackupLocation);
                        // The first stream comes from calling AcceptClientConnection now. The
                        // state is already ConnectionAvailable, so its wait returns at once, marks
                        // the state Connected and returns this connection's stream, which also
                        // wakes WaitForClientConnection. The nested lock(this) is re-entered,
                        // since Monitor locks are reentrant.
                        bus = new OffsiteBus(AcceptClientConnection(), concurrencyOptions.BufferDegreeOfParallelism, key, AcceptClientConnection,
                            ObsCommonOptions.BusMaxPayloadSize);
                        Tracer.Info("Bus created");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Info("Failed to accept client connection", ex);
                SetState(State.Finished);
                KillOperationFromController(ex);
            }
        }

        /// <summary>
        /// With onlyIfConnected true, a connection is closed only while the state is Connected, so
        /// a connection that has arrived but not yet been accepted is kept. The client is taken
        /// under the lock and disposed after this method's lock block.
        /// </summary>
        private void DisposeConnection(bool onlyIfConnected)
        {
            TcpClient tcpClientToDispose = null;
            lock (this)
            {
                if (!onlyIfConnected || currentState == State.Connected)
                {
                    tcpClientToDispose = currentConnection;
                    currentConnection = null;

                    SetState(State.NotConnected);
                }
            }
            if (tcpClientToDispose != null)
            {
                Tracer.Info("Closing connection");
                tcpClientToDispose.Dispose();
                Tracer.Info("Connection closed");
            }
        }

        /// <summary>
        /// Hands the bus the stream of the next connection. Each call counts as an attempt, and
        /// calls stop once the count reaches MaxFailedConnectionAttempts: with a limit of 5, calls
        /// 1 to 4 may wait and the fifth throws. The current connection is closed, then the caller
        /// waits up to ConsecutiveFailedConnectionAttemptsTimeout for SetBusTcpClient to supply a
        /// new one. Null means the job is ending; a timeout throws.
        /// </summary>
        private Stream AcceptClientConnection()
        {
            lock (this)
            {
                totalConnectionAttempts++;
                if (totalConnectionAttempts < ObsCommonOptions.MaxFailedConnectionAttempts)
                {
                    Tracer.Info($"Accepting client connection (attempt {totalConnectionAttempts})");

                    DisposeConnection(true);

                    var deadline = new Deadline(ObsCommonOptions.ConsecutiveFailedConnectionAttemptsTimeout);

                    Tracer.Info("Waiting for client connection");

                    // Monitor.Wait inside WaitForState fully releases lock(this) despite the
                    // nesting, so SetBusTcpClient can deliver the connection while this thread
                    // waits.
                    var state = WaitForState(s => s == State.ConnectionAvailable || s == State.Finished, deadline);

                    if (state == State.Finished)
                    {
                        Tracer.Info("Operation is ending, cannot reconnect");
                        return null;
                    }

                    if (state != State.ConnectionAvailable)
                    {
                        Tracer.Info("Timed out waiting for incoming connection");
                        throw new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_001");
                    }

                    Tracer.Info("Client connection accepted");

                    SetState(State.Connected);

                    // currentConnection is set here, because SetBusTcpClient stores it before
                    // switching to ConnectionAvailable.
                    return currentConnection.GetStream();
                }
                else
                {
                    // Even past the limit, a Finished job gets null instead of an exception, as in
                    // the branch above.
                    if (currentState == State.Finished)
                    {
                        Tracer.Error("Too many failed connection attempts and operation is ending, cannot reconnect");
                        return null;
                    }
                    Tracer.Error("Too many failed connection attempts");
                    throw new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_002");
                }
            }
        }

        /// <summary>
        /// Turns an abort reported by the control events into an Abort-type progress error;
        /// ProcessProgress does not set operationError for that type.
        /// </summary>
        private void MainOperationControlProgressEvent(object sender, ControlEventArgs e)
        {
            if (e.NewState == ControlEventArgs.State.Abort)
            {
                var ex = new OperationCanceledException("SERVERABORT");
                OnProgressEvent(null, SecondaryProgressEventArgs.CreateError(SecondaryProgressEventArgs.OperationType.Abort, ex));
            }
        }

        /// <summary>
        /// Ends the transport. The state becomes Finished first, so no further connection is
        /// accepted and waiters wake, and Interlocked.Exchange lets only one caller dispose the
        /// bus. The bus's last activity is kept for the keep-alive check, which can no longer read
        /// it from the bus. Closing the progress queue makes ProgressThreadMethod's Dequeue return
        /// false, and the worker threads are then joined within EndSecondaryBackupTimeout.
        /// </summary>
        public void EndBusTransfer()
        {
            SetState(State.Finished);
            var busToDispose = Interlocked.Exchange(ref bus, null);
            if (busToDispose != null)
            {
                lastBusActive = busToDispose.LastActivity;
                busToDispose.Dispose();
            }

            DisposeConnection(false);

            progressQueue.ClearAndClose(null);

            Threads.Join(new[] { transferMappingDataThread, blockTransferThread, progressThread }, new Deadline(BackupControllerOptions.EndSecondaryBackupTimeout), this);
        }

        /// <summary>
        /// After the VmConfig command the control stream carries a string name and then a 16-byte
        /// plaintext checksum; the config content itself is read from the bus's config stream when
        /// the provider calls SourceStream.
        /// </summary>
        private void ReceiveVmConfig()
        {
            var vmName = bus.ControlReader.ReadString();
            var checksum = bus.ControlReader.ReadBytes(16);
            var details = new VmConfigDetails
            {
                Id = vmName,
                PlaintextChecksum = checksum,
                SourceStream = () => bus.ConfigStream
            };
            targetBackupProvider.TransferVmConfig(details);
        }

        /// <summary>
        /// Forwards the provider's config-transferred event to the client over the bus.
        /// </summary>
        private void OnTransferredVmConfigEvent(object sender, VmConfigDetailsEventArgs args)
        {
            bus.ConfigEvents.PushEvent(args);
        }

        /// <summary>
        /// Forwards the provider's block requests to the client over the bus.
        /// </summary>
        private void OnRequestBlockEvent(object sender, BlockTransferBackupEventArgs args)
        {
            bus.BlockTransferEvents.PushEvent(args);
        }

        /// <summary>
        /// Progress is queued instead of sent from the event; ProgressThreadMethod sends it over
        /// the bus.
        /// </summary>
        private void OnProgressEvent(object sender, SecondaryProgressEventArgs args)
        {
            progressQueue.ForceEnqueue(args);
        }

        /// <summary>
        /// Reads the job's OffsiteCopyParameters into fields, and a missing or wrong-typed
        /// parameter object throws. The realm selector must be built before
        /// SetResetCorruptionDetailParameters, which copies its installation id. It also creates
        /// the temporary folder used by the target logic and the provider.
        /// </summary>
        private void InitialiseParameters()
        {
            Tracer.Info("Initializing parameters");

            offsiteCopyParameters = (Job.OperationParameters as OffsiteCopyParameters) ??
                                    throw new NullReferenceException("Job.OperationParameters is null or has an incorrect type");

            targetBackupLocation = offsiteCopyParameters.TargetBackupLocation;

            CreateTargetRealmSelector();
            SetResetCorruptionDetailParameters();

            latestSourceBackupHistoryEntry = offsiteCopyParameters.LatestBackupHistory;
            latestSourceCustomFileEntry = offsiteCopyParameters.LatestCustomFileEntry;
            ecHash = offsiteCopyParameters.EcHash;

            temporaryFolderProvider = ProviderFactory.GetIDisposableTempFolderProvider(Logger, Resources.Strings.FileAndFolderNames.DataTransferTemp, "");
            Tracer.Info("Using temporary folder: " + temporaryFolderProvider.FolderPath);
        }

        /// <summary>
        /// Completes the reset detail in the job parameters. Every handled reason gets the target
        /// installation id, EntityCorrupt also gets the entity type and UpgradeFormat the entity
        /// itself; other reasons and a null detail are left unchanged.
        /// </summary>
        private void SetResetCorruptionDetailParameters()
        {
            if (offsiteCopyParameters.ResetCorruptionDetail == null)
                return;

            switch (offsiteCopyParameters.ResetCorruptionDetail.Reason)
            {
                case ResetBackupReason.EntityCorrupt:
                    {
                        offsiteCopyParameters.ResetCorruptionDetail.InstallationId = targetRealmSelector.InstallationId;
                        offsiteCopyParameters.ResetCorruptionDetail.EntityType = Job.Entity.EntityType;
                        break;
                    }
                case ResetBackupReason.NewlyProtectedEntity:
                    {
                        offsiteCopyParameters.ResetCorruptionDetail.InstallationId = targetRealmSelector.InstallationId;
                        break;
                    }
                case ResetBackupReason.UpgradeFormat:
                    {
                        offsiteCopyParameters.ResetCorruptionDetail.InstallationId = targetRealmSelector.InstallationId;
                        offsiteCopyParameters.ResetCorruptionDetail.Entity = Job.Entity;
                        break;
                    }
            }
        }

        /// <summary>
        /// Makes sure a retention policy is set before the target logic is built. Without settings
        /// in the job, the stored policy whose retention key matches the job's entity becomes
        /// settings with that day count and a default Archive, because MainBackupOperation reads
        /// BackupDaysToKeep from them; First throws if no policy matches. With settings, only
        /// NoArchive is accepted, and the days to keep are upserted as the entity's policy.
        /// </summary>
        private void PersistRetentionPolicy()
        {
            Tracer.Info("Saving retention policy");

            var retentionSettings = offsiteCopyParameters.RetentionPolicySettings;
            if (retentionSettings == null)
            {
                // The agent sets its entity's retention with its own call (UpsertEntityRetentionPolicies);
                // that stored policy stands, found by the entity's retention key as the retention jobs read it.
                using (var configUow = ProviderFactory.ConfigProvider.GetConfigUow(true))
                {
                    var stored = configUow.EntityRetentionPolicies.Get().First(p => RetentionHelper.GetRetentionKey(p.Entity) == RetentionHelper.GetRetentionKey(Job.Entity));
                    offsiteCopyParameters.RetentionPolicySettings = new RetentionSettings { BackupDaysToKeep = stored.RetentionDays, Archive = new Archive() };
                }
                return;
            }
            if (retentionSettings.Archive.ArchiveType != ArchiveType.NoArchive)
            {
                throw new NotSupportedException(nameof(retentionSettings.Archive.ArchiveType));
            }

            var policy = new EntityRetentionPolicy
            {
                Entity = Job.Entity,
                RetentionDays = retentionSettings.BackupDaysToKeep
            };

            using (var configUow = ProviderFactory.ConfigProvider.GetConfigUow(false))
            {
                configUow.EntityRetentionPolicies.Upsert(policy);
                configUow.SaveChanges();
            }
        }

        /// <summary>
        /// Completes the partial realm selector from the job. Its entity type must match the job's,
        /// the installation id comes from the store service, and the partition's customer id from
        /// the VM or physical-machine identifier, while any other entity type throws. The partition
        /// is decoded, changed and assigned back, since the change is made on the decoded object.
        /// </summary>
        private void CreateTargetRealmSelector()
        {
            targetRealmSelector = offsiteCopyParameters.PartialTargetRealmSelector;
            if (targetRealmSelector.EntityType != Job.Entity.EntityType)
            {
                throw new InvalidOperationException(
                    $"Inconsistent entity type (job: {Job.Entity.EntityType} vs realm selector: {targetRealmSelector.EntityType}");
            }
            targetRealmSelector.InstallationId = ProviderFactory.StoreServiceProvider.GetStoreServiceDetails().InstallationId;
            targetRealmSelector.UpdateRealmSelectorToAos();
            var partition = targetRealmSelector.GetDecodedPartition();
            if (Job.Entity is VirtualMachineIdentifier vmBase)
            {
                partition.CustomerId = vmBase.CustomerId;
            }
            else if (Job.Entity is PhysicalMachineIdentifier pmBase)
            {
                partition.CustomerId = pmBase.CustomerId;
            }
            else
            {
                throw new NotSupportedException($"{Job.Entity.EntityType} is not yet supported");
            }

            targetRealmSelector.Partition = partition;
            Tracer.Trace("Target realm selector", targetRealmSelector);
        }

        /// <summary>
        /// Sends one progress event to the client and mirrors it in the local progress object. Any
        /// error other than an Abort marks operationError. Errors without an ALTERR_ prefix that
        /// may not be displayed are wrapped in a generic code, then shaped for the client. Once the
        /// local object shows ABORTING it is only republished; otherwise the event is converted
        /// into it, and it is republished only if that conversion switched it to ABORTING.
        /// </summary>
        private void ProcessProgress(SecondaryProgressEventArgs args)
        {
            if (args.Error != null && args.Operation != SecondaryProgressEventArgs.OperationType.Abort)
            {
                Tracer.Warn("Setting operation error to true");
                operationError = true;
            }

            if (args.Error != null && !args.Error.Message.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) && !ErrorMessage.CanExceptionBeDisplayed(args.Error))
            {
                Tracer.Info("Wrapping error that should not be displayed");
                args.Error = new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015", args.Error);
            }

            args.Error = ExceptionHelpers.BuildExceptionForClient(args.Error);

            bus.ProgressEvents.PushEvent(args);

            var trySetProgressObject = !ProgressObject.CurrentSubOperationCode.Equals("ABORTING");
            if (trySetProgressObject)
            {
                args.ConvertToProgressObject(ProgressObject);
            }

            if (!trySetProgressObject || ProgressObject.CurrentSubOperationCode.Equals("ABORTING"))
            {
                SetProgressObject(ProgressObject, true);
            }
        }

        /// <summary>
        /// Runs until EndBusTransfer closes the queue and Dequeue returns false. A disposed bus
        /// ends it quietly and a bus error is only logged; any other failure kills the operation.
        /// </summary>
        private void ProgressThreadMethod()
        {
            SecondaryProgressEventArgs args;

            try
            {
                while (true)
                {
                    if (!progressQueue.Dequeue(out args, Deadline.Infinite))
                    {
                        return;
                    }

                    ProcessProgress(args);
                }
            }
            catch (ObjectDisposedException)
            {
                /* ignored */
                //when bus is disposed
            }
            catch (BusException exception)
            {
                Tracer.Error("Bus error in progress sending thread", exception.InnerException);
            }
            catch (Exception exception)
            {
                Tracer.Error("Error in progress sending thread", exception);

                KillOperationFromController(exception);
            }
        }

        /// <summary>
        /// Keeps pulling and dropping blocks until PullBlock returns null or throws, so after a
        /// failed TransferBlock the client's block traffic is still consumed while the operation is
        /// being killed.
        /// </summary>
        private void DiscardRemainingBlocksThreadMethod()
        {
            Tracer.Info($"{nameof(DiscardRemainingBlocksThreadMethod)} started");

            try
            {
                var blockWithPayload = bus.BlockTransfer.PullBlock();
                while (blockWithPayload != null)
                {
                    Tracer.Trace("Discarding block");
                    blockWithPayload = bus.BlockTransfer.PullBlock();
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Stopping discarding blocks due to: {ex}");
            }
            finally
            {
                Tracer.Info($"{nameof(DiscardRemainingBlocksThreadMethod)} finished");
            }
        }

        /// <summary>
        /// Pulls blocks from the bus and hands each to the target provider until a transfer fails.
        /// The first failure starts the discard thread, kills the operation and ends the loop,
        /// which runs only while discardThread is null. A PullBlock failure ends the method through
        /// the outer catch, and is logged only while the job is not yet Finished.
        /// </summary>
        private void BlockTransferThreadMethod()
        {
            Tracer.Info($"{nameof(BlockTransferThreadMethod)} started");

            Thread discardThread = null;
            try
            {
                do
                {
                    var blockWithPayload = bus.BlockTransfer.PullBlock();

                    try
                    {
                        targetBackupProvider.TransferBlock(blockWithPayload);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Info(nameof(RemoteSecondaryBackupController), "An error occurred in TransferBlock", ex);

                        discardThread = Threads.Create(DiscardRemainingBlocksThreadMethod, nameof(DiscardRemainingBlocksThreadMethod));
                        discardThread.Start();

                        KillOperationFromController(ex);
                    }
                } while (discardThread == null);
            }
            catch (Exception exception)
            {
                if (currentState != State.Finished)
                {
                    Tracer.Info("An error occurred in the BlockTransferThreadMethod thread", exception);
                }
            }
            finally
            {
                Tracer.Info($"{nameof(BlockTransferThreadMethod)} finished");
            }
        }

        /// <summary>
        /// Builds the OffsiteCopyOperationResult with durations in whole seconds: a start at
        /// 10:00:00 and an end at 10:05:30 give a TotalDuration of 330. Size figures are filled
        /// only for Success with a new history entry. A BackupHistory entry supplies them from its
        /// files, leaving config files out of the size sums; otherwise the provider's per-file
        /// statistics are summed. A failure reading disk space is only logged, and missing target
        /// logic gives a TotalSize of 0.
        /// </summary>
        private BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false, ResetCorruptionDetail resetCorruptionDetail = null)
        {
            Tracer.Info("Building offsite backup result: " + result);

            var completedTime = DateTime.Now;
            var operationResult = new OffsiteCopyOperationResult
            {
                TimeEnded = completedTime,
                TimeStarted = Job.OperationTime,
                ActiveDuration = (long)ActiveTime.TotalSeconds,
                JobResult = result,
                TotalDuration = (long)completedTime.Subtract(Job.OperationTime).TotalSeconds,
                VssResult = SnapshotResult.NoSnapshot,
                HasWarnings = warningIcon,
                ResetCorruptionDetail = resetCorruptionDetail,
                AffectedEntities = targetBackupProvider?.AffectedEntities,
                OffsiteLocationUsed = targetBackupLocation
            };

            if (result == BaseResult.Success)
            {
                var newBackupHistoryEntry = secondaryTargetLogic?.NewBackupHistoryEntry;
                if (newBackupHistoryEntry != null)
                {
                    if (newBackupHistoryEntry is BackupHistory history)
                    {
                        var files = history.Files
                            .Where(file => !SourceFileTypes.IsConfigFile(file.SourceFilePath))
                            .ToArray();
                        operationResult.FilesProcessedCount = history.Files.Count();
                        operationResult.OriginalSizeProcessed = files.Sum(file => file.DeltaSize);
                        operationResult.TreatedSizeProcessed = files.Sum(file => file.TransmittedSize);
                        operationResult.UncompressedWrittenData = files.Sum(file => file.UncompressedWrittenData);
                    }
                    else if (backupStatistics != null)
                    {
                        operationResult.FilesProcessedCount = backupStatistics.Count;
                        operationResult.OriginalSizeProcessed = backupStatistics.Sum(stat => stat.DeltaBlocks.Sum);
                        operationResult.TreatedSizeProcessed = backupStatistics.Sum(stat => stat.WrittenToRawDataFile);
                        operationResult.UncompressedWrittenData = backupStatistics.Sum(stat => stat.UncompressedWrittenToRawDataFile);
                        operationResult.TotalVmSourceSize = backupStatistics.Sum(stat => stat.SourceDescriptor.SourceSize);
                    }

                    try
                    {
                        operationResult.DiskFreeSpace = ProviderFactory.DriveProvider.GetFreeSpace(targetBackupLocation, out var diskSize);
                        operationResult.DiskSize = diskSize;
                    }
                    catch (Exception ex2)
                    {
                        Tracer.Info("Failed getting disk size / free space", ex2);
                    }

                    operationResult.TotalSize = secondaryTargetLogic?.GetSafeBackupLocationSize() ?? 0;
                }
            }

            return operationResult;
        }

        /// <summary>
        /// Builds the critical cancellation message used for both server and client aborts.
        /// </summary>
        private ErrorMessage GetOperationCancelledMessage()
        {
            var aex = new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_003");

            return ErrorMessageHandler.BuildFromException(DateTime.Now, aex, Job.ID, ErrorMessageOperationType.OffsiteCopy, ErrorMessageSeverity.Critical, true);
        }

        /// <summary>
        /// Picks the job's error messages by priority: a pending server abort, then a client abort
        /// (any client item code starting with ABORT, in any case), then the recorded error type,
        /// then plain pass-through. For a server abort, a main message that is already a critical
        /// offsite-copy error is kept; anything else is replaced by the cancellation message, and
        /// the result becomes Cancelled. Server and client errors get an extra top-level item, with
        /// a generic message when none was recorded.
        /// </summary>
        private void CleanUpErrorMessages(ErrorMessage mainMessage, ErrorMessage wcfMessage)
        {
            Tracer.Info("Start CleanUpErrorMessages");
            var errorTypeValue = (ErrorType)errorType;

            if (IsAbortPending())
            {
                Tracer.Info("Server Abort");

                if (mainMessage == null || mainMessage.OperationType != ErrorMessageOperationType.OffsiteCopy || mainMessage.Severity != ErrorMessageSeverity.Critical)
                {
                    mainErrorMessage = GetOperationCancelledMessage();

                    returnResult = BuildOperationResult(BaseResult.Cancelled, true);
                }
                AddErrorMessage(mainErrorMessage);
            }
            else if (wcfMessage != null && wcfMessage.Items.Any(x => x.ErrorCode.ToUpper().StartsWith("ABORT")))
            {
                Tracer.Info("Client Abort");

                var aerMsg = GetOperationCancelledMessage();

                returnResult = BuildOperationResult(BaseResult.Cancelled, true);

                AddErrorMessage(aerMsg);
            }
            else if (errorTypeValue == ErrorType.ServerError)
            {
                Tracer.Info("Server Error");

                if (mainMessage == null)
                {
                    // Include this message also because the printing message won't be added when the exception that caused the failure was a wrapped exception
                    var aerMsg = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_004"), Job.ID, ErrorMessageOperationType.OffsiteCopy);

                    AddErrorMessage(aerMsg);
                }
                else
                {
                    mainMessage.AddTopLevelItem("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_005", ErrorMessageOperationType.OffsiteCopy);
                    AddErrorMessage(mainMessage);
                }
            }
            else if (errorTypeValue == ErrorType.ClientError)
            {
                Tracer.Info("Client Error");
                if (wcfMessage != null)
                {
                    wcfMessage.AddTopLevelItem("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_006", ErrorMessageOperationType.OffsiteCopy);
                    AddErrorMessage(wcfMessage);
                }
                else
                {
                    if (mainMessage != null)
                    {
                        mainMessage.AddTopLevelItem("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_007", ErrorMessageOperationType.OffsiteCopy);
                        AddErrorMessage(mainMessage);
                    }
                    else // This should never happen
                    {
                        // Include this message also because the printing message won't be added when the exception that caused the failure was a wrapped exception
                        var aerMsg = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_008"), Job.ID, ErrorMessageOperationType.OffsiteCopy);

                        AddErrorMessage(aerMsg);
                    }
                }
            }
            else
            {
                Tracer.Info("Generic Messaging");
                if (mainMessage != null)
                {
                    AddErrorMessage(mainMessage);
                }

                if (wcfMessage != null)
                {
                    AddErrorMessage(wcfMessage);
                }
            }

            Tracer.Info("CleanUpErrorMessages Complete");
        }

        /// <summary>
        /// Settles error messages before EndBackup, so the target logic receives the possibly
        /// rewritten returnResult. If either step fails, a successful result is downgraded to
        /// Failure with an extra message, while an already failed result keeps its messages. The
        /// target logic is disposed and cleared in every case.
        /// </summary>
        private void SaveBackupData(ErrorMessage mainMessage, ErrorMessage wcfMessage)
        {
            try
            {
                CleanUpErrorMessages(mainMessage, wcfMessage);

                secondaryTargetLogic?.EndBackup(returnResult, mainMessage, null);
            }
            catch (Exception ex1)
            {
                var innerEx = new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_009", ex1);
                var errorMsg = ErrorMessageHandler.BuildFromException(DateTime.Now, innerEx, Job.ID, ErrorMessageOperationType.OffsiteCopy);

                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    Tracer.Info("Changing result to FAILED");
                    returnResult.JobResult = BaseResult.Failure;

                    AddErrorMessage(errorMsg);
                }
                else
                {
                    Tracer.Info("Result already failed. Ignoring additional error further than to add an additional error message");
                }
            }
            finally
            {
                secondaryTargetLogic?.Dispose();
                secondaryTargetLogic = null;
            }
        }

        #region Implementation of IInstructionOperationController

        /// <summary>
        /// Handles client instructions synchronously only. QueryInitializationState polls once a
        /// second, up to SecondaryRemoteOffsiteInitStateChangeTime, for the initialization state to
        /// be set. It returns that state as JSON, with error details only when the initialization
        /// exception is a displayable ALTERR_ error or carries structured error info. Every other
        /// instruction first waits without limit for backupPrepared; RetrieveErrorInformation then
        /// stores the client's first error message, and anything else throws.
        /// </summary>
        public InstructionResponse ProcessInstruction(Instruction instruction, bool async)
        {
            if (async)
                throw new NotSupportedException(nameof(async));

            if (instruction.InstructionType == InstructionType.QueryInitializationState)
            {
                if (initialisationState == RemoteSecondaryBackupState.NotSet)
                {
                    Tracer.Info("Waiting to reach the initialized state");

                    var deadline = (Deadline)ObsCommonOptions.SecondaryRemoteOffsiteInitStateChangeTime;

                    while (initialisationState == RemoteSecondaryBackupState.NotSet && !deadline.Expired)
                        deadline.SleepAtMost(TimeSpan.FromSeconds(1));
                }

                var initState = initialisationState;

                Tracer.Info("Initialization state is: " + initState.ToString());

                var errorMessage = string.Empty;
                var exceptionTranslation = null as string;
                var exceptionSolution = null as string;
                string exceptionUrl = null;
                var exceptionTs = false;
                var exceptionShow = false;
                var isErrorInfo = false;

                var errInfoEx = initialisationException as LannotoError;
                isErrorInfo = errInfoEx != null;

                if ((initialisationException != null &&
                    ErrorMessage.CanExceptionBeDisplayed(initialisationException) &&
                    initialisationException.Message.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
                    || isErrorInfo)
                {
                    // An error carrying structured info is sent as its serialized ErrorInfo, any
                    // other as its message; the Data entries read below are filled by
                    // AddErrorInfoToException.
                    errorMessage = isErrorInfo ? JsonSerializerHelper.SerializeToString(errInfoEx.ErrorInfo) : initialisationException.Message;

                    ExceptionHelpers.AddErrorInfoToException(initialisationException);

                    exceptionTranslation = initialisationException?.Data["Translation"] as string;
                    exceptionSolution = initialisationException?.Data["_SOL"] as string;
                    exceptionUrl = initialisationException?.Data["_URL"] as string;
                    // _TS counts only when it is exactly "1", while _SHOW is true unless it is
                    // exactly "0", so a missing key leaves the error shown.
                    exceptionTs = (initialisationException?.Data["_TS"] as string) == "1";
                    exceptionShow = (initialisationException?.Data["_SHOW"] as string) != "0";
                }

                var res = new RemoteSecondaryBackupStateReturn
                {
                    State = initState,
                    ErrorMessage = errorMessage,
                    ExceptionTranslation = exceptionTranslation,
                    ExceptionSolution = exceptionSolution,
                    ExceptionUrl = exceptionUrl,
                    ExceptionTs = exceptionTs,
                    ExceptionShow = exceptionShow,
                    IsErrorInfo = isErrorInfo,
                };

                return new InstructionResponse
                {
                    InstructionResponseType = InstructionType.QueryInitializationState,
                    InstructionResponseJsonPayload = jsonSerializer.Serialize(res, false)
                };
            }
            else
            {
                Tracer.Info("Waiting to reach the prepared state");

                while (!backupPrepared) Thread.Sleep(500);

                Tracer.Info("Reached prepared state");

                if (instruction.InstructionType == InstructionType.RetrieveErrorInformation)
                {
                    Tracer.Info("Error message retrieved from client");
                    // Only the first decoded message is kept; CleanUpErrorMessages reads it later
                    // as the client's message.
                    var resultpayload = ErrorMessageHandler.ConvertFromBase64String(instruction.InstructionJsonPayload);
                    var resulterrorMessage = resultpayload[0];
                    wcfErrorMessage = resulterrorMessage;

                    return new InstructionResponse
                    {
                        InstructionResponseType = InstructionType.RetrieveErrorInformation,
                    };
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
        }

        #endregion

        /// <summary>
        /// The job thread. It wires abort events, runs PerformWork and times the active period. On
        /// failure it cancels, records the error for the client's initialization query if Ready was
        /// never reached, and classifies the result. Allowed-operation refusals fail with the
        /// message already set by the check, cancellations become Cancelled, reset exceptions fail
        /// with their reset detail, and controller exceptions keep their message and result.
        /// Anything else fails with a wrapped message. The client session is then ended through
        /// HandleUnexpectedException.
        /// </summary>
        protected override void StartDoWork()
        {
            Tracer.Info("Starting job");

            try
            {
                controlEvents = new ControlEvents(this, Logger);
                controlEvents.StateChange += MainOperationControlProgressEvent;

                // The control events are stopped once the ready event fires.
                ReadyEvent.Triggered.Subscribe(eventTrigger => controlEvents.Stop());

                StartActiveTime();

                PerformWork();

                StopActiveTime();

                Tracer.Info("PerformWork is ready");
            }
            catch (Exception ex)
            {
                // Wrapped exceptions are unwrapped so the classification below sees the real
                // cause.
                var unwrappedEx = WrappedException.Unwrap(ex);
                Tracer.Error("MAIN EXCEPTION IN CONTROLLER", unwrappedEx);
                Cancel();
                StopActiveTime();
                var oce = unwrappedEx as OperationCanceledException;
                var rex = unwrappedEx as ResetException;

                // NotSet here means the failure came before the client connection was established;
                // the client's initialization query will now report ErrorEncountered with this
                // exception.
                if (initialisationState == RemoteSecondaryBackupState.NotSet)
                {
                    // A cancellation is reported to the client as SERVERABORT instead of its own
                    // message.
                    initialisationException = oce == null ? unwrappedEx : new OperationCanceledException("SERVERABORT");
                    initialisationState = RemoteSecondaryBackupState.ErrorEncountered;
                    SetClientServerError(ErrorType.ServerError);
                }
                else
                {
                    if (!initializationCompleted)
                    {
                        initializationPhase2Exception = unwrappedEx;
                    }
                }

                if (unwrappedEx is AllowedOperationException)
                {
                    returnResult = BuildOperationResult(BaseResult.Failure);
                }
                else if (oce != null)
                {
                    mainErrorMessage = GetOperationCancelledMessage();
                    returnResult = BuildOperationResult(BaseResult.Cancelled, true);
                }
                else if (rex != null)
                {
                    mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_010", rex), Job.ID, ErrorMessageOperationType.OffsiteCopy);
                    returnResult = BuildOperationResult(BaseResult.Failure, false, rex.Detail);
                }
                else
                {
                    if (unwrappedEx is ControllerException controllException)
                    {
                        mainErrorMessage = controllException.ErrorMessage;
                        mainErrorMessage.AddTopLevelItem("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_011", ErrorMessageOperationType.BackupOperation);
                        returnResult = BuildOperationResult((BaseResult)controllException.BaseResult);
                    }
                    else
                    {
                        mainErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_012", unwrappedEx), Job.ID, ErrorMessageOperationType.OffsiteCopy);
                        returnResult = BuildOperationResult(BaseResult.Failure);
                    }
                }

                HandleUnexpectedException(ex);
            }
            finally
            {
                Tracer.Info("Finishing ...");
                // Every path leaves the controller Finished and releases its waiters:
                // backupPrepared unblocks ProcessInstruction, Finished refuses further
                // connections, and mainBackupOperationFinished, set last, lets EndDoWork go on. A
                // reset flag for the target realm is added to the result, and a failure building
                // it is only logged.
                Cancel();
                if (controlEvents != null)
                {
                    controlEvents.StateChange -= MainOperationControlProgressEvent;
                }

                try
                {
                    if (mainErrorMessage != null)
                    {
                        // Missing job details become empty strings on the message.
                        mainErrorMessage.HostGuid = Job.HostId ?? "";
                        mainErrorMessage.HostName = Job.HostName ?? "";
                        mainErrorMessage.VmGuid = Job.VirtualMachineSystemId ?? "";
                        mainErrorMessage.VmName = Job.VmName ?? "";
                    }

                    backupPrepared = true;

                    SetState(State.Finished);

                    try
                    {
                        if (returnResult is OffsiteCopyOperationResult resultRes)
                        {
                            var resetFlagToUpdate = new ResetFlag()
                            {
                                RealmId = secondaryTargetLogic.RealmId.ToString()
                            };

                            resultRes.UpdatedResetFlags.Add(resetFlagToUpdate);
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("CANNOT BUILD RESET FLAG", ex);
                    }

                    ProgressObject.CurrentSubOperationCode = "COMPLETED";
                    SetProgressObject(ProgressObject, false);
                }
                catch (Exception ex)
                {
                    Tracer.Info("Swallowing error encountered in finally block", ex);
                }
                finally
                {
                    initializationCompleted = true;
                    mainBackupOperationFinished = true;
                    if (returnResult != null)
                    {
                        Tracer.Info("CONTROLLER RESULT = " + returnResult.JobResult.ToString());
                    }
                }
            }

            Tracer.Info("Finished");
        }

        /// <summary>
        /// The order matters: the client must be connected before preparation, and
        /// PreBackupOperation builds the target logic that MainBackupOperation uses. Without a
        /// target provider the result is NotSet.
        /// </summary>
        private void PerformWork()
        {
            WaitForClientConnection();

            PreBackupOperation();

            MainBackupOperation();

            returnResult = BuildOperationResult(targetBackupProvider?.JobResult ?? BaseResult.NotSet, WarningIcon);
        }

        /// <summary>
        /// Waits up to SecondaryMainOperationInitTimeout for AcceptClientConnection to mark the
        /// state Connected; a timeout or a Finished job throws. Ready is what the client's
        /// initialization query then sees.
        /// </summary>
        private void WaitForClientConnection()
        {
            Tracer.Info("Waiting for client connection");

            var state = WaitForState(s => s == State.Connected || s == State.Finished, ObsCommonOptions.SecondaryMainOperationInitTimeout);
            if (state != State.Connected)
            {
                throw new InvalidOperationException("Client connection not established");
            }

            Tracer.Info("Client connected");

            initialisationState = RemoteSecondaryBackupState.Ready;
        }

        /// <summary>
        /// Only virtual and physical machines are checked; any other entity type throws.
        /// </summary>
        private void AllowCheckOperations()
        {
            switch (Job.Entity.EntityType)
            {
                case EntityIdentifier.EntityTypes.VirtualMachine:
                    VmAllowCheckOperations();
                    break;
                case EntityIdentifier.EntityTypes.PhysicalMachine:
                    PmAllowCheckOperations();
                    break;
                default:
                    throw new NotSupportedException($"{Job.Entity.EntityType}");
            }
        }

        /// <summary>
        /// Stops a physical-machine copy whose target already holds a newer version than the
        /// source's latest one. Both times are cut to whole seconds and labelled UTC without
        /// conversion, so only the clock values are compared. Target 10:15:30.700 and source
        /// 10:15:30.200 both become 10:15:30 and pass; target 10:15:31 against source 10:15:30
        /// throws, with the target time after the |^| separator. With no earlier target version the
        /// check is skipped.
        /// </summary>
        private void PmAllowCheckOperations()
        {
            lastSuccessfulBackupForTimezoneCheck = secondaryTargetLogic.PrevVersionTimestamp ?? DateTime.MinValue;

            Tracer.Info("Checking", new Dictionary<string, object>
            {
                ["LastSuccessfulBackup"] = lastSuccessfulBackupForTimezoneCheck,
                ["LatestSourceCustomFileEntry"] = latestSourceCustomFileEntry.VersionTimestamp
            });


            if (lastSuccessfulBackupForTimezoneCheck != DateTime.MinValue)
            {
                var convB = new DateTime(lastSuccessfulBackupForTimezoneCheck.Year,
                    lastSuccessfulBackupForTimezoneCheck.Month,
                    lastSuccessfulBackupForTimezoneCheck.Day,
                    lastSuccessfulBackupForTimezoneCheck.Hour,
                    lastSuccessfulBackupForTimezoneCheck.Minute,
                    lastSuccessfulBackupForTimezoneCheck.Second, DateTimeKind.Utc);

                var convS = new DateTime(latestSourceCustomFileEntry.VersionTimestamp.Year,
                    latestSourceCustomFileEntry.VersionTimestamp.Month,
                    latestSourceCustomFileEntry.VersionTimestamp.Day,
                    latestSourceCustomFileEntry.VersionTimestamp.Hour,
                    latestSourceCustomFileEntry.VersionTimestamp.Minute,
                    latestSourceCustomFileEntry.VersionTimestamp.Second, DateTimeKind.Utc);

                if (convB.CompareTo(convS) > 0)
                {
                    throw new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016" + "|^|" +
                                        lastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Runs the allowed-operation provider for a VM, which also reports the last successful
        /// backup time, then applies the same newer-than-source check as PmAllowCheckOperations
        /// against the source's latest backup-history entry. When HandleAllowedOperationMessages
        /// returns false, the first item's code and parameters are joined with |^|, so code C with
        /// parameters a and b gives C|^|a|^|b, and this is thrown as AllowedOperationException.
        /// </summary>
        private void VmAllowCheckOperations()
        {
            ProviderFactory.GetAllowedOperationProviderInstance(Logger, secondaryTargetLogic.BackupHistoryManager)
                .AllowOperation(true, Job, null, null, null, null, null, null, out var verMessages, out lastSuccessfulBackupForTimezoneCheck);

            if (HandleAllowedOperationMessages(out mainErrorMessage, verMessages))
            {
                Tracer.Info("Checking", new Dictionary<string, object>
                {
                    ["LastSuccessfulBackup"] = lastSuccessfulBackupForTimezoneCheck,
                    ["LatestSourceBackupHistoryEntry"] = latestSourceBackupHistoryEntry.VersionTimestamp
                });

                if (lastSuccessfulBackupForTimezoneCheck != DateTime.MinValue)
                {
                    DateTime convB = new DateTime(lastSuccessfulBackupForTimezoneCheck.Year,
                        lastSuccessfulBackupForTimezoneCheck.Month,
                        lastSuccessfulBackupForTimezoneCheck.Day,
                        lastSuccessfulBackupForTimezoneCheck.Hour,
                        lastSuccessfulBackupForTimezoneCheck.Minute,
                        lastSuccessfulBackupForTimezoneCheck.Second, DateTimeKind.Utc);

                    DateTime convS = new DateTime(latestSourceBackupHistoryEntry.VersionTimestamp.Year,
                        latestSourceBackupHistoryEntry.VersionTimestamp.Month,
                        latestSourceBackupHistoryEntry.VersionTimestamp.Day,
                        latestSourceBackupHistoryEntry.VersionTimestamp.Hour,
                        latestSourceBackupHistoryEntry.VersionTimestamp.Minute,
                        latestSourceBackupHistoryEntry.VersionTimestamp.Second, DateTimeKind.Utc);

                    if (convB.CompareTo(convS) > 0)
                    {
                        throw new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016" + "|^|" +
                                            lastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    }
                }
            }
            else
            {
                var errorItem = mainErrorMessage.Items.First();

                var message = errorItem.ErrorParameters.Aggregate(errorItem.ErrorCode, (x, y) => x + "|^|" + y);

                throw new AllowedOperationException(message);
            }
        }

        /// <summary>
        /// The progress object shows PREPARING, with abort and pause off. Parameters and the
        /// retention policy come first, because the target logic and MainBackupOperation read them.
        /// backupPrepared is set between the two target-logic phases, which releases instructions
        /// waiting in ProcessInstruction before phase 2 and the allowed-operation check run.
        /// initializationCompleted marks that all of preparation succeeded.
        /// </summary>
        private void PreBackupOperation()
        {
            Tracer.Info("Starting pre operation");

            ProgressObject = new BaseProgressObject
            {
                AllowAbort = false,
                AllowPause = false,
                ShowMarquee = true,
                CurrentOperationCode = "OFFSITEBACKUP",
                CurrentSubOperationCode = "PREPARING",
                CustomerId = Job.CustomerId,
                CustomerDisplayName = Job.CustomerDisplayName,
            };
            SetProgressObject(ProgressObject, false);

            InitialiseParameters();

            PersistRetentionPolicy();

            var hMgr = new EntityHistoryManagerFactory(ProviderFactory, ecHash, Logger);

            secondaryTargetLogic = new SecondaryTargetLogicProvider(
                targetBackupLocation,
                Job,
                targetRealmSelector,
                offsiteCopyParameters.ResetFlag,
                ProviderFactory.StoreServiceProvider.GetStoreServiceDetails(),
                temporaryFolderProvider.FolderPath,
                sblInception,
                null,
                ProviderFactory.GetStartFromScratchProvider,
                ProviderFactory.BackupPathProviderV7,
                ProviderFactory.BackupLocationPoolManager,
                ProviderFactory.DriveProvider,
                hMgr,
                Cancellation,
                Logger);

            Tracer.Info("Secondary target logic - Starting backup phase 1");
            secondaryTargetLogic.StartBackupPhase1();

            backupPrepared = true;

            Tracer.Info("Secondary target logic - Starting backup phase 2");
            secondaryTargetLogic.StartBackupPhase2();

            Tracer.Info("Performing allowed operation check");
            AllowCheckOperations();

            initializationCompleted = true;

            Tracer.Info("Finished pre operation");
        }

        /// <summary>
        /// Errors while ending the session are logged and dropped, so StartDoWork's catch still
        /// completes.
        /// </summary>
        private void HandleUnexpectedException(Exception ex)
        {
            try
            {
                KillOperationAndEndClientSession(ex);
            }
            catch (Exception ex2)
            {
                Tracer.Warn("Error while handling unexpected exception", ex2);
                return; 
            }
        }

        /// <summary>
        /// Kills first, so the client receives the error, then ends the session without waiting for
        /// the client's End.
        /// </summary>
        private void KillOperationAndEndClientSession(Exception ex)
        {
            KillOperationFromController(ex);
            EndClientSession(waitForClientCommand: false);
        }

        /// <summary>
        /// Runs once, because clientSessionEnded is set in finally even when sending fails, so a
        /// failed attempt is not retried. When asked to, it first requires an End command from the
        /// client and throws on anything else. It then answers End and sleeps for
        /// EndWaitBeforeBusDispose.
        /// </summary>
        private void EndClientSession(bool waitForClientCommand)
        {
            if (clientSessionEnded)
            {
                Tracer.Info("Client session already ended");
                return;
            }

            try
            {
                if (waitForClientCommand)
                {
                    Tracer.Info("Waiting for client END control command");
                    var cmd = bus.ReceiveControlCommand();
                    if (cmd != OffsiteBus.ControlCommand.End)
                    {
                        throw new InvalidOperationException("Received unexpected command: " + cmd);
                    }
                }

                Tracer.Info("Sending ACK for END control command to client");
                bus.SendControlCommand(OffsiteBus.ControlCommand.End, null);
                Tracer.Info("End ACK sent to client");

                // Wait to ensure that bus is not closed by the client before EndBusTransfer is called
                Thread.Sleep(ObsCommonOptions.EndWaitBeforeBusDispose);
            }
            finally
            {
                clientSessionEnded = true;
                Tracer.Info("Ended client session");
            }
        }

        /// <summary>
        /// The main transfer. If the target logic needs a backup, a store backup session is
        /// created; otherwise the provider runs without one. The provider is started, and its
        /// backup-required answer must agree with the target logic's; bus keep-alive monitoring
        /// then starts, and the client learns whether to send data. A failed start kills the
        /// operation without leaving the method. With a backup required, the command loop still
        /// consumes the client's commands, and the failure is rethrown afterwards.
        /// </summary>
        private void MainBackupOperation()
        {
            var backupRequired = secondaryTargetLogic.IsBackupRequired;
            Tracer.Info($"Starting main operation (backupRequired={backupRequired})");

            IComponentWrapper<IStoreBackupSession> wrappedStoreSession = null;
            IStoreBackupSession storeSession = null;

            try
            {
                if (backupRequired)
                {
                    new EntitySessionOperationDescriptor(
                        Guid.Parse(Job.ID),
                        Job.StoreAuthToken,
                        Job.OperationTimeUtc,
                        targetBackupLocation.ToSblBackupLocation(),
                        secondaryTargetLogic.RealmId,
                        Job.Entity,
                        "VMB9",
                        SessionType.Backup,
                        secondaryTargetLogic.BackupDescriptor.EncKey.ToCommon(),
                        false,
                        false,
                        null);

                    var backupOperationDescriptor = new BackupOperationDescriptor(
                        secondaryTargetLogic.BackupDescriptor.CdpBackupType,
                        secondaryTargetLogic.VersionTimestamp,
                        offsiteCopyParameters.DedupEnabled.GetValueOrDefault(),
                        true,
                        false,
                        secondaryTargetLogic.BackupHistoryManager,
                        secondaryTargetLogic.PrevVersionTimestamp);

                    // The wrapper owns the store session and is disposed in the finally block.
                    wrappedStoreSession =
                        sblInception.CreateStoreBackupSession(backupOperationDescriptor);
                    storeSession = wrappedStoreSession.Component;
                }
                else
                {
                    wrappedStoreSession = null;
                    storeSession = null;
                }

                var retentionContext = new InlineRetentionTargetContext
                {
                    // The inline retention context takes Lannoto.Contracts' settings (as 254's local
                    // offsite copy fills them); the policy's days to keep are carried over.
                    RetentionSettings = new Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RetentionSettings
                    {
                        BackupDaysToKeep = offsiteCopyParameters.RetentionPolicySettings.BackupDaysToKeep
                    },
                    BackupHistoryManager = secondaryTargetLogic.BackupHistoryManager
                };

                targetBackupProvider = new LocalSecondaryTargetBackupProvider(  
                    storeSession,
                    secondaryTargetLogic.BackupOptions,
                    secondaryTargetLogic.BackupControllerOptions,
                    secondaryTargetLogic.TargetConcurrencyConfig,
                    TubeControllerOptions,
                    secondaryTargetLogic.RetentionCleanupControllerOptions,
                    secondaryTargetLogic.BackupDescriptor,
                    secondaryTargetLogic.BackupDescriptor.FirstBackup,
                    temporaryFolderProvider.FolderPath,
                    secondaryTargetLogic.PrevVersionTimestamp,
                    retentionContext,
                    Cancellation,
                    ProviderFactory.ProfileFolderProvider,
                    ProviderFactory.GetFreeSpaceProvider(secondaryTargetLogic.BackupDescriptor.Location),
                    telemetry);

                // These handlers are removed again in the finally block, before End.
                targetBackupProvider.TransferredVmConfigEvent += OnTransferredVmConfigEvent;
                targetBackupProvider.BlockRequestEvent += OnRequestBlockEvent;
                targetBackupProvider.ProgressEvent += OnProgressEvent;

                Tracer.Info("Created LocalSecondaryTargetBackupProvider");

                ResetException resetException = null;

                try
                {
                    Tracer.Info("Starting LocalSecondaryTargetBackupProvider");
                    if (targetBackupProvider.Start() != backupRequired)
                    {
                        throw new InvalidOperationException($"Inconsistent backup-required: SecondaryTargetLogic={backupRequired}, TargetBackupProvider={!backupRequired}");
                    }
                    targetBackupProviderWasStarted = true;

                    // Bus inactivity counts only from here on; KeepAliveTimerElapsedEvent ignores
                    // bus silence before this moment.
                    MonitorBusKeepAlives();

                    Tracer.Info("Sending bus control command to start, backup required: " + backupRequired);
                    // The client is waiting for this reply, and the bool tells it whether data is
                    // expected.
                    bus.SendControlCommand(OffsiteBus.ControlCommand.StartBackupSucceeded, writer => { writer.Write(backupRequired); });
                }
                catch (Exception ex)
                {
                    Tracer.Error("Failed to start target backup provider", ex);

                    KillOperationFromController(ex);
                    resetException = ex as ResetException;
                }

                if (backupRequired)
                {
                    OffsiteBus.ControlCommand cmd;

                    Tracer.Info("Starting control command listener");

                    // The progress and block threads start before the command loop, so the
                    // provider's requests and progress flow while this thread reads commands.
                    progressThread = Threads.Create(ProgressThreadMethod);
                    progressThread.Start();

                    blockTransferThread = Threads.Create(BlockTransferThreadMethod);
                    blockTransferThread.Start();

                    do
                    {
                        Tracer.Info("Waiting for client control command");

                        cmd = bus.ReceiveControlCommand();

                        switch (cmd)
                        {
                            case OffsiteBus.ControlCommand.VmConfig:
                                ReceiveVmConfig();
                                break;

                            case OffsiteBus.ControlCommand.TransferMappingData:
                                // The non-blank block count is read from the control stream in
                                // compact form, and the mapping data then runs on its own thread
                                // over the mapping stream, so the command loop keeps reading.
                                var nonBlankBlocks = Compact.ReadUInt64(bus.ControlStream);
                                transferMappingDataThread = Threads.Create(() => RunTransferMappingData(targetBackupProvider, nonBlankBlocks, bus.MappingStream), nameof(RunTransferMappingData));
                                transferMappingDataThread.Start();
                                break;

                            // A client error is recorded as ClientError unless a source is already
                            // set, which also cancels, and the provider is aborted with the
                            // cancellation flag false; the loop continues until End.
                            case OffsiteBus.ControlCommand.Error:
                                operationError = true;
                                SetClientServerError(ErrorType.ClientError);
                                targetBackupProvider.AbortBackup(false);
                                break;

                            // Finished is set before End is acknowledged, so no further connection
                            // is accepted; an abort pending by then turns the run into a
                            // cancellation.
                            case OffsiteBus.ControlCommand.End:
                                SetState(State.Finished);
                                EndClientSession(waitForClientCommand: false);
                                if (AbortPending)
                                {
                                    Tracer.Info("Abort was executed from OBS");
                                    throw new OperationCanceledException();
                                }
                                break;

                            default:
                                throw new InvalidOperationException($"Received unexpected command: {cmd}");
                        }
                    } while (cmd != OffsiteBus.ControlCommand.End);

                    // At this point operationError covers client errors, progress errors and a
                    // failed start; a ResetException from the start takes precedence, so its reset
                    // detail reaches the result.
                    if (operationError)
                    {
                        if (resetException != null)
                        {
                            throw resetException;
                        }
                        else
                        {
                            throw new Exception("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_013");
                        }
                    }

                    // These statistics feed both the history update here and BuildOperationResult
                    // later.
                    backupStatistics = targetBackupProvider.StatsAllFiles.Values;

                    secondaryTargetLogic.UpdateBackupHistory(backupStatistics);
                }
                else
                {
                    // No backup here so we need to wait for client's END control
                    EndClientSession(waitForClientCommand: true);
                    // When nothing was transferred, the history is updated without statistics.
                    secondaryTargetLogic.UpdateBackupHistory();
                }

                Tracer.Info("Main operation ready");
            }
            finally
            {
                Tracer.Info("Finalizing main operation");

                // The job becomes Finished whatever happened. Statistics are read again after End,
                // and stay null if the provider has none.
                SetState(State.Finished);

                wrappedStoreSession?.Dispose();

                if (targetBackupProvider != null)
                {
                    targetBackupProvider.ProgressEvent -= OnProgressEvent;
                    targetBackupProvider.BlockRequestEvent -= OnRequestBlockEvent;
                    targetBackupProvider.TransferredVmConfigEvent -= OnTransferredVmConfigEvent;
                    targetBackupProvider.End();

                    backupStatistics = targetBackupProvider.StatsAllFiles?.Values;
                }

                Tracer.Info("Finalized main operation");
            }
        }

        /// <summary>
        /// Sets Finished and then waits, polling once a second up to
        /// RemoteSecondaryEndDoWorkTimeout, for StartDoWork to finish; after a timeout it carries
        /// on anyway. Error messages and backup data are then saved. The temporary folder is
        /// removed only after success, so it is kept after a failure. Without a result, a Failure
        /// result is built.
        /// </summary>
        protected override BaseOperationResult EndDoWork()
        {
            Tracer.Info("EndDoWork started");

            SetState(State.Finished);

            Tracer.Info("Waiting for Main Backup Operation to complete");

            var deadline = new Deadline(BackupControllerOptions.RemoteSecondaryEndDoWorkTimeout);

            while (!mainBackupOperationFinished && !deadline.Expired)
                deadline.SleepAtMost(TimeSpan.FromSeconds(1));

            if (!mainBackupOperationFinished)
                Tracer.Warn("** TIMED OUT WAITING FOR MAIN OPERATION **");

            Tracer.Info("EndDoWork done");

            SaveBackupData(mainErrorMessage, wcfErrorMessage);

            if (temporaryFolderProvider != null && returnResult != null && returnResult.JobResult == BaseResult.Success)
            {
                Tracer.Info("Deleting temp folder");
                temporaryFolderProvider.Dispose();
            }

            Tracer.Info("Offsite Backup Finalized");

            return returnResult ?? BuildOperationResult(BaseResult.Failure);
        }

        /// <summary>
        /// Runs on its own thread for each TransferMappingData command. Success sets
        /// isMappingTransferReady, which stops the keep-alive check from killing the run for bus
        /// silence. A failure after an earlier error or a pending abort is only logged; otherwise
        /// the operation is killed. Unless the bus itself failed, the mapping stream is then
        /// drained in 128 KiB reads (128 * 0x400 = 131072 bytes). The drain loop has no exit of its
        /// own and ends when a read throws, such as ObjectDisposedException once the bus is
        /// disposed.
        /// </summary>
        public void RunTransferMappingData(ISecondaryTargetBackupProvider targetProvider, ulong nonBlankBlocks, Stream mappingStream)
        {
            try
            {
                targetProvider.TransferMappingData(nonBlankBlocks, mappingStream);
                isMappingTransferReady = true;
            }
            catch (Exception ex)
            {
                Tracer.Error("Transfer Mapping Error", ex);

                if (operationError || IsAbortPending())
                {
                    Tracer.Info("Transfer Mapping no further action");
                }
                else
                {
                    try
                    {
                        KillOperationFromController(ex);

                        if (!(ex is BusException))
                        {
                            Tracer.Info("Making sure mapping stream is not blocking bus");
                            var buffer = new byte[128 * 0x400];
                            while (true)
                            {
                                Tracer.Trace("Discarding mapping stream data");
                                bus.MappingStream.Read(buffer, 0, buffer.Length);
                            }
                        }
                    }
                    catch (ObjectDisposedException ex1)
                    {
                        Tracer.Info("Disposed exception: " + ex1.Message);
                        //When operation is killed, the bus will be disposed and hence the objectdisposed exception
                        //this event has to catch the exception and auto end
                        /* ignored */
                    }
                    catch (Exception ex2)
                    {
                        Tracer.Info("Swallowing error while clearing mapping stream: ", ex2);
                        //do nothing as already handled
                        /* ignored */
                    }
                }
            }
            finally
            {
                Tracer.Info("Transfer Mapping Finished");
            }
        }

        /// <summary>
        /// Changes the state under lock(this) and wakes every waiter. Finished is terminal, and
        /// setting the current state again does nothing. When oldState is given this becomes a
        /// compare-and-set: the change happens only if the state still equals oldState.
        /// </summary>
        private void SetState(State newState, State? oldState = default)
        {
            lock (this)
            {
                if (oldState == default || oldState.Value == currentState)
                {
                    if (currentState != State.Finished && newState != currentState)
                    {
                        Tracer.Info($"Switching state from {currentState} to {newState}");
                        currentState = newState;
                        Monitor.PulseAll(this);
                    }
                }
            }
        }

        /// <summary>
        /// Returns as soon as the predicate matches; otherwise it waits for pulses from SetState
        /// until the deadline. The state at the deadline is returned even if it does not match, so
        /// callers must check it.
        /// </summary>
        private State WaitForState(Func<State, bool> predicate, Deadline deadline)
        {
            lock (this)
            {
                do
                {
                    if (predicate(currentState))
                    {
                        return currentState;
                    }

                    Tracer.Debug("Waiting to reach the desired state");
                } while (!deadline.Expired && Monitor.Wait(this, deadline));

                return currentState;
            }
        }

        /// <summary>
        /// SetBusTcpClient moves the state to ConnectionAvailable, AcceptClientConnection to
        /// Connected and DisposeConnection back to NotConnected; Finished is terminal.
        /// </summary>
        private enum State
        {
            NotConnected,

            ConnectionAvailable,

            Connected,

            Finished
        }

        #region Keep alive module

        /// <summary>
        /// The timer first fires after KeepAliveDeafTimeout and then every CheckKeepAliveInterval,
        /// and it is disposed when the ready event fires. Starting the WCF clock at now gives the
        /// client a full timeout before its first keep-alive is due.
        /// </summary>
        public void Start(IOffsiteServerOperationController operationController)
        {
            Tracer.Info("Starting keep alive module");

            lastWcfKeepAliveReceived = DateTime.UtcNow;

            keepAliveTimer = new Timer(KeepAliveTimerElapsedEvent, null, ObsCommonOptions.KeepAliveDeafTimeout, ObsCommonOptions.CheckKeepAliveInterval);

            ReadyEvent.Triggered.Subscribe(eventTrigger => keepAliveTimer.Dispose());

            Tracer.Info("Keep alive module started");
        }

        /// <summary>
        /// Each client keep-alive only refreshes the WCF timestamp that the timer reads.
        /// </summary>
        public InstructionResponse HandleKeepAliveFromClient()
        {
            Tracer.Info("WCF keep alive received");
            lastWcfKeepAliveReceived = DateTime.UtcNow;
            return new InstructionResponse();
        }

        /// <summary>
        /// Kills the run when the client has gone quiet. WCF silence longer than
        /// KeepAliveDeafTimeout always counts, while bus silence counts only after monitoring
        /// started and before mapping data is done. With a 60 s timeout, a last keep-alive at
        /// 10:00:00 and a check at 10:01:05 give 65 s and a kill. The timer is stopped first so the
        /// kill runs once, and the controller ends one interval later. Failures are logged, not
        /// rethrown.
        /// </summary>
        private void KeepAliveTimerElapsedEvent(object state)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                DateTime lastWcf = lastWcfKeepAliveReceived;
                // Bus time prefers the value saved by EndBusTransfer, then the live bus, then now,
                // so a missing bus never counts as silence; raising it to the monitoring start
                // keeps earlier silence from counting.
                DateTime lastBus = lastBusActive ?? bus?.LastActivity ?? DateTime.UtcNow;
                if (startBustMonitorTime.HasValue && startBustMonitorTime.Value > lastBus)
                {
                    lastBus = startBustMonitorTime.Value;
                }

                Tracer.Info("Checking for operation inactivity");

                bool killOperation = false;

                if (now - lastWcf > ObsCommonOptions.KeepAliveDeafTimeout)
                {
                    Tracer.Warn($"WCF has been inactive since {lastWcf.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ssK}");
                    killOperation = true;
                }

                if (startBustMonitorTime.HasValue && !isMappingTransferReady && (now - lastBus > ObsCommonOptions.KeepAliveDeafTimeout))
                {
                    Tracer.Warn($"Bus has been inactive since {lastBus.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ssK}");
                    killOperation = true;
                }

                if (killOperation)
                {
                    keepAliveTimer.Change(-1, -1); // stop timer
                    Tracer.Info("Killing inactive operation");
                    KillOperationFromController(new TimeoutException("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_014"));

                    Tracer.Info("Waiting before ending controller");
                    Thread.Sleep(ObsCommonOptions.CheckKeepAliveInterval);

                    Tracer.Info("Ending controller");
                    End(false);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Keep alive timer event handling failed", ex);
            }
        }

        /// <summary>
        /// Written by Start and HandleKeepAliveFromClient, read by the timer callback.
        /// </summary>
        private DateTime lastWcfKeepAliveReceived;
        /// <summary>
        /// Last bus activity, saved when EndBusTransfer disposes the bus.
        /// </summary>
        private DateTime? lastBusActive;
        /// <summary>
        /// Set just before the start reply is sent; while null, the bus silence check is off.
        /// </summary>
        private DateTime? startBustMonitorTime;
        private Timer keepAliveTimer;
        /// <summary>
        /// Holds an ErrorType as an int for Interlocked, where 0 is NotSet.
        /// </summary>
        private int errorType;
        /// <summary>
        /// Set after mapping data has been transferred, which turns off the bus silence check.
        /// </summary>
        private bool isMappingTransferReady;

        private void MonitorBusKeepAlives()
        {
            this.startBustMonitorTime = DateTime.UtcNow;
            Tracer.Info("Monitoring of bus keep-alive enabled");
        }

        #endregion

    }
}
