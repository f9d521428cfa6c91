using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.Reflection;
using System.Reactive.Linq;

using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Common.Tracing;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Ground.Providers.OptionSupport;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Providers.Replication.Providers.Source {

    /// <summary>
    /// Represents all Replication source operations that are the same for all VM types
    /// </summary>
    public abstract class VmReplicationSourceManagerBase : IVmReplicationSourceManagerBase, IDisposable {

        #region Members

        protected readonly HostBase hostMachine;
        protected readonly VirtualMachineBase virtualMachine;
        protected readonly ServerBackupLocation replicationServerBackupLocation;
        protected readonly DateTime operationTimeStarted;
        protected readonly CancellationToken cancellationToken;
        protected readonly Action<Exception> setExternalError;
        protected readonly ReplicationOpenMode openMode;

        protected readonly IReplicationControllerOptions replicationControllerOptions;
        protected readonly IOBSCommonOptions obsCommonOptions;
        protected readonly ILogProvider logger;

        protected ControlConnectionDetails controlConnectionDetails;
        private IDisposable replicationKeepAliveTimer;

        protected IProxy clientProxy;

        protected string sessionId;
        protected ReplicationStartSessionResponse startReplicationResponse;
        public bool IsVmAttachedError { get; private set; }

        /// <summary>
        /// Determines if a running replication should perform replication actions
        /// This is needed in the event of a cancel 
        /// </summary>
        protected bool performReplicationActions;
        protected bool startSessionCalled;

        private bool keepAliveWorking;

        /// <summary>
        /// Records the first error that has occured
        /// </summary>
        public Exception FirstErrorOccured { get; protected set; }

        /// <summary>
        /// True if an error has occured
        /// </summary>
        public bool ErrorOccured {
            get {
                return FirstErrorOccured != null;
            }
        }

        #endregion


        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="hostMachine"></param>
        /// <param name="virtualMachine"></param>
        /// <param name="serverBackupLocation">The location along with control and data ports for the destination</param>
        /// <param name="operationTimeStarted">The operation start time use by the destination to decide rotation</param>
        /// <param name="cancellationToken">To track operation cancel status by the source</param>
        /// <param name="SetExternalError">Action to set the external error to the caller. Internal handling of state machine statuses will needed.</param>
        /// <param name="openMode">Indicates the server version we are connecting to</param>
        /// <param name="clientProxy">The WCF connection to the Replication Off Site server</param>
        /// <param name="replicationControllerOptions">Options Handler for the Replication Controller</param>
        /// <param name="logger">The trace logger provider</param>
        public VmReplicationSourceManagerBase(HostBase hostMachine, VirtualMachineBase virtualMachine, ServerBackupLocation serverBackupLocation, DateTime operationTimeStarted,
            CancellationToken cancellationToken, Action<Exception> SetExternalError, ReplicationOpenMode openMode, IProxy clientProxy,
            IReplicationControllerOptions replicationControllerOptions, ILogProvider logger) {
            if (hostMachine == null) {
                throw new ArgumentNullException(nameof(hostMachine));
            }
            if (virtualMachine == null) {
                throw new ArgumentNullException(nameof(virtualMachine));
            }
            if (serverBackupLocation == null) {
                throw new ArgumentNullException(nameof(serverBackupLocation));
            }
            if (!serverBackupLocation.ReplicationDataPort.HasValue) {
                throw new ArgumentException("ReplicationDataPort is not set");
            }
            if (replicationControllerOptions == null) {
                throw new ArgumentNullException(nameof(replicationControllerOptions));
            }
            if (!Enum.IsDefined(typeof(ReplicationOpenMode), openMode) || openMode == ReplicationOpenMode.Unknown) {
                throw new ArgumentException(nameof(openMode));
            }
            if (clientProxy == null) {
                throw new ArgumentNullException(nameof(clientProxy));
            }
            if (cancellationToken == default(CancellationToken)) {
                throw new ArgumentNullException(nameof(cancellationToken));
            }
            if (SetExternalError == null) {
                throw new ArgumentNullException(nameof(SetExternalError));
            }
            if (logger == null) {
                throw new ArgumentNullException(nameof(logger));
            }

            this.hostMachine = hostMachine;
            this.virtualMachine = virtualMachine;
            this.replicationServerBackupLocation = serverBackupLocation;
            this.operationTimeStarted = operationTimeStarted;
            this.cancellationToken = cancellationToken;
            this.setExternalError = SetExternalError;
            this.openMode = openMode;
            this.replicationControllerOptions = replicationControllerOptions;
            this.obsCommonOptions = SblStoreHelper.GetInception().LoadOptions<OBSCommonOptions>();
            this.clientProxy = clientProxy;
            this.logger = logger;
        }

        #region Start Session

        /// <summary>
        /// Perform checks before start session
        /// </summary>
        protected virtual void PerformPreStartSessionChecks() {
        }


        /// <summary>
        /// Starts the replication session by preforming control connection
        /// and sending the replication data start session
        /// </summary>
        public void StartSession() {
            try {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Performing pre start session checks");
                PerformPreStartSessionChecks();

                logger.Trace(this, MethodBase.GetCurrentMethod(), "Preparing to connect to AOS");
                startSessionCalled = true;
                if (this.sessionId == null) {
                    this.InitialiseSessionControlConnectionDetails();
                    this.StartAOSSession();
                }
                this.StartReplicationSession(this.openMode);
                this.performReplicationActions = true;
            } catch (Exception ex) {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Cannot start replication!", ex);
                SetError(ex, new Exception("ALTERR_VMREPLICATIONSOURCEMANAGERBASE_001"));
            }
        }

        private void InitialiseSessionControlConnectionDetails() {
            this.controlConnectionDetails = new ControlConnectionDetails{
                ServerAddress = this.replicationServerBackupLocation.ServerAddress,
                ServerPort = this.replicationServerBackupLocation.ControlPort,
                UserName = this.replicationServerBackupLocation.Credential.Username,
                Password = this.replicationServerBackupLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false,
            };
        }

        private void StartAOSSession() {
            this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting OBS session...");
            var sessionDetails = new SessionDetails(
                SessionType.ReplicationSession,
                this.replicationServerBackupLocation.Credential.Username,
                this.replicationServerBackupLocation.Credential.Password,
                ServiceVersions.Current.Vmb);

            var sessionResponse = this.clientProxy.Sessions.StartSession(this.controlConnectionDetails, sessionDetails);
            sessionResponse.ThrowIfError();

            ServiceVersions.CheckObsVersionForReplication(sessionResponse.ProductProtocolVersion);

            this.sessionId = sessionResponse.SessionId;
            this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Session ID = " + this.sessionId);

            this.controlConnectionDetails.SetAuthenticatedDetails(sessionResponse.Jwt);
        }

        protected virtual void StartReplicationSession(ReplicationOpenMode openMode) {
            var methodBase = MethodBase.GetCurrentMethod();

            if (this.performReplicationActions) {
                this.logger.Trace(this, methodBase, $"Replication session already running: {this.startReplicationResponse.ReplicationSessionId}");
                return;
            }

            this.logger.Trace(this, methodBase, "Starting Replication session...");

            // Data Tranfer port details have been received at this point
            var startSessionDetails = new StartReplicationSessionDetails(
                                                this.hostMachine.ClusterId, this.virtualMachine.ID, this.virtualMachine.VirtualMachineName,
                                                this.virtualMachine.VirtualMachineSystemId, this.hostMachine.HostName, this.hostMachine.HostLabel,
                                                this.hostMachine.ID, this.hostMachine.HostType, this.hostMachine.HostOperatingSystemType, openMode,
                                                this.operationTimeStarted, virtualMachine.BackupSettings.ReplicationTargetHostId);

            this.startReplicationResponse = this.SendControlCallWithRetries((proxy) => {
                return proxy.StartReplicationSession(this.controlConnectionDetails, this.sessionId, startSessionDetails);
            });


            this.IsVmAttachedError = this.startReplicationResponse.IsVmAttached;
            Tracer.Info("startReplicationResponse", this.startReplicationResponse, this, "StartReplicationSession");
            this.startReplicationResponse.ThrowIfError();
            this.replicationKeepAliveTimer = Observable.Timer(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5))
                .Subscribe(this.KeepAliveDoWork);
        }

        /// <summary>
        /// Performs an async call by constantly checking for its status using an loop.
        /// Note - the actionFunc is expected to handle its own retries.
        /// In addition, the caller may not be interested in responses/object contents before
        /// a specific state has been reached - that is why we have completedFunc. The actually
        /// result is always returned to the caller.
        /// </summary>
        /// <typeparam name="T">The return type of the Reqplication Control call</typeparam>
        /// <param name="actionFunc">The method to execute over Replication Control on the target side</param>
        /// <param name="completedFunc">The method to determine if the action has completed or failed</param>
        /// <param name="actionBeingPerformed">Text description to use when logging the process to the trace file</param>
        /// <param name="totalTime">How long the action should last before a timeout error is thrown</param>
        /// <returns>The result of the Asynch operation</returns>
        protected T PerformAsyncCall<T>(Func<IReplicationControlProxy, bool, T> actionFunc, Func<T, bool> completedFunc, string actionBeingPerformed, TimeSpan totalTime)
            where T : BaseResponse, new() {

            var response = default(T);
            var deadline = new Deadline(totalTime);
            var insert5mintraceDeadline = DateTime.UtcNow.AddMinutes(-1);

            while (!deadline.Expired) {
                if (DateTime.UtcNow > insert5mintraceDeadline) {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Waiting for target replication to finish " + actionBeingPerformed + " max " + totalTime.FormatTimeSpanAsHumanReadable());
                    insert5mintraceDeadline = DateTime.UtcNow.AddMinutes(5);
                }

                var abort = this.cancellationToken.IsCancellationRequested;
                response = this.SendControlCallWithRetries((proxy) => {
                    return actionFunc(proxy, abort);
                });
                response.ThrowIfError();

                if (abort) {
                    this.cancellationToken.ThrowIfCancellationRequested();
                }

                if (completedFunc(response)) {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Target replication " + actionBeingPerformed + " finished");
                    return response;
                }
            }

            if (deadline.Expired) {
                if (response == null || !completedFunc(response)) {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Replication {actionBeingPerformed} did not finish with {totalTime}");
                    throw new Exception("ALTERR_VMREPLICATIONSOURCEMANAGERBASE_003|^|" + actionBeingPerformed);
                }
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Allow us to query the target server to ensure rotation has run to completion
        /// or if a POST has been requested when the appliance has become unavailable
        /// allowing an error in the source log
        /// The CancellationToken should never be Cancelled - rather every poll should be aborted
        /// </summary>
        /// <param name="count">Unused</param>
        private void KeepAliveDoWork(long count) {
            if (!this.keepAliveWorking && this.startReplicationResponse != null && this.startReplicationResponse.Success) {
                try {
                    this.keepAliveWorking = true;
                    //Used to ensure we are connected to the right server, rather than just a listener that didnt close properly
                    if (this.performReplicationActions && !this.ErrorOccured) {
                        this.clientProxy.ReplicationControlProxy.ReplicationKeepAlive(this.controlConnectionDetails, this.sessionId, this.startReplicationResponse.ReplicationSessionId);
                    }
                } catch (TimeoutException) {
                    this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Keep alive failed with timeout for session id {this.sessionId} and replication session id {this.startReplicationResponse?.ReplicationSessionId}");
                } catch (Exception ex) {
                    this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Failed to send replication keep alive for session id {this.sessionId} and replication session id {this.startReplicationResponse?.ReplicationSessionId}", ex);
                } finally {
                    this.keepAliveWorking = false;
                }
            }
        }
        #endregion

        #region Set Error and Handle

        /// <summary>
        /// A more complex version of first exception wins.
        /// Any exceptions that are not OperationCancelledExceptions will 'win' over any OperationCancelledException
        /// </summary>
        /// <param name="originalException"></param>
        protected void SetError(Exception originalException, Exception alternativeException) {
            var executeExternalError = false;
            var finalExceptionSet = originalException;
            lock (this) {
                if (this.FirstErrorOccured == null) {
                    var aggregateException = originalException as AggregateException;
                    TaskCanceledException task = aggregateException == null ? null : aggregateException.InnerException as TaskCanceledException;
                    // Include all ALTERR Exceptions regardless
                    if (originalException.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase)) {
                        finalExceptionSet = originalException;
                    }
                    // Use the source OperationCancelledException as the top exception
                    // In this instance if a TaskCanceledException was thrown on the target side,
                    // replace it with an OperationCancelledException as we want the VMB controller
                    // to gracefully finish the cancel rather than calling the external error action
                    else if (originalException is OperationCanceledException) {
                        finalExceptionSet = originalException;
                    }
                    // Use the target TaskCancelledException as an OperationCancelledException
                    else if (task != null) {
                        this.logger.Trace(this, MethodBase.GetCurrentMethod(), "First exception is TaskCancelledException using OperationCancelledException");
                        //Cancelled - use a valid OperatonCancelled for the controller to consume rather than a Task one
                        finalExceptionSet = new OperationCanceledException();
                    }
                    // Use the current external exception as the top exception
                    else {
                        finalExceptionSet = alternativeException;
                    }
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting first error");
                    this.FirstErrorOccured = finalExceptionSet;
                    executeExternalError = !(finalExceptionSet is OperationCanceledException);

                    // This is so in case of a backup trace that 2 different actions performed
                    // Originally it was only logged once as we want to fail on the first exception
                    if (finalExceptionSet != originalException) {
                        this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Replication Original Error", originalException);
                    }
                    this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Replication Error set", finalExceptionSet);
                }
            }

            // Notify the calling VMB controller of the exception so it can complete its VM Status handling
            if (executeExternalError) {
                this.setExternalError?.Invoke(finalExceptionSet);
            }
        }

        #endregion

        #region End Session

        /// <summary>
        /// The VMB Controller wants to close the Replication Session gracefully from its side
        /// To do this we need to send information like the replication result to the destination OBS
        /// For this to work effectively we wait for the destination OBS to finish its pending tasks before
        /// then closing the session.
        /// Note that once we are here there is no going back. We have to make sure the Source Replication
        /// wants to stop and will do whatever is possible to close the OBS Session cleanly
        /// </summary>
        /// <param name="result">The VMB Controller result so we can send it to the destination server not matter what happens</param>
        /// <param name="callerError">The VMB Controller error to caller so we can log it as an event at the destination VM not matter what happens</param>
        public BaseResult WaitForReplicationSessionToEnd(BaseResult result, ErrorMessage callerError, bool closeAosSession = true) {
            this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Waiting for replication session to end at target side");
            var start = DateTime.UtcNow;

            //Operations have not been preformed and communication has not been established
            if (!this.performReplicationActions) {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping wait for replication end as no replication was performed");
                if (this.sessionId == null) {
                    return BaseResult.Failed;
                } else {
                    this.CloseAosSession();
                    return BaseResult.Failed;
                }
            }

            try {
                var sessionEndedDetails = this.GetReplicationSessionEndedDetails(result, callerError, out var replicationBaseResult);

                this.PollSessionEnded(sessionEndedDetails);

                return replicationBaseResult;
            } catch (OperationCanceledException) {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Operation cancelled from target side");
                throw;
            } catch (Exception ex) {
                this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Replication failed!", ex);
                throw;
            } finally {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Waiting complete");
                if (closeAosSession) {
                    this.CloseAosSession();
                }
                this.performReplicationActions = false;
                this.startReplicationResponse = null;
                this.replicationKeepAliveTimer?.Dispose();
                this.replicationKeepAliveTimer = null;
                this.ReplicationSessionEnded();
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Replication session end time {(DateTime.UtcNow - start).FormatTimeSpanAsHumanReadable()}");
            }

        }

        private void CloseAosSession() {
            try {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Closing OBS Session");
                var response = this.clientProxy.Sessions.EndSession(this.controlConnectionDetails, this.sessionId);
                response.ThrowIfError();
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Session closed");
            } catch (Exception ex) {
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Session could not be closed", ex);
            } finally {
                this.sessionId = null;
            }
        }

        protected virtual void ReplicationSessionEnded() {
        }



        /// <summary>
        /// Gets the ReplicationSessionEndedDetails and the corrected BaseResult
        /// taking into account the Replication Controller errors
        /// </summary>
        /// <param name="backupResult"></param>
        /// <param name="callerError"></param>
        /// <param name="replicationBaseResult"></param>
        /// <returns></returns>
        private ReplicationSessionEndedDetails GetReplicationSessionEndedDetails(
            BaseResult backupResult, ErrorMessage callerError, out BaseResult replicationBaseResult) {
            ReplicationSessionEndedDetails endDetails;
            if (this.ErrorOccured) {
                //Only send the replication error
                if (this.FirstErrorOccured is OperationCanceledException && this.cancellationToken.IsCancellationRequested) {
                    endDetails = new ReplicationSessionEndedDetails(ReplicationClientStatus.Abort, "", "");
                    replicationBaseResult = BaseResult.Aborted;
                } else {
                    endDetails = new ReplicationSessionEndedDetails(ReplicationClientStatus.Error, this.FirstErrorOccured.Message, "");
                    replicationBaseResult = BaseResult.Failed;
                }
            } else if (this.GetReplicationOtherError() is string otherError && backupResult != BaseResult.Aborted && !string.IsNullOrEmpty(otherError)) {
                endDetails = new ReplicationSessionEndedDetails(ReplicationClientStatus.Error, otherError, "");
                replicationBaseResult = BaseResult.Failed;
            } else {
                endDetails = new ReplicationSessionEndedDetails(this.GetReplicationClientStatus(backupResult),
                                callerError == null ? "" : this.GetErrorMessageString(callerError), "");
                replicationBaseResult = backupResult;
            }
            return endDetails;
        }

        /// <summary>
        /// Returns the error code of the first replication error item or an empty string if there are none - overridable
        /// </summary>
        /// <returns></returns>
        protected virtual string GetReplicationOtherError() {
            return string.Empty;
        }

        /// <summary>
        /// Returns the error code of the first error item or an empty string if there are none
        /// </summary>
        /// <param name="error">The error to process</param>
        /// <returns></returns>
        private string GetErrorMessageString(ErrorMessage error) {
            if (error == null || !error.Items.Any()) {
                return string.Empty;
            }
            var errorItem = error.Items.First();
            var errorMessage = errorItem.ErrorCode;
            if (errorItem.ErrorParameters.Any()) {
                errorMessage += "|^|" + string.Join("|^|", errorItem.ErrorParameters);
            }
            return errorMessage;
        }

        /// <summary>
        /// Determines the <ReplicationClientStatus> based in the BaseResult
        /// </summary>
        /// <param name="result">The result</param>
        /// <returns></returns>
        private ReplicationClientStatus GetReplicationClientStatus(BaseResult result) {
            switch (result) {
                case BaseResult.Success:
                    return ReplicationClientStatus.Success;
                case BaseResult.Aborted:
                    return ReplicationClientStatus.Abort;
                case BaseResult.Failed:
                case BaseResult.Abort:
                case BaseResult.NoReplication:
                case BaseResult.Password:
                    return ReplicationClientStatus.Error;
                default:
                    throw new NotSupportedException($"Unsupported base result {result}");
            }
        }


        #region Poll Session Ended

        private void PollSessionEnded(ReplicationSessionEndedDetails endDetails) {
            this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Sending Replication end result as {endDetails.SessionEndedType}");

            var response = default(ReplicationEndSessionResponse);
            var totalTime = (this.hostMachine.HostOperatingSystemType >= Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.VSphere60 ||
                               this.openMode != ReplicationOpenMode.ExternalConnection2012)
                               ? this.replicationControllerOptions.EndSessionTimeout
                               : this.replicationControllerOptions.EndSessionTimeout2012;

            this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated Session End wait Time " + totalTime.FormatTimeSpanAsHumanReadable());
            var deadline = new Deadline(totalTime);
            var insert5mintraceDeadline = DateTime.UtcNow.AddMinutes(-1);

            while (!deadline.Expired) {

                if (DateTime.UtcNow > insert5mintraceDeadline) {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Waiting for target replication to end");
                    insert5mintraceDeadline = DateTime.UtcNow.AddMinutes(5);
                }
                response = this.SendReplicationEndStatus(endDetails);

                if (response.IsSessionEnded) {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"End Replication Session response: {response.Status}");
                    switch (response.Status) {
                        case ReplicationSessionStatus.Success:
                            return;

                        case ReplicationSessionStatus.Cancelled:
                            if (endDetails.SessionEndedType == ReplicationClientStatus.Error) {
                                // A caller error occured without a source error so just return and let the controller process normally
                                return;
                            } else {
                                throw new OperationCanceledException();
                            }

                        case ReplicationSessionStatus.Error:
                            if (endDetails.SessionEndedType == ReplicationClientStatus.Error) {
                                /*
                                 * Source controller generated an error some time before the cancel happened, and trying to stop the pending cancel
                                 * thats waiting to complete.
                                 * The target server will have generated an error because of the cancel, so to get the client controller to give
                                 * the original error, we just finish gracefully
                                 */
                                return;
                            } else {
                                throw new Exception(response.ErrorCode);
                            }                            

                        case ReplicationSessionStatus.NotFound:        // returned if connection was not even established at target side i.e pass initial error to for correct client error
                        case ReplicationSessionStatus.Aborted:
                        case ReplicationSessionStatus.Running:
                            throw new InvalidOperationException($"{response.Status} should not result in session ended");

                        default:
                            throw new NotSupportedException($"Unsupported ReplicationSessionStatus received: {response.Status}");
                    }
                }

                response.ThrowIfError();
            }

            if (deadline.Expired) {
                if (response == null || !response.IsSessionEnded) {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Replication session did not finish within {this.replicationControllerOptions.EndSessionTimeout} sending abort");
                    var originalException = $"ALTERR_VMREPLICATIONSOURCEMANAGERBASE_004";
                    this.SendAbortWhenEndSessionTimeout(originalException);
                    throw new Exception(originalException);
                }
            }
        }

        private ReplicationEndSessionResponse SendReplicationEndStatus(
            ReplicationSessionEndedDetails endDetails) {

            var response = this.SendControlCallWithRetries((proxy) => {
                return proxy.PollSessionEnded(this.controlConnectionDetails, this.sessionId, startReplicationResponse.ReplicationSessionId, endDetails);
            }, this.cancellationToken.IsCancellationRequested);
            return response;
        }

        private void SendAbortWhenEndSessionTimeout(string code) {
            var totalTime = TimeSpan.FromMinutes(10);

            try {
                var deadline = new Deadline(totalTime);
                var insert2mintraceDeadline = DateTime.UtcNow.AddMinutes(-1);
                var errorCheckDetails = new ReplicationSessionEndedDetails(ReplicationClientStatus.Abort, code, "");
                var response = default(ReplicationEndSessionResponse);

                while (!deadline.Expired) {
                    if (DateTime.UtcNow > insert2mintraceDeadline) {
                        this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Waiting for target replication to abort");
                        insert2mintraceDeadline = DateTime.UtcNow.AddMinutes(2);
                    }

                    response = this.SendReplicationEndStatus(errorCheckDetails);

                    if (response.IsSessionEnded) {
                        this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Abort End Replication Session response: {response.Status}");
                        switch (response.Status) {
                            case ReplicationSessionStatus.Success:
                            case ReplicationSessionStatus.Cancelled:
                            case ReplicationSessionStatus.Error: //From source error
                                return;

                            case ReplicationSessionStatus.NotFound:
                            case ReplicationSessionStatus.Aborted:
                            case ReplicationSessionStatus.Running:
                                throw new InvalidOperationException($"{response.Status} should not result in abort session ended");

                            default:
                                throw new NotSupportedException($"Unsupported ReplicationSessionStatus received: {response.Status}");
                        }
                    }

                    response.ThrowIfError();
                }

                if (deadline.Expired) {
                    if (response == null || !response.IsSessionEnded) {
                        this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Replication session abort did not finish with {totalTime}");
                        throw new TimeoutException();
                    }
                }
            } catch (Exception ex) {
                this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to abort session after end session timeout", ex);
            }

        }

        #endregion
        #endregion

        #region Helper Methods

        /// <summary>
        /// Performs calls to the Replication control channel and retries if any socket exceptions are found
        /// This is very useful when high latency or low bandwidth links are used as some operation such as Commit
        /// take a while.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="controlAction"></param>
        /// <returns></returns>
        protected T SendControlCallWithRetries<T>(Func<IReplicationControlProxy, T> controlAction, bool skipAbortcheck = false) where T : BaseResponse, new() {
            var retryCount = 0;
            var maxRetries = 4;
            while (retryCount < maxRetries) {
                try {
                    if (!skipAbortcheck) {
                        this.cancellationToken.ThrowIfCancellationRequested();
                    }
                    retryCount++;
                    return controlAction(this.clientProxy.ReplicationControlProxy);
                } catch (TimeoutException ex) {
                    this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "WCF Replication Control Timeout exception", ex);
                    if (retryCount == maxRetries) {
                        throw;
                    }
                } catch (CommunicationException ex) {
                    this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "WCF Replication Control Communication exception", ex);
                    if (retryCount == maxRetries) {
                        throw;
                    }
                }
                var sleepFor = TimeSpan.FromSeconds(5);
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Waiting for {sleepFor.FormatTimeSpanAsHumanReadable()} before retrying try {retryCount + 1}");
                Thread.Sleep(sleepFor);
                this.cancellationToken.ThrowIfCancellationRequested();
            }
            throw new TimeoutException("WCF Replication Control retries exceeded");
        }

        #endregion

        public bool IsFirstVersion() {
            return startReplicationResponse.IsFirstVersion;
        }

        #region IDispose
        public virtual void Dispose() {
            this.replicationKeepAliveTimer?.Dispose();
        }
        #endregion
    }
}
