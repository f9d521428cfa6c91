/*
 * Drives one secondary (offsite) backup job on a remote server through an IAosConnection session.
 * StartSession opens the session, starts the job from the descriptor, starts a 20-second
 * keep-alive timer, opens the bus transfer, builds a remote backup provider and polls until the
 * remote side reports it is initialised. The shared OperationState receives errors from the
 * keep-alive handler, the end-of-job checks and the start path, and its cancellation token gates
 * retries. StopSession must follow StartSession: it stops the timer, ends the remote job to
 * collect sizes and outcome, then tries to end the session. Dispose only releases the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters;
using Lannoto.Obs.SharedContracts.Service.Data;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.AosV7.Helpers;
using Lannoto.Store.AosV7.Resource.Properties;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Contracts.Backup;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Timer = System.Timers.Timer;
using SessionType = Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType;

namespace Lannoto.Store.AosV7
{
    using Resources = Lannoto.Store.AosV7.Resource.Properties.Resources;

    /// <summary>
    /// Holds per-job state in fields, so StartSession must run before the other members. The
    /// keep-alive handler runs on a timer thread and shares keepAliveFirstFailure, keepAliveFailed
    /// and operationState with the caller's thread.
    /// </summary>
    public class AosSecondaryBackupConnection : ISecondaryBackupConnection, IDisposable
    {
        private readonly IOBSClientOptions obsClientOptions;
        private readonly IOBSCommonOptions obsCommonOptions;
        private readonly IConcurrencyOptionsResolver concurrencyOptionsResolver;

        private readonly IAosConnection connection;

        /// <summary>
        /// Set from the StartSession response and passed to every later instruction, to the job end
        /// and to the session end.
        /// </summary>
        private string sessionId;
        private Timer sessionKeepAliveTimer;
        /// <summary>
        /// Latches once the keep-alive abort has been raised, so the ClientAbort error is set only
        /// once; nothing in this class clears it.
        /// </summary>
        private bool keepAliveFailed;
        /// <summary>
        /// Time of the first keep-alive failure in the current run of failures. It is null while
        /// calls succeed and is reset by the next successful keep-alive.
        /// </summary>
        private DateTime? keepAliveFirstFailure;
        private ISecondaryTargetBackupProvider secondaryTargetBackupProvider;
        private StartBusTransferResponse startBusTransferResponse;
        private ControlConnectionDetails connectionDetails;
        private BaseOperationResult serverBaseOperationResult;
        private IProgress<SecondaryBackupProgress> progressHandler;
        /// <summary>
        /// Becomes true once the remote job has started and the timer runs, even if bus setup or
        /// initialisation fails later. StopSession uses it to decide whether the remote job must be
        /// ended.
        /// </summary>
        private bool initialisationFinished;
        private bool finalSuccess;
        private OperationState operationState;
        private SecondaryBackupOpDescriptor backupDesc;

        /// <summary>
        /// Usable only after StartSession has stored the operation state.
        /// </summary>
        private CancellationToken CancellationToken => operationState.CancellationToken;

        public AosSecondaryBackupConnection(IAosConnection aosConnection, IOBSClientOptions obsClientOptions, IOBSCommonOptions obsCommonOptions, IConcurrencyOptionsResolver concurrencyOptionsResolver)
        {
            connection = aosConnection;
            this.obsClientOptions = obsClientOptions;
            this.obsCommonOptions = obsCommonOptions;
            this.concurrencyOptionsResolver = concurrencyOptionsResolver;
        }

        /// <summary>
        /// Polls the server with IsBackupInitialisedState instructions until the state leaves
        /// NotInitialised or the SecondaryRemoteOffsiteInitTime deadline expires. It then turns the
        /// outcome into an exception unless the state is InitialiseSuccess.
        /// </summary>
        private void WaitForOffsiteInitialisation()
        {
            Tracer.Info("Starting wait for Offsite Initialisation", this);

            var state = RemoteSecondaryBackupState.NotInitialised;
            RemoteSecondaryBackupStateReturn stateData = null;

            // Starting one second in the past makes the first pass log at once. After that, the
            // progress message is logged at most once a minute.
            var lastreport = DateTime.UtcNow.AddSeconds(-1);

            var deadline = (Deadline) obsClientOptions.SecondaryRemoteOffsiteInitTime;


            // The loop keeps polling with no delay between calls while the remote state is NotInitialised
            // and the deadline has not expired. Any other state ends the wait.
            while (state == RemoteSecondaryBackupState.NotInitialised && !deadline.Expired)
            {
                if (DateTime.UtcNow > lastreport)
                {
                    Tracer.Info("Waiting for Offsite Initialisation", this);
                    lastreport = DateTime.UtcNow.AddMinutes(1);
                }
                var checkstate = new Instruction(InstructionType.IsBackupInitialisedState, null);
                var response = connection.SendJobInstruction(checkstate, sessionId);
                // A transport or server error ends the wait at once by throwing, before the
                // deadline is reached.
                response.ThrowIfError();
                stateData = JsonSerializerHelper.DeserializeFromString<RemoteSecondaryBackupStateReturn>(
                    response.InstructionResponseJsonPayload);
                state = stateData.State;
            }
            Tracer.Info("Finished waiting for initialisation", this);
            if (state == RemoteSecondaryBackupState.InitialiseError)
            {
                // Without a translated message from the server, a plain InitialiseError is thrown
                // and the other exception fields are ignored.
                if (string.IsNullOrEmpty(stateData?.ExceptionTranslation))
                {
                    throw new AosV7Exception("InitialiseError");
                }

                var ex = new AosV7Exception("InitialiseError");

                // The server's translated message, solution, support flag, display flag and URL
                // are attached as fixed error info alongside the raw error message.
                var fei = new FixedErrorInfo
                {
                    Message = stateData.ExceptionTranslation,
                    Solution = stateData.ExceptionSolution,
                    TechSupportEnabled = stateData.ExceptionTs,
                    Show = stateData.ExceptionShow,
                    Url = stateData.ExceptionUrl
                };

                // Only the text before the first "|^|" marker is kept as the error message; for
                // example "Disk full|^|extra" becomes "Disk full".
                if (stateData.ErrorMessage.Contains("|^|"))
                {
                    stateData.ErrorMessage =
                        stateData.ErrorMessage.Substring(0, stateData.ErrorMessage.IndexOf("|^|"));
                }
                var ei = new ErrorInfo(stateData.ErrorMessage, fei);

                ex.Add(ei);

                throw ex;
            }

            // The loop exits either on a state change or on deadline expiry. A still-NotInitialised state at
            // expiry means a timeout. Any other state except InitialiseSuccess, such as one other than InitialiseError,
            // is treated as an initialise error.
            if (state == RemoteSecondaryBackupState.NotInitialised && deadline.Expired)
            {
                // Deadline expiry with the state still NotInitialised gives a TimeoutException
                // carrying the InitialisationTimeout resource message.
                var timeoutException = new TimeoutException();
                timeoutException.Add(new ErrorInfo("InitialisationTimeout", typeof(Resources)));
                throw timeoutException;
            }
            else if (state != RemoteSecondaryBackupState.InitialiseSuccess)
            {
                throw new AosV7Exception("InitialiseError");
            }

            Tracer.Info("Wait for Offsite Initialisation: " + state, this);
        }

        /// <summary>
        /// Builds the job sent to the server. It combines the target location mapped to the AosV7
        /// form, a target realm selector derived from the source realm, reset flags and the latest
        /// history from the descriptor, and a fresh random store auth token.
        /// </summary>
        private static JobDetails CreateJobFromDescriptor(SecondaryBackupOpDescriptor backupDescriptor, RealmSelector sourceRealm)
        {
            var serverBackupLocation = (ServerBackupLocation) backupDescriptor.TargetBackupLocation;
            // This acts on the descriptor's own location object, since the cast does not copy it.
            // StartSession reads the username and password into its session and connection details
            // before calling here, and that order has to stay.
            serverBackupLocation.ClearPassword();
            var servBackupLocation = Mappers.ToAosV7ServerBackupLocation(serverBackupLocation);

            // The target realm reuses the source partition, entity type, compression and block sizes but
            // is identified by the target key's check value. Normalise runs before the selector is embedded in the job.
            var partialTargetRealmSelector = new RealmSelector
            {
                EntityType = sourceRealm.EntityType,
                Compression = sourceRealm.Compression,
                MinBlockSize = sourceRealm.MinBlockSize,
                MaxBlockSize = sourceRealm.MaxBlockSize,
                EncryptionAlgo = EncryptionAlgorithm.Aes256,
                KeyCheckValue = backupDescriptor.TargetEncryptionKey.GenerateKeyCheckValue(),
                EncodedPartition = sourceRealm.EncodedPartition
            };
            partialTargetRealmSelector.Normalise();

            var jobDetails = new JobDetails()
            {
                Id = backupDescriptor.JobId.ToString(),
                Entity = backupDescriptor.Entity,

                SecondaryTargetParameters = new SecondaryTargetBackupParameters()
                {
                    BackupLocation = servBackupLocation,
                    PartialTargetRealmSelector = partialTargetRealmSelector,
                    ResetFlag = new Vmb.SharedContracts.Data.Config.ResetFlag()
                    {
                        VirtualMachineSystemId = null,
                        ClusterId = null,
                        ResetPermissionGranted = backupDescriptor.ResetPermissionGranted,
                        ResetRequired = backupDescriptor.ResetRequired,
                        BackupTaken = backupDescriptor.BackupTaken,
                        Entity = backupDescriptor.Entity,
                        RealmId = backupDescriptor.SourceRealmId.ToString()
                    },
                    LatestBackupHistory = backupDescriptor.CustomFileEntry as Vmb.SharedContracts.Data.BackupData.BackupHistory,
                    LatestCustomFileEntry = backupDescriptor.CustomFileEntry,
                    DedupEnabled = backupDescriptor.DedupEnabled,
                    ResetCorruptionDetail = backupDescriptor.ResetCorruptionDetail,
                    EcHash = backupDescriptor.TargetEncryptionKey.GenerateKeyCheckValue().ToString(),
                },
                StoreAuthToken = Guid.NewGuid().ToString(),
                JobType = new Vmb.SharedContracts.Data.Jobs.JobType()
                {
                    OperationType = Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteBackup
                }
            };
            return jobDetails;
        }

        /// <summary>
        /// Ends the remote job and maps the server result sizes into a backup result. It records
        /// any reset corruption, failure or warning on the operation state, and the argument
        /// decides whether a server-side failure becomes a job error or only a trace line.
        /// </summary>
        private Store.Operation.Backup.Contracts.BackupOperationResult EndRemoteJob(bool finalSuccess)
        {
            Store.Operation.Backup.Contracts.BackupOperationResult backupOperationResult;
            try
            {
                // A send failure or a server error is traced and rethrown unchanged, so no
                // operation-state update happens on that path.
                var response = connection.EndJob(sessionId);
                response.ThrowIfError();
                serverBaseOperationResult = response.Result;
                backupOperationResult =
                    new Store.Operation.Backup.Contracts.BackupOperationResult
                    {
                        TotalOriginalSize = serverBaseOperationResult.TotalVmSourceSize,
                        TransferredSize = serverBaseOperationResult.TreatedSizeProcessed,
                        OriginalSizeProcessed = serverBaseOperationResult.OriginalSizeProcessed,
                        TotalTrackedSize = serverBaseOperationResult.TotalSize
                    };
            }
            catch (Exception e)
            {
                Tracer.Fatal("Cannot send EndJob instruction to server", e, this);
                throw;
            }

            // Reset corruption reported by the server takes priority: it is stored as a
            // ServerFailure reset exception and thrown, and no result is returned.
            if (serverBaseOperationResult?.ResetCorruptionDetail != null)
            {
                Tracer.Fatal("Reset corruption detected on server", this);
                var resetException = new ResetException(serverBaseOperationResult.ResetCorruptionDetail);
                operationState.SetResetException(resetException, OperationStateType.ServerFailure);
                throw resetException;
            }
            if (serverBaseOperationResult != null && serverBaseOperationResult.JobResult != BaseResult.Success)
            {
                // When the client considered the transfer successful, a failed server result marks
                // the operation with FailedToUpdateBackupInformation. Otherwise the server failure
                // is only traced.
                if (finalSuccess)
                {
                    var exceptionToSet = new AosV7Exception("FailedToUpdateBackupInformation");
                    operationState.SetError(exceptionToSet, OperationStateType.ServerFailure);
                }
                else
                {
                    Tracer.Error("Server base operation result contains error", this);
                }
            }
            else
            {
                // A success with warnings keeps the job successful but adds the
                // FailedToUpdateBackupInformation message as a warning.
                if (serverBaseOperationResult?.JobResult == BaseResult.Success && serverBaseOperationResult.HasWarnings)
                {
                    System.Diagnostics.Trace.TraceWarning("JobResult is success but has warnings", this);

                    var errorInfoToAdd = new ErrorInfo("FailedToUpdateBackupInformation", typeof(Resources));
                    operationState.AddWarning(errorInfoToAdd);
                }
            }

            return backupOperationResult;
        }

        /// <summary>
        /// Runs on each 20-second tick. A first failure only records the time, and later failures
        /// abort the job with a ClientAbort error once failures have lasted longer than
        /// KeepAliveDeafTimeout. For example, with a 60-second timeout, failures at 0 s, 20 s, 40 s
        /// and 60 s only wait, and the one at 80 s (80 &gt; 60) stops the timer and sets the error.
        /// </summary>
        private void SessionKeepAliveElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
        {
            try
            {
                var instruction = new Instruction(InstructionType.KeepAlive, null);
                connection.SendJobInstruction(instruction, sessionId).ThrowIfError();
                // A success clears the failure time, so a later failure starts a new timeout
                // window.
                keepAliveFirstFailure = null;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Keep Alive Failed", ex, this);

                if (keepAliveFirstFailure != null)
                {
                    if (DateTime.UtcNow - keepAliveFirstFailure.Value > obsCommonOptions.KeepAliveDeafTimeout)
                    {
                        if (!keepAliveFailed)
                        {
                            Tracer.Info("Aborting job", ex, this);

                            keepAliveFailed = true;

                            // Stopping the timer ends further keep-alives. The keepAliveFailed
                            // check above keeps the error from being set twice if another tick is
                            // already running.
                            sessionKeepAliveTimer?.Stop();

                            operationState.SetError(ex, OperationStateType.ClientAbort);

                            Tracer.Info("Timer stopped", this);
                        }
                        else
                        {
                            Tracer.Info("Job is already being aborted", this);
                        }
                    }
                    else
                    {
                        Tracer.Info("Waiting for reconnect...", this);
                    }
                }
                else
                {
                    Tracer.Info("Recording time", this);
                    keepAliveFirstFailure = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Calls the send delegate until it succeeds, making at most maxRetries attempts in total
        /// because count starts at 1. For example, maxRetries 3 with the default 60000 ms gives up
        /// to three attempts with two one-minute waits. Cancellation is checked before and after
        /// each wait, so a cancelled operation throws instead of retrying. After the last failed
        /// attempt the original exception is rethrown.
        /// </summary>
        private string SendProcessInstructionWithRetries(Func<InstructionResponse> sendInstructionAction,
            int maxRetries, int delayBetweenRetries = 60000)
        {
            var count = 1;
            var delay = TimeSpan.FromMilliseconds(delayBetweenRetries);

            InstructionResponse response;
            while (true)
            {
                try
                {
                    response = null;
                    response = sendInstructionAction();
                    break;
                }
                catch (Exception ex)
                {
                    Tracer.Fatal("Failed while sending instruction to remote controller", ex, this);
                    if (count < maxRetries)
                    {
                        CancellationToken.ThrowIfCancellationRequested();
                        Tracer.Info($"Waiting for {delay} before retrying", this);
                        Thread.Sleep(delay);
                        CancellationToken.ThrowIfCancellationRequested();
                        count++;

                        Tracer.Info($"Retrying to send: {count}", this);
                    }
                    else
                    {
                        Tracer.Fatal("Retries exceeded: giving up", this);
                        throw;
                    }
                }
            }
            // Only delivery failures are retried. An error carried in a delivered response is
            // thrown here without a retry, and on success the JSON payload is returned.
            response?.ThrowIfError();
            return response?.InstructionResponseJsonPayload;
        }

        /// <summary>
        /// Must be called first; it stores the descriptor, progress sink and operation state that
        /// the other members use. Any failure from the bus transfer onward is recorded as a
        /// ClientAbort error and reported to the server via SessionError. The exception returned by
        /// SetError is then thrown in place of the original.
        /// </summary>
        public ISecondaryTargetBackupProvider StartSession(SecondaryBackupOpDescriptor descriptor,
            RealmDetails sourceRealmDetails,
            IProgress<SecondaryBackupProgress> progress, OperationState operationState)
        {
            backupDesc = descriptor;
            progressHandler = progress;
            this.operationState = operationState;

            var serverBackupLocation = (ServerBackupLocation) descriptor.TargetBackupLocation;

            var sessionDetails =
                new SessionDetails(SessionType.BackupSession, serverBackupLocation.Username,
                    serverBackupLocation.Password, descriptor.ProductProtocolVersion);

            connectionDetails = new ControlConnectionDetails()
            {
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerPort = serverBackupLocation.ControlPort,
                UserName = serverBackupLocation.Username,
                Password = serverBackupLocation.Password,
                BaseUrl = "api",
                PasswordHash = ""
            };


            var newProgress = new SecondaryBackupProgress()
            {
                OperationState = ProgressState.Starting,
                Current = 0,
                Total = 0
            };
            // Progress is reported as Starting with zero counts before any network call.
            progress.Report(newProgress);

            Tracer.Info("Starting session...", this);
            // Errors from starting the session or the job are outside the try block below, so they
            // propagate without SetError or SessionError.
            var sessionResponse = connection.StartSession(connectionDetails, sessionDetails);
            sessionId = sessionResponse.SessionId;

            Tracer.Info("Session ID = " + sessionId, this);

            Tracer.Info("Starting job...", this);
            var jobDetails = CreateJobFromDescriptor(descriptor, sourceRealmDetails);
            connection.StartJob(jobDetails, sessionResponse.SessionId, true);

            Tracer.Info("Starting keep alive timer", this);

            // Created disabled and started explicitly after the handler is attached. With
            // AutoReset left at its default, it keeps firing every 20 seconds until StopSession or
            // Dispose.
            sessionKeepAliveTimer = new Timer(20000)
            {
                Enabled = false
            };

            sessionKeepAliveTimer.Elapsed += SessionKeepAliveElapsedEvent;
            sessionKeepAliveTimer.Start();

            // Set before the bus transfer, so that StopSession still ends the remote job if
            // anything below fails.
            initialisationFinished = true;

            try
            {
                Tracer.Info("Starting Bus...", this);
                startBusTransferResponse =
                    connection.StartBusTransfer(sessionResponse.SessionId);

                startBusTransferResponse.ThrowIfError();

                // The server's listening port must equal the data port configured in the location.
                // For example, a server port of 2002 against a configured 2001 throws
                // DataPortMismatch with both numbers as arguments.
                if (startBusTransferResponse.TcpPort != serverBackupLocation.DataPort)
                {
                    Tracer.Fatal(
                        $"Listening data port is {startBusTransferResponse.TcpPort} which does not match with" +
                        $" client configured port {serverBackupLocation.DataPort}", this);
                    throw new AosV7Exception("DataPortMismatch", new[]
                        {
                            startBusTransferResponse.TcpPort.ToString(),
                            serverBackupLocation.DataPort.ToString()
                        });
                }

                Tracer.Info("Session details for remote connection set", this);

                secondaryTargetBackupProvider =
                    new RemoteSecondaryTargetClientBackupProvider(connectionDetails.ServerAddress, startBusTransferResponse, obsClientOptions, obsCommonOptions,
                        concurrencyOptionsResolver.Resolve(descriptor.SessionType, serverBackupLocation));

                // The provider is created before waiting, but it is returned to the caller only
                // after the remote side reports InitialiseSuccess.
                WaitForOffsiteInitialisation();

                Tracer.Info("Remote Secondary Target Provider Initialised", this);

                // finalSuccess stays false unless the remote side reached InitialiseSuccess. StopSession
                // passes it on so EndRemoteJob treats a server failure as a job error only when
                // the client side succeeded.
                finalSuccess = true;

                return secondaryTargetBackupProvider;
            }
            catch (Exception e)
            {
                var exception = operationState.SetError(e, OperationStateType.ClientAbort);

                Tracer.Fatal("MAIN EXCEPTION IN AOS CONNECTION PROVIDER", e, this);

                SessionError(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Can be called after a failed StartSession. If the remote job had started, the timer is
        /// disposed and the job ended; otherwise a placeholder result is returned. The session end
        /// is attempted in both cases.
        /// </summary>
        public Store.Operation.Backup.Contracts.BackupOperationResult StopSession(bool entityTransferredSuccessfully)
        {
            try
            {
                if (initialisationFinished)
                {
                    Tracer.Info("Stopping KeepAlive timer", this);
                    sessionKeepAliveTimer.Stop();
                    sessionKeepAliveTimer.Dispose();
                    sessionKeepAliveTimer = null;

                    Tracer.Info($"Ending remote job with finalSuccess : {finalSuccess}", this);
                    // The remote job counts as successful only when both initialisation and the
                    // entity transfer succeeded. For example, finalSuccess true with
                    // entityTransferredSuccessfully false passes false, so a server failure is
                    // only traced.
                    var result = EndRemoteJob(finalSuccess & entityTransferredSuccessfully);
                    Tracer.Info("Ending of remote job finished", this);

                    return result;
                }

                Tracer.Info("Initialisation had not finished, skipping ending of remote job", this);
                // No server result exists on this path, so every size is returned as -1 and
                // BackupTaken as false.
                return new Store.Operation.Backup.Contracts.BackupOperationResult
                {
                    BackupTaken = false,
                    OriginalSizeProcessed = -1,
                    TotalOriginalSize = -1,
                    TransferredSize = -1,
                    TotalTrackedSize = -1
                };
            }
            finally
            {
                // The session end runs after both a returned result and a thrown exception. Its
                // own failure is only traced, so it never replaces the outcome above.
                try
                {
                    connection.EndSession(sessionId);
                }
                catch (Exception ex)
                {
                    Tracer.Info($"Session could not be closed", ex, this);
                }
            }
        }

        /// <summary>
        /// Tells the server the offsite copy failed. It sends one error message, built from the
        /// exception with the local time and the job id, as a Base64 string in a FailedOperation
        /// instruction. The response is not checked and any exception is only traced as a warning,
        /// so the caller's own exception is what propagates.
        /// </summary>
        public void SessionError(Exception ex)
        {
            try
            {
                var now = DateTime.Now;
                var operationType = ErrorMessageOperationType.OffsiteCopyError;
                var severity = ErrorMessageSeverity.Error;
                var errorMessage = ErrorMessageHandler.BuildFromException(now, ex, backupDesc.JobId.ToString(),
                    operationType, severity, false);
                string base64ConvertedErrorMessage =
                    ErrorMessageHandler.ConvertToBase64String(
                        new List<ErrorMessage>
                        {
                            errorMessage
                        });

                var instruction = new Instruction(InstructionType.FailedOperation,
                    base64ConvertedErrorMessage);

                connection.SendJobInstruction(instruction, sessionId);
                Tracer.Info("Failed operation instruction sent to server to update result to Failed", this);
            }
            catch (Exception e)
            {
                Tracer.Warn($"Failed to send failed operation instruction to server", e, this);
            }
        }

        /// <summary>
        /// Releases only the timer; it does not end the job or the session, which StopSession does.
        /// </summary>
        public void Dispose()
        {
            sessionKeepAliveTimer?.Dispose();
        }
    }
}
