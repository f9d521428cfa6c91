/*
 * Sends replies to cloud instructions back through the Roe client. Each public ReplyTo method logs
 * the instruction id and checks the instruction context with InstructionMapper.IsValid. It then
 * hands its result object, or the constant true when it has nothing to return, to
 * ReplyWithSuccess. ReplyWithSuccess confirms through RequestGuard that the cached client and
 * entity are registered, serializes the payload to JSON, wraps it with the context and posts it
 * with the cached JSON web token as the Authorization header. ReplyWithFailure posts an error
 * brief the same way, and every Async method runs its synchronous twin through
 * Task.Factory.StartNew.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Contracts.Dto.History;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;

namespace WelleRix.Sdk.PhysicalServer.Socket.Replies
{
    /// <summary>
    /// Contains all Socket Reply logic
    /// </summary>
    internal class SocketReplies : IBackupSettingReplies, IDriveManagementReplies, IHistoryReplies, IHostManagementReplies,
        IInstallationReplies, ILicensingReplies, IOperationReplies, IReportingReplies, ISocketReplies
    {
        /// <summary>
        /// Receives the trace entries written at the start of each reply and in every catch block.
        /// It is set once by the constructor and cannot be null after that.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Holds the client id, entity id and JSON web token, which are read fresh on every post. A
        /// token replaced in the cache is therefore used by the next reply without rebuilding this
        /// object.
        /// </summary>
        private readonly ICacheProvider cacheProvider;
        /// <summary>
        /// Carries every outgoing reply: both ReplyWithSuccess and ReplyWithFailure call
        /// GetBaseRoeClient().ProcessRequest on it with the Respond call identifier.
        /// </summary>
        private readonly RoeClient roeClient;

        /// <summary>
        /// Params Constructor
        /// </summary>
        internal SocketReplies(ILogProvider logProvider, ICacheProvider cacheProvider, RoeClient roeClient)
        {
            // Each dependency is checked with ?? throw. A null argument fails construction at once
            // with an ArgumentNullException naming that parameter, rather than a
            // NullReferenceException on the first reply.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        #region Implementations

        /// <summary>
        /// Returns the volume details to the instruction that instructionContext identifies. The
        /// result is whatever ReplyWithSuccess gets back from the post, or the converted exception
        /// if validation fails.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveVolumes(InstructionContext instructionContext,
            PhysicalServerVolumeDetails physicalServerVolumeDetails)
        {
            // Everything, including the validation throw below, runs inside this try, so callers
            // get a CloudReturnResult back instead of an exception.
            try
            {
                // RespondToInstructionId is read with ?. so a null context still produces a trace
                // line with an empty id before IsValid decides on it.
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveVolumes Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                // IsValid is the only gate on the context in this method; a false result is turned
                // into the fixed-code exception on the next line.
                if (!InstructionMapper.IsValid(instructionContext))
                {
                    // Throwing inside the try hands control to the catch below. An invalid context
                    // is therefore logged and converted by ToCloudReturnResult, and nothing is
                    // posted.
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                // The volume details object is passed on unchanged. Serialization, the
                // registration check and the post all happen in ReplyWithSuccess.
                return ReplyWithSuccess(instructionContext, physicalServerVolumeDetails);
            }
            catch (Exception ee)
            {
                // Logs the exception under the type-and-method label.
                // MethodBase.GetCurrentMethod() resolves to this synchronous method even when it
                // was reached through the Async wrapper, because the lambda calls it.
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                // The exception becomes the return value, so nothing thrown inside this try
                // propagates to the caller.
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Queues the synchronous reply with Task.Factory.StartNew, which uses the current task
        /// scheduler (the thread pool unless the caller runs under another scheduler). Because that
        /// method catches its own exceptions, failures normally arrive as the task's
        /// CloudReturnResult rather than as a faulted task.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveVolumesAsync(InstructionContext instructionContext,
            PhysicalServerVolumeDetails physicalServerVolumeDetails)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveVolumes(instructionContext, physicalServerVolumeDetails));
        }

        /// <summary>
        /// Replies with the backup settings object. The object is serialized in ReplyWithSuccess,
        /// so a null settings argument posts the JSON text null instead of failing here.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveBackupSettings(InstructionContext instructionContext,
            PhysicalServerBackupSettings physicalServerBackupSettings)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveBackupSettings Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                // The settings object is not inspected or filtered; every property it serializes
                // is posted.
                return ReplyWithSuccess(instructionContext, physicalServerBackupSettings);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Uses the same StartNew wrapping. The lambda captures both arguments, so the settings
        /// object's state is read when the task runs, not when this method returns.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveBackupSettingsAsync(InstructionContext instructionContext,
            PhysicalServerBackupSettings physicalServerBackupSettings)
        {
            return Task.Factory.StartNew(() =>
                ReplyToRetrieveBackupSettings(instructionContext, physicalServerBackupSettings));
        }

        /// <summary>
        /// Acknowledges a set-encryption-key instruction that has no data of its own. The payload
        /// is the constant true, which ReplyWithSuccess serializes to the JSON text true.
        /// </summary>
        public CloudReturnResult ReplyToSetBackupEncryptionKey(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToSetBackupEncryptionKey Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                // No key material appears in this reply; only the acknowledgement value is sent.
                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Wraps the acknowledgement above in a task. It returns at once with a task that completes
        /// after the post finishes or its failure has been converted.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetBackupEncryptionKeyAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToSetBackupEncryptionKey(instructionContext));
        }

        /// <summary>
        /// Reports whether a backup encryption key is set. The boolean comes from the caller, so
        /// false is posted as the JSON text false in a normal success reply, not as an error.
        /// </summary>
        public CloudReturnResult ReplyToIsBackupEncryptionKeySet(InstructionContext instructionContext, bool isBackupEncryptionKeySet)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToIsBackupEncryptionKeySet Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                // The caller's flag is forwarded as-is; this method does not check the key itself.
                return ReplyWithSuccess(instructionContext, isBackupEncryptionKeySet);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// The lambda captures the boolean, so the value posted is the one passed to this call.
        /// </summary>
        public Task<CloudReturnResult> ReplyToIsBackupEncryptionKeySetAsync(InstructionContext instructionContext, bool isBackupEncryptionKeySet)
        {
            return Task.Factory.StartNew(() => ReplyToIsBackupEncryptionKeySet(instructionContext, isBackupEncryptionKeySet));
        }

        /// <summary>
        /// Forwards the backup-location connectivity result. The code does not inspect the response
        /// object, so a connectivity test that reports a problem is still sent through the success
        /// path.
        /// </summary>
        public CloudReturnResult ReplyToTestBackupLocationConnectivity(InstructionContext instructionContext,
            VerifyBackupLocationResponse verifyBackupLocationResponse)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToTestBackupLocationConnectivity Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                // Only the instruction context is validated; the response object reaches
                // serialization exactly as given.
                return ReplyWithSuccess(instructionContext, verifyBackupLocationResponse);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Queues the connectivity reply on a task with the same capture and exception behaviour as
        /// the other Async methods.
        /// </summary>
        public Task<CloudReturnResult> ReplyToTestBackupLocationConnectivityAsync(InstructionContext instructionContext,
            VerifyBackupLocationResponse verifyBackupLocationResponse)
        {
            return Task.Factory.StartNew(() =>
                ReplyToTestBackupLocationConnectivity(instructionContext, verifyBackupLocationResponse));
        }

        /// <summary>
        /// Sends the Aos connectivity result the same way as the backup-location test: the context
        /// is validated, and the object is serialized without being examined.
        /// </summary>
        public CloudReturnResult ReplyToTestAosConnectivity(InstructionContext instructionContext,
            TestAosConnectionResponse testAosConnectionResponse)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToTestAosConnectivity Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, testAosConnectionResponse);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the Aos connectivity reply; both arguments are captured by the lambda.
        /// </summary>
        public Task<CloudReturnResult> ReplyToTestAosConnectivityAsync(InstructionContext instructionContext,
            TestAosConnectionResponse testAosConnectionResponse)
        {
            return Task.Factory.StartNew(() => ReplyToTestAosConnectivity(instructionContext, testAosConnectionResponse));
        }

        /// <summary>
        /// Acknowledgement reply for a set-protected-volumes instruction. The payload is true, and
        /// the volumes themselves are not part of the reply.
        /// </summary>
        public CloudReturnResult ReplyToSetProtectedVolumes(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToSetProtectedVolumes Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the protected-volumes acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetProtectedVolumesAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToSetProtectedVolumes(instructionContext));
        }

        /// <summary>
        /// Acknowledgement for a set-backup-settings instruction. It differs from
        /// ReplyToRetrieveBackupSettings only in sending true instead of a settings object.
        /// </summary>
        public CloudReturnResult ReplyToSetBackupSettings(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToSetBackupSettings Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the set-backup-settings acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetBackupSettingsAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToSetBackupSettings(instructionContext));
        }

        /// <summary>
        /// Sends the folder-creation response as the payload. If serializing this object throws,
        /// ReplyWithSuccess catches and logs it and returns the converted result, so this method's
        /// own catch does not run.
        /// </summary>
        public CloudReturnResult ReplyToCreateDirectory(InstructionContext instructionContext, CreateNewFolderResponse createNewFolderResponse)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToCreateDirectory Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, createNewFolderResponse);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the folder-creation reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToCreateDirectoryAsync(InstructionContext instructionContext,
            CreateNewFolderResponse createNewFolderResponse)
        {
            return Task.Factory.StartNew(() => ReplyToCreateDirectory(instructionContext, createNewFolderResponse));
        }

        /// <summary>
        /// Replies with the drive list. The whole response object is serialized into one string, so
        /// its size directly sets the size of the posted body.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveDriveList(InstructionContext instructionContext, DriveListResponse driveListResponse)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveDriveList Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, driveListResponse);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the drive list reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveDriveListAsync(InstructionContext instructionContext, DriveListResponse driveListResponse)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveDriveList(instructionContext, driveListResponse));
        }

        /// <summary>
        /// Replies with a directory listing using the same validate-then-serialize path as the
        /// drive list.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveDirectoryList(InstructionContext instructionContext, DirectoryListResponse directoryListResponse)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveDirectoryList Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, directoryListResponse);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the directory list reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveDirectoryListAsync(InstructionContext instructionContext, DirectoryListResponse directoryListResponse)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveDirectoryList(instructionContext, directoryListResponse));
        }

        /// <summary>
        /// Sends operation history results as an ordinary success payload, serialized in full by
        /// ReplyWithSuccess.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveOperationHistory(InstructionContext instructionContext, OperationHistoryResults operationHistoryResults)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveOperationHistory Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, operationHistoryResults);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the operation history reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveOperationHistoryAsync(InstructionContext instructionContext, OperationHistoryResults operationHistoryResults)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveOperationHistory(instructionContext, operationHistoryResults));
        }

        /// <summary>
        /// This is a normal success reply that happens to carry error history data. It is separate
        /// from ReplyWithFailure, which posts an ErrorNotificationBrief instead of a serialized
        /// payload.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveErrorHistory(InstructionContext instructionContext, ErrorHistoryResult errorHistoryResult)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveErrorHistory Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, errorHistoryResult);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the error history reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveErrorHistoryAsync(InstructionContext instructionContext, ErrorHistoryResult errorHistoryResult)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveErrorHistory(instructionContext, errorHistoryResult));
        }

        /// <summary>
        /// Sends the host connection status for a hypervisor connectivity test. As with the other
        /// connectivity replies, the status object is not inspected, only serialized.
        /// </summary>
        public CloudReturnResult ReplyToTestHypervisorConnectivity(InstructionContext instructionContext, 
            PhysicalServerHostConnectionStatusResponse physicalServerHostConnectionStatusResponse)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToTestHypervisorConnectivity Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, physicalServerHostConnectionStatusResponse);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the hypervisor connectivity reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToTestHypervisorConnectivityAsync(InstructionContext instructionContext, PhysicalServerHostConnectionStatusResponse physicalServerHostConnectionStatusResponse)
        {
            return Task.Factory.StartNew(() => ReplyToTestHypervisorConnectivity(instructionContext, physicalServerHostConnectionStatusResponse));
        }

        /// <summary>
        /// Acknowledges a start-installation instruction with true. The reply is posted when this
        /// is called, and nothing here waits on the installation.
        /// </summary>
        public CloudReturnResult ReplyToStartInstallation(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToStartInstallation Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the installation acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToStartInstallationAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToStartInstallation(instructionContext));
        }

        /// <summary>
        /// Replies with the machine details object, which is validated against the context and
        /// serialized like every other object payload.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveMachineDetails(InstructionContext instructionContext, PhysicalServerMachineDetails physicalServerMachineDetails)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveMachineDetails Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, physicalServerMachineDetails);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the machine details reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveMachineDetailsAsync(InstructionContext instructionContext, PhysicalServerMachineDetails physicalServerMachineDetails)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveMachineDetails(instructionContext, physicalServerMachineDetails));
        }

        /// <summary>
        /// Acknowledges a set-license-key instruction with true; the license key does not appear in
        /// the reply.
        /// </summary>
        public CloudReturnResult ReplyToSetLicenseKey(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToSetLicenseKey Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the license key acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToSetLicenseKeyAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToSetLicenseKey(instructionContext));
        }

        /// <summary>
        /// Acknowledges an abort-job instruction with true. The reply is sent at once, and this
        /// method does not wait for or check the job.
        /// </summary>
        public CloudReturnResult ReplyToAbortJob(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToAbortJob Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the abort acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToAbortJobAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToAbortJob(instructionContext));
        }

        /// <summary>
        /// Sends a job error brief as the success payload. The job error travels as data through
        /// ReplyWithSuccess, not through ReplyWithFailure.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveJobErrorMessage(InstructionContext instructionContext, JobErrorNotificationBrief jobErrorNotificationBrief)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveJobErrorMessage Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, jobErrorNotificationBrief);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the job error message reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveJobErrorMessageAsync(InstructionContext instructionContext, JobErrorNotificationBrief jobErrorNotificationBrief)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveJobErrorMessage(instructionContext, jobErrorNotificationBrief));
        }

        /// <summary>
        /// Acknowledges a start-backup instruction with true.
        /// </summary>
        public CloudReturnResult ReplyToStartBackup(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToStartBackup Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the start-backup acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToStartBackupAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToStartBackup(instructionContext));
        }

        /// <summary>
        /// Acknowledges a start-offsite-copy instruction with true, using the same path as the
        /// start-backup reply.
        /// </summary>
        public CloudReturnResult ReplyToStartOffsiteCopy(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToStartOffsiteCopy Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the offsite copy acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToStartOffsiteCopyAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToStartOffsiteCopy(instructionContext));
        }

        /// <summary>
        /// Acknowledges a start-restore instruction with true.
        /// </summary>
        public CloudReturnResult ReplyToStartRestore(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToStartRestore Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the restore acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToStartRestoreAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToStartRestore(instructionContext));
        }

        /// <summary>
        /// Replies with a list of restorable servers. An empty list serializes to [] and is still
        /// posted as a success, while a null list is sent as the JSON text null.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveRestorableServers(InstructionContext instructionContext, List<PhysicalServerRestorableServer> physicalServerRestorableServers)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveRestorableServers Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, physicalServerRestorableServers);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the restorable servers reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveRestorableServersAsync(InstructionContext instructionContext, List<PhysicalServerRestorableServer> physicalServerRestorableServers)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveRestorableServers(instructionContext, physicalServerRestorableServers));
        }

        /// <summary>
        /// Replies with restorable backup versions. Unlike every other reply here, it inspects the
        /// payload before posting it.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveRestorableVersions(InstructionContext instructionContext, List<PhysicalServerBackupVersion> physicalServerBackupVersions)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveRestorableVersions Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                // Any version with a non-blank EncryptionKey stops the reply. For example,
                // versions whose keys are null and three spaces both pass, but one whose key is k1
                // makes Any true. A null list or a null element throws here and ends in the catch.
                if (physicalServerBackupVersions.Any(x => !String.IsNullOrWhiteSpace(x.EncryptionKey)))
                {
                    // This early return comes before IsValid. An invalid context with keyed
                    // versions therefore gets this BadRequest/Failed result instead of the
                    // validation exception, and nothing is posted.
                    return new CloudReturnResult(HttpStatusCode.BadRequest, Outcome.Failed, null);
                }

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                // Only lists whose keys are all null, empty or whitespace reach the post; an empty
                // list passes Any and is sent as [].
                return ReplyWithSuccess(instructionContext, physicalServerBackupVersions);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the restorable versions reply; the key check runs on the task, not at
        /// call time.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveRestorableVersionsAsync(InstructionContext instructionContext, List<PhysicalServerBackupVersion> physicalServerBackupVersions)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveRestorableVersions(instructionContext, physicalServerBackupVersions));
        }

        /// <summary>
        /// Replies with the list of restorable disks. No element check is made, so the list is
        /// serialized as given.
        /// </summary>
        public CloudReturnResult ReplyToRetrieveBackedUpVolumes(InstructionContext instructionContext, List<PhysicalServerRestorableDisk> physicalServerRestorableDisks)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRetrieveBackedUpVolumes Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, physicalServerRestorableDisks);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the backed-up volumes reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRetrieveBackedUpVolumesAsync(InstructionContext instructionContext, List<PhysicalServerRestorableDisk> physicalServerRestorableDisks)
        {
            return Task.Factory.StartNew(() => ReplyToRetrieveBackedUpVolumes(instructionContext, physicalServerRestorableDisks));
        }

        /// <summary>
        /// Reports whether a backup encryption key is valid for a restore. The caller's boolean is
        /// posted unchanged, so an invalid key is reported as a successful reply with false.
        /// </summary>
        public CloudReturnResult ReplyToVerifyBackupEncryptionKeyForRestore(InstructionContext instructionContext, bool isBackupEncryptionKeyValid)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToVerifyBackupEncryptionKeyForRestore Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, isBackupEncryptionKeyValid);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the key verification reply.
        /// </summary>
        public Task<CloudReturnResult> ReplyToVerifyBackupEncryptionKeyForRestoreAsync(InstructionContext instructionContext, bool isBackupEncryptionKeyValid)
        {
            return Task.Factory.StartNew(() => ReplyToVerifyBackupEncryptionKeyForRestore(instructionContext, isBackupEncryptionKeyValid));
        }

        /// <summary>
        /// Acknowledges a storage-usage-update request with true. Any usage data itself is not
        /// carried by this reply.
        /// </summary>
        public CloudReturnResult ReplyToRequestStorageUsageUpdate(InstructionContext instructionContext)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyToRequestStorageUsageUpdate Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                return ReplyWithSuccess(instructionContext, true);
            }
            catch (Exception ee)
            {
                logProvider.Trace(ee,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Task wrapper for the storage usage acknowledgement.
        /// </summary>
        public Task<CloudReturnResult> ReplyToRequestStorageUsageUpdateAsync(InstructionContext instructionContext)
        {
            return Task.Factory.StartNew(() => ReplyToRequestStorageUsageUpdate(instructionContext));
        }

        /// <summary>
        /// Primary mechanism for all successful Socket Replies
        /// </summary>
        private CloudReturnResult ReplyWithSuccess<T>(InstructionContext instructionContext, T payload)
        {
            try
            {
                // The entity id is read once and reused for the registration check and as the last
                // argument of ProcessRequest, so both see the same value.
                var entityId = cacheProvider.GetEntityId();
                // Registration is checked on every successful reply, using the cached client id
                // and entity id; RequestGuard decides what counts as registered.
                if (!RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), entityId))
                {
                    // When the client is not registered, the NotRegistered result is returned
                    // as-is. The token is not read and nothing is posted.
                    return RequestGuard.NotRegistered();
                }

                // The token is read only after the guard passes, and JsonWebTokenMapper.Map turns
                // it into the Authorization header value below.
                var jwtString = cacheProvider.GetJsonWebToken();
                // Uses Newtonsoft default settings. The payload true becomes true, a two-item list
                // becomes a two-element JSON array, an empty list becomes [], and null becomes
                // null.
                var payloadString = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                // The payload travels as a JSON string inside the instruction response, which the
                // mapper ties to the instruction through the context.
                var instructionResponse = InstructionMapper.ToInstructionReponse(instructionContext, payloadString);

                // Posts with the Respond identifier. The header dictionary is built fresh for each
                // call and holds a single Authorization entry.
                var socketResponse = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Post,
                    PhysicalServerApiCallIdentifier.Respond, instructionResponse,
                    new Dictionary<string, string>() { { "Authorization", JsonWebTokenMapper.Map(jwtString) } }, entityId);
                // Whatever ProcessRequest returns is converted into the CloudReturnResult that the
                // calling ReplyTo method passes straight back.
                return socketResponse.ToCloudReturnResult();
            }
            catch (Exception ee)
            {
                // Uses the bare method name rather than the type-and-method label and adds the
                // instruction id. Cache, serialization and transport failures are logged here, and
                // the caller then returns the converted result without its own catch running.
                logProvider.Trace(ee, MethodBase.GetCurrentMethod().Name, "Failed to Reply to Instruction: " + instructionContext?.RespondToInstructionId);
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Posts an ErrorNotificationBrief as the response to an instruction. It follows the same
        /// validate, read-cache, map and post steps as the success path and returns the converted
        /// Roe response.
        /// </summary>
        public CloudReturnResult ReplyWithFailure(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief)
        {
            try
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Processing ReplyWithFailure Request for Instruction Id: " +
                    instructionContext?.RespondToInstructionId);

                // Uses the same context gate as the success replies; a false result is thrown into
                // the catch below, so nothing is posted.
                if (!InstructionMapper.IsValid(instructionContext))
                {
                    throw new Exception("INTERR_SDK_SOCKET_REPLIES_001");
                }

                // Token and entity id are read straight from the cache. No RequestGuard check runs
                // on this path, so the post is attempted with whatever values the cache returns.
                var token = cacheProvider.GetJsonWebToken();
                var entityId = cacheProvider.GetEntityId();

                // The brief object goes to the mapper directly instead of first being serialized
                // to a string, so ToInstructionReponse receives a different argument type than on
                // the success path.
                var instructionResponse = InstructionMapper.ToInstructionReponse(instructionContext, errorNotificationBrief);

                // The post has the same shape as in ReplyWithSuccess: Respond identifier, a single
                // Authorization header and the cached entity id.
                var socketResponse = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Post,
                    PhysicalServerApiCallIdentifier.Respond, instructionResponse,
                    new Dictionary<string, string>() { { "Authorization", JsonWebTokenMapper.Map(token) } }, entityId);
                return socketResponse.ToCloudReturnResult();
            }
            catch (Exception ee)
            {
                // Logs with the bare method name and the instruction id, then returns the
                // exception as a result, so a failed failure-reply does not throw.
                logProvider.Trace(ee, MethodBase.GetCurrentMethod().Name, "Failed to Reply to Instruction: " + instructionContext?.RespondToInstructionId);
                return ee.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Queues the failure reply with Task.Factory.StartNew. Since ReplyWithFailure catches its
        /// own exceptions, the task normally completes with a CloudReturnResult.
        /// </summary>
        public Task<CloudReturnResult> ReplyWithFailureAsync(InstructionContext instructionContext, ErrorNotificationBrief errorNotificationBrief)
        {
            return Task.Factory.StartNew(() => ReplyWithFailure(instructionContext, errorNotificationBrief));
        }

        #endregion
    }
}
