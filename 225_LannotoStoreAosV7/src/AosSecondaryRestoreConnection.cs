/*
 * Runs a remote secondary restore against the server across several calls that share state.
 * StartSession opens a restore session, asks the server to start a job built from the descriptor,
 * starts a keep-alive timer, requests a bus transfer and checks its data port, and then builds an
 * encrypted data bus whose connector it returns. GetRestoreData, GetAllConfigIds and GetConfig
 * send job instructions on the same session id and deserialize the JSON payloads. StopSession maps
 * the final status to a job result, sends it, ends the job and the session, and records failures
 * on the operation state instead of throwing them. StartSession must run before the other members,
 * because they depend on the session id, the connection details, the bus and the helper it sets.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Timer = System.Timers.Timer;
using SessionType = Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType;
using Lannoto.Store.AosV7.Helpers;

namespace Lannoto.Store.AosV7
{
    public class AosSecondaryRestoreConnection : ISecondaryRestoreConnection
    {
        private readonly IAosConnection aosConnection;
        private readonly IOBSCommonOptions obsCommonOptions;
        private readonly IOBSClientOptions obsClientOptions;
        private readonly IConcurrencyOptionsResolver concurrencyOptionsResolver;

        /// <summary>
        /// Set by StartSession and read by CreateJobFromDescriptor for the job id, entity and
        /// restore parameters.
        /// </summary>
        private SecondaryRestoreOpDescriptor restoreDescriptor;
        /// <summary>
        /// Kept so StopSession can check for abort and record errors, and so cancellation can be
        /// wired to the connection helper.
        /// </summary>
        private OperationState operationState;

        private ControlConnectionDetails connectionDetails;
        private string sessionId;
        /// <summary>
        /// Set only after StartJob returns. StopSession sends EndJob only when this is true.
        /// </summary>
        private bool remoteJobstarted = false;

        private OffsiteRestoreBus Bus;
        /// <summary>
        /// Set from the timer callback after the third failed keep-alive. StopSession then skips
        /// sending the result and EndJob, and it records a failure instead.
        /// </summary>
        protected bool HeartbeatFailed = false;
        /// <summary>
        /// Increased on each failed keep-alive and not reset on success by the code shown, so three
        /// failures in total trip the abort.
        /// </summary>
        private short FailedHeartbeatsCount = 0;
        private Timer SessionKeepAliveTimer;

        private TcpClient currentConnection;

        private int dataPort;
        private byte[] authorisationToken;
        /// <summary>
        /// Created in StartSession once the bus port and token are known. It is disposed first in
        /// StopSession, and it is null if StartSession stopped before reaching that point.
        /// </summary>
        private ConnectionHelper _connectionHelper;

        public AosSecondaryRestoreConnection(IAosConnection aosConnection, IOBSCommonOptions obsCommonOptions, IOBSClientOptions obsClientOptions, IConcurrencyOptionsResolver concurrencyOptionsResolver)
        {
            this.aosConnection = aosConnection;
            this.obsCommonOptions = obsCommonOptions;
            this.obsClientOptions = obsClientOptions;
            this.concurrencyOptionsResolver = concurrencyOptionsResolver;
        }

        public ISecondaryTargetRestoreProvider StartSession(SecondaryRestoreOpDescriptor restoreDesc, OperationState operationState, IProgress<SecondaryRestoreProgress> progress)
        {
            // Stored first, before any server call, so StopSession can still consult it if a later
            // step throws.
            this.operationState = operationState;

            //initialize private members
            this.restoreDescriptor = restoreDesc;
            // Throws InvalidCastException for any restore location that is not a server location.
            var serverLocation = (ServerBackupLocation)restoreDescriptor.RestoreLocation;
            var sessionDetails = new SessionDetails(SessionType.RestoreSession, serverLocation.Username, serverLocation.Password, this.restoreDescriptor.ProductProtocolVersion);

            this.connectionDetails = new ControlConnectionDetails
            {
                ServerAddress = serverLocation.ServerAddress,
                ServerPort = serverLocation.ControlPort,
                UserName = serverLocation.Username,
                Password = serverLocation.Password,
                BaseUrl = "api",
                PasswordHash = ""
            };

            //start the sessions
            Tracer.Info("Starting session...", this, "StartSession");
            // The returned id is used for every later instruction, the job calls and EndSession.
            var sessionResponse = aosConnection.StartSession(this.connectionDetails, sessionDetails);

            this.sessionId = sessionResponse.SessionId;
            Tracer.Info("Session ID = " + this.sessionId, this, "StartSession");

            //create the job
            Tracer.Info("Starting job...", this, "StartSession");
            var job = this.CreateJobFromDescriptor();

            //ask the server to start the job
            aosConnection.StartJob(job, this.sessionId, true);

            //mark the job as remote restore started in case we need to abort the operation without starting the job on client side
            this.remoteJobstarted = true;

            Tracer.Info("Job started", this, "StartSession");

            //start the keep-alive timer
            this.SessionKeepAliveTimer = new Timer(20000d) { Enabled = false };
            // System.Timers raises Elapsed on a thread-pool thread. Its AutoReset default is true,
            // so the heartbeat repeats every 20000 ms until StopSession disposes the timer.
            this.SessionKeepAliveTimer.Elapsed += this.SessionKeepAliveElapsedEvent;
            // The timer starts before the bus exists, which is why the heartbeat handler uses a
            // null-conditional call on Bus.
            this.SessionKeepAliveTimer.Start();

            //start-up the bus
            Tracer.Info("Starting Bus...", this, "StartSession");
            var busDetailsResponse = aosConnection.StartBusTransfer(this.sessionId);
            // For example, if the server reports 7001 but the location is configured with 7000,
            // this throws DataPortMismatch with both numbers. By then the session, the remote job
            // and the keep-alive timer are already running.
            if (busDetailsResponse.TcpPort != serverLocation.DataPort)
            {
                Tracer.Fatal($"Listening data port is {busDetailsResponse.TcpPort} which does not match with" +
                    $" client configured port {serverLocation.DataPort}", this, "StartSession");
                throw new AosV7Exception("DataPortMismatch", busDetailsResponse.TcpPort.ToString(),
                     serverLocation.DataPort.ToString());
            }

            this.dataPort = busDetailsResponse.TcpPort;
            // The token string is turned into UTF-8 bytes for the helper that opens data
            // connections.
            this.authorisationToken = Encoding.UTF8.GetBytes(busDetailsResponse.AuthorisationToken);
            _connectionHelper = new ConnectionHelper(serverLocation.ServerAddress, dataPort, authorisationToken, obsCommonOptions, obsClientOptions);
            // When the operation is cancelled, the callback sets Ending on the helper that exists
            // at registration time.
            this.operationState.CancellationToken.Register(() => _connectionHelper.Ending = true);

            Tracer.Info("Session details for remote connection set", this, "StartSession");

            // Buffer parallelism for the bus comes from the restore concurrency settings resolved
            // for this location.
            var concurrencyConfig = this.concurrencyOptionsResolver.Resolve(Lannoto.Store.Contracts.SessionType.Restore, serverLocation);
            // The AES-256 key is made from the session key returned by the bus transfer call, and
            // ZeroIv is applied to it before the bus receives it.
            var encryptionKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256, busDetailsResponse.SessionEncryptionKey, null);
            encryptionKey.ZeroIv();
            // One data connection is opened right away for the bus. The same method is also passed
            // as a delegate so the bus can open further connections later.
            Bus = new OffsiteRestoreBus(this.EstablishDataConnection(), concurrencyConfig.BufferDegreeOfParallelism, encryptionKey, this.EstablishDataConnection, this.obsCommonOptions.BusMaxPayloadSize);
            return new RemoteSecondaryClientRestoreConnector(this.Bus, this.operationState);
        }

        /// <summary>
        /// Wraps any failure in ApplicationException with code ALTERR_DEDUP_021 when the helper
        /// reports FirstConnect, or ALTERR_DEDUP_022 otherwise. The original exception is kept as
        /// the inner exception.
        /// </summary>
        private System.IO.Stream EstablishDataConnection()
        {
            try
            {
                return _connectionHelper.EstablishDataConnection();
            }
            catch (Exception ex)
            {
                throw new ApplicationException(_connectionHelper.FirstConnect ? "ALTERR_DEDUP_021" : "ALTERR_DEDUP_022", ex);
            }
        }

        /// <summary>
        /// Creates job
        /// </summary>
        /// <returns></returns>
        private JobDetails CreateJobFromDescriptor()
        {
            //create the job details
            var job = new JobDetails();
            // The server job uses the descriptor's job id in string form, so both sides refer to
            // the same job.
            job.Id = this.restoreDescriptor.JobId.ToString();

            job.JobType = new JobType { OperationType = JobOperationType.SecondaryRemoteRestore };
            // A fresh GUID is generated for every job built here.
            job.StoreAuthToken = Guid.NewGuid().ToString();

            // SandboxRestore is fixed to false, and the timestamp, realm, host label and VM name
            // are copied from the descriptor.
            job.SecondaryTargetParameters = new SecondaryTargetRestoreParameters
            {
                RestoreTimestamp = this.restoreDescriptor.VersionToRestore,
                SandboxRestore = false,
                RealmId = this.restoreDescriptor.RealmId,
                RestoreToHostLabel = this.restoreDescriptor.RestoreToHost,
                RestoredVmName = this.restoreDescriptor.RestoreAsName,
            };

            job.Entity = this.restoreDescriptor.Entity;

            return job;
        }

        /// <summary>
        /// Send a heartbeat to the AOS
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void SessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            try
            {
                var keepAliveInstruction = new Instruction(InstructionType.KeepAlive, null);
                var response = this.aosConnection.SendJobInstruction(keepAliveInstruction, this.sessionId);
                // ThrowIfError turns an error response into an exception, so a failed reply counts
                // the same as a failed call.
                response.ThrowIfError();
            }
            catch (Exception ex)
            {
                this.FailedHeartbeatsCount++;
                Tracer.Error($"Keep Alive number {this.FailedHeartbeatsCount} failed - Abort job", ex, this, "SessionKeepAliveElapsedEvent");
                //if three heartbeats failed, abort
                if (this.FailedHeartbeatsCount >= 3)
                {
                    Tracer.Fatal("Max number of heartbeat failures reached", this, "SessionKeepAliveElapsedEvent");
                    this.HeartbeatFailed = true;
                    // Disposing the bus from the timer thread ends data transfer. Bus may still be
                    // null if this fires before StartSession has built it.
                    this.Bus?.Dispose();
                    Tracer.Fatal("Bus disposed", this, "SessionKeepAliveElapsedEvent");
                }
            }
        }

        public void StopSession(GroundLayerOperationStatus status, RestoreOperationResult restoreOperationResult)
        {
            _connectionHelper?.Dispose();

            var result = new BaseOperationResult();
            
            // The branch order matters: abort is checked before Fail, so an aborted operation
            // reporting Fail, or Warning, is recorded as Aborted. Warning with no abort gives
            // Success with HasWarnings set.
            if (status == GroundLayerOperationStatus.Success)
            {
                result.JobResult = BaseResult.Success;
            }
            else if (this.operationState.IsAborted())
            {
                result.JobResult = BaseResult.Aborted;
            }
            else if (status == GroundLayerOperationStatus.Fail)
            {
                result.JobResult = BaseResult.Failed;
            }
            else if (status == GroundLayerOperationStatus.Warning)
            {
                result.HasWarnings = true;
                result.JobResult = BaseResult.Success;
            }
            else
            {
                // This throw sits outside the try below, so it reaches the caller before any
                // timer, job or session cleanup runs.
                throw new NotSupportedException($"Status {status} is not supported");
            }

            // The sizes stay at their defaults when no restore result is passed in.
            if (restoreOperationResult != null)
            {
                result.OriginalSizeProcessed = restoreOperationResult.RestoredSize;
                result.TreatedSizeProcessed = restoreOperationResult.TransmittedSize;
            }

            try
            {
                // Skips all server-side cleanup when StartSession never got as far as storing
                // connection details and a session id.
                if (this.connectionDetails != null && !String.IsNullOrEmpty(sessionId))
                {
                    // The timer is disposed before the final instructions, so no keep-alive is
                    // sent while the job is being closed.
                    this.SessionKeepAliveTimer?.Dispose();

                    if (HeartbeatFailed)
                    {
                        var aosException = new AosV7Exception("FinalizeRestoreFailed");
                        this.operationState.SetError(aosException, OperationStateType.ServerFailure);
                        Tracer.Fatal("Setting result to failed since heartbeat failed", this, "StopSession");
                    }
                    else
                    {
                        //send the job result
                        var result_instruction = new Instruction(InstructionType.UpdateResult,
                            JsonSerializerHelper.SerializeToString(result));
                        // The result goes to the server as a JSON string inside an UpdateResult
                        // instruction, and its response is not checked here.
                        aosConnection.SendJobInstruction(result_instruction, this.sessionId);
                        Tracer.Info("Update instruction operation instruction sent to server to" +
                            $" update result to {result.JobResult}", this, "StopSession");

                        // The job is ended only if StartJob had returned in StartSession.
                        if (this.remoteJobstarted)
                        {
                            //send remote job finish request
                            this.aosConnection.EndJob(this.sessionId);
                        }

                        Tracer.Info("Remote job done", this, "StopSession");
                    }

                    // EndSession has its own try, so a failure to close the session is recorded on
                    // the operation state and the method still returns normally.
                    try
                    {
                        //finally end the sesssion
                        aosConnection.EndSession(this.sessionId);
                        Tracer.Info("Session closed", this, "StopSession");
                    }
                    catch (Exception ex)
                    {
                        Tracer.Fatal("Session could not be closed, setting error", ex, this, "StopSession");
                        this.operationState.SetError(ex, OperationStateType.ServerFailure);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure during cleanup is recorded as a server failure rather than
                // passed on to the caller.
                Tracer.Fatal("Finalize offsite session failed", ex, this, "StopSession");

                this.operationState.SetError(ex, OperationStateType.ServerFailure);
            }
        }

        public RestoreData GetRestoreData()
        {
            var instruction = new Instruction(InstructionType.GetRestoreData, String.Empty);
            var response = this.aosConnection.SendJobInstruction(instruction, this.sessionId);
            response.ThrowIfError();
            // The payload is JSON, read from InstructionResponseJsonPayload after the error check
            // passes.
            return JsonSerializerHelper.DeserializeFromString<RestoreData>(response.InstructionResponseJsonPayload);
        }

        public IEnumerable<string> GetAllConfigIds()
        {
            var instruction = new Instruction(InstructionType.GetAllConfigIds, String.Empty);
            var response = this.aosConnection.SendJobInstruction(instruction, this.sessionId);
            response.ThrowIfError();
            return JsonSerializerHelper.DeserializeFromString<IEnumerable<string>>(response.InstructionResponseJsonPayload);
        }

        public byte[] GetConfig(string cfgId)
        {
            // The config id itself is sent as the instruction payload.
            var instruction = new Instruction(InstructionType.GetConfig, cfgId);
            var response = this.aosConnection.SendJobInstruction(instruction, this.sessionId);
            response.ThrowIfError();
            // The JSON payload is deserialized straight into the raw config bytes.
            return JsonSerializerHelper.DeserializeFromString<byte[]>(response.InstructionResponseJsonPayload);
        }
    }
}
