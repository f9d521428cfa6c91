/*
 * Connects a physical-server backup agent to a signaling socket and turns the instructions that
 * arrive on it into typed .NET events. Connect checks that the client is registered and fetches an
 * instruction-verification public key over HTTP through the rules-of-engagement client. It then
 * builds a handshake from cached identity values and passes the handshake, the host and port, and
 * a verification provider to the base socket client. Each incoming instruction brief is read once
 * to get its type, then read again as the concrete instruction, whose payload is raised through
 * the matching event. Activity is broadcast only while the active-mode flag is set, and Connect,
 * Disconnect and BroadcastActivity turn exceptions into a logged CloudReturnResult rather than
 * throwing.
 */
namespace WelleRix.Sdk.PhysicalServer.Socket
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using WelleRix.Contracts.Dto.Activity;
    using WelleRix.Contracts.Dto.Enums.Common;
    using WelleRix.Contracts.Dto.InstructionResponses;
    using WelleRix.Contracts.Dto.Instructions;
    using WelleRix.Contracts.Dto.PhysicalServerApi;
    using WelleRix.Contracts.Dto.PhysicalServerSdk;
    using WelleRix.Contracts.Dto.PublicApi.Instructions;
    using Mappers;
    using Newtonsoft.Json;
    using Provider.Security;
    using Contracts;
    using Contracts.Data.Http;
    using Contracts.Data.Results;
    using Contracts.Data.Socket;
    using Contracts.Data.Socket.Transmission;
    using Contracts.Enums.Results;
    using Contracts.Enums.Socket.Transmission;
    using Contracts.Interfaces.Activity;
    using Contracts.Interfaces.Cache;
    using Contracts.Interfaces.Logging;
    using Contracts.Interfaces.Security;
    using Contracts.Interfaces.Settings;
    using Contracts.Interfaces.Socket;
    using PhysicalServer.Roe;

    internal partial class SocketClient : IPhysicalServerSocketClient
    {
        /// <summary>
        /// Static, so one object is shared by every SocketClient instance rather than one per
        /// client.
        /// </summary>
        private static readonly object BaseSocketClientSyncRoot = new object();
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly ICommunicationSecurityProvider communicationSecurityProvider;
        private readonly IActivityProvider<List<ActivityContainer>> activityProvider;
        private readonly ICmcSdkSettings cmcSdkSettings;
        private readonly RoeClient roeClient;
        private readonly string protocolVersion;
        /// <summary>
        /// Volatile, so a reference written on one thread is read fresh on others; the members
        /// shown here reach it only through GetBaseSocketClient.
        /// </summary>
        private volatile IBaseSocketClient baseSocketClient;
        /// <summary>
        /// Gate for BroadcastActivity. It starts false, so activity is skipped, with a successful
        /// 202 result, until SocketClient_OnActiveModeUpdate stores true from an active-mode
        /// instruction.
        /// </summary>
        private bool activeMode;

        internal SocketClient(
            ILogProvider logProvider,
            ICacheProvider cacheProvider,
            ICryptographyProvider cryptographyProvider,
            ICommunicationSecurityProvider communicationSecurityProvider,
            IActivityProvider<List<ActivityContainer>> activityProvider, 
            ICmcSdkSettings cmcSdkSettings,
            RoeClient roeClient,
            string protocolVersion)
        {
            // Each dependency is checked up front, so a missing one fails construction with an
            // ArgumentNullException naming the parameter instead of failing later inside a socket
            // or instruction callback.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.cryptographyProvider = cryptographyProvider ?? throw new ArgumentNullException(nameof(cryptographyProvider));
            this.communicationSecurityProvider = communicationSecurityProvider ?? throw new ArgumentNullException(nameof(communicationSecurityProvider));
            this.activityProvider = activityProvider ?? throw new ArgumentNullException(nameof(activityProvider));
            this.cmcSdkSettings = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
            this.protocolVersion = protocolVersion ?? throw new ArgumentNullException(nameof(protocolVersion));
        }

        #region General
        /// <summary>
        /// OnConnect and OnDisconnect are forwarded by SocketClient_OnConnect and
        /// SocketClient_OnDisconnect; OnConnectionIntervalOverride is raised from an
        /// AgentMspIntervalsOverride instruction.
        /// </summary>
        public event Action OnConnect;
        public event Action OnDisconnect;
        public event Action<int> OnConnectionIntervalOverride;
        /// <summary>
        /// Private, unlike the other events: it carries the Active flag of an ActiveModeUpdate
        /// instruction along with its context, and SocketClient_OnActiveModeUpdate is the member
        /// here whose signature matches it.
        /// </summary>
        private event Action<InstructionContext, bool> OnActiveModeUpdate;

        /// <summary>
        /// Forwards a base-socket disconnect to OnDisconnect subscribers and then traces it; the
        /// null-conditional call makes the forward a no-op when nobody has subscribed.
        /// </summary>
        private void SocketClient_OnDisconnect()
        {
            this.OnDisconnect?.Invoke();
            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Socket Disconnected");
        }

        /// <summary>
        /// Fetches the key used to verify signed instructions with a GET through the
        /// rules-of-engagement client, keyed by the cached entity ID. A non-OK reply still yields a
        /// result, built by the mapper from the response with an empty key, and an exception
        /// becomes a failed result, so both paths hand Connect a value to inspect.
        /// </summary>
        private CloudReturnResult<string> GetInstructionPublicKey()
        {
            try
            {
                string entityId = this.cacheProvider.GetEntityId();
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name),
                    "Attempting to retrieve Instruction Public Key for Instruction Verification");
                
                // The entity ID is passed as the single element of the final argument array.
                HttpResponse rorEngagementResponse = this.roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Get,
                    PhysicalServerApiCallIdentifier.GetInstructionPublicKey,
                    null,
                    null,
                    new object[] { entityId });

                // Stays empty unless the status is 200 OK, and Connect treats an empty or
                // whitespace key as a failure, so a non-OK reply cannot produce a usable key.
                string instructionPublicKey = string.Empty;
                if (rorEngagementResponse.StatusCode == HttpStatusCode.OK)
                {
                    // The body is read as a JSON string literal, so its quotes are stripped; a
                    // body that is not a JSON string makes this throw, and the catch below returns
                    // a failed result.
                    instructionPublicKey = JsonConvert.DeserializeObject<string>(rorEngagementResponse.ResponseData);
                    this.logProvider.Trace(
                        this.logProvider.GetTypeMethodLabel(
                            this.GetType().ToString(),
                            MethodBase.GetCurrentMethod().Name),
                        "Instruction Public Key for Instruction Verification retrieved Successfully");
                }

                // The outcome comes from the mapper reading the HTTP response, which is why
                // Connect checks both the Outcome and the key itself.
                return CloudReturnResultMapper.ToCloudReturnResult<string>(rorEngagementResponse, instructionPublicKey);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    e,
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name));
                
                return CloudReturnResultMapper.ToCloudReturnResult<string>(e);
            }
        }

        /// <summary>
        /// Forwards a base-socket connect to OnConnect subscribers before tracing it.
        /// </summary>
        private void SocketClient_OnConnect()
        {
            this.OnConnect?.Invoke();
            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Socket Connected");
        }

        /// <summary>
        /// Builds the signaling endpoint from the rules-of-engagement entry for the cached region
        /// ID. The host comes from that entry's Signaler base URL. The port comes from
        /// SignalerPortOverride when it is set and from the entry otherwise, so an override of 8443
        /// wins over the region's port, while a null override falls back to it.
        /// </summary>
        private SocketConnectionDetails GetSocketConnectionDetails()
        {
            string regionId = this.cacheProvider.GetRegionId();
            return new SocketConnectionDetails
            {
                Host = this.roeClient.GetBaseRoeClient().RulesOfEngagement[regionId].BaseUrl[ApiIdentifier.Signaler],
                Port = this.cmcSdkSettings.SignalerPortOverride ?? this.roeClient.GetBaseRoeClient().RulesOfEngagement[regionId].SignalerPort,
            };
        }

        /// <summary>
        /// Stores the flag carried by an active-mode instruction; the context argument is not used
        /// here.
        /// </summary>
        private void SocketClient_OnActiveModeUpdate(InstructionContext instructionContext, bool activeMode)
        {
            this.activeMode = activeMode;
        }

        /// <summary>
        /// The order matters. The registration check comes first, so an unregistered client gets
        /// the guard's result without any HTTP call. The public key must be fetched before the
        /// handshake, because the verification provider is built from it. Only then is the base
        /// socket asked to connect.
        /// </summary>
        public CloudReturnResult Connect()
        {
            try
            {
                // Uses the cached client and entity IDs; the same cache values later fill the
                // handshake.
                if (!RequestGuard.IsClientRegistered(this.cacheProvider.GetClientId(), this.cacheProvider.GetEntityId()))
                {
                    return RequestGuard.NotRegistered();
                }
                
                CloudReturnResult<string> instructionPublicKeyResult = this.GetInstructionPublicKey();
                // A successful HTTP outcome is not enough: a blank key is treated the same as a
                // failed fetch.
                if (instructionPublicKeyResult.Outcome != Outcome.Successful || string.IsNullOrWhiteSpace(instructionPublicKeyResult.Data) )
                {
                    this.logProvider.Trace(
                        MethodBase.GetCurrentMethod().Name,
                        "Failed to assign Instruction Public Key for Instruction Verification. Closing Socket");
                    
                    // Thrown rather than returned, so the failure goes through the shared catch
                    // below, which logs it and maps it to a failed CloudReturnResult; callers of
                    // Connect never receive this exception.
                    throw new Exception("INTERR_SOCKETCLIENT_001");
                }
                
                // A new handshake is built on each call, reading the token and IDs from the cache
                // at that moment, so values changed since the last connect are used on the next
                // one.
                HandshakeTransmissionDetails socketHandshake = new HandshakeTransmissionDetails(ConsumerType.LannotoPhysicalServerBackup)
                {
                    AuthToken = this.cacheProvider.GetJsonWebToken(),
                    EntityId = this.cacheProvider.GetEntityId(),
                    MessageType = MessageType.Handshake,
                    ClientId = this.cacheProvider.GetClientId()
                };

                // Built from the fetched key so the base socket client can check instructions
                // against it; a new provider is created on each connect, using the key fetched for
                // that connect.
                InstructionVerificationProvider instructionVerificationProvider =
                    new InstructionVerificationProvider(this.logProvider, this.cryptographyProvider, instructionPublicKeyResult.Data);
                    
                
                // GetSocketConnectionDetails runs inside this try, so a failure while resolving
                // the region's host or port is also logged and returned as a failed result.
                return this.GetBaseSocketClient().Connect(
                    socketHandshake, 
                    this.GetSocketConnectionDetails(),
                    instructionVerificationProvider);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    e,
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name));
                
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asks the base socket client to disconnect and reports 200 OK with a successful outcome
        /// when that call returns; any exception is logged and mapped to a failed result instead.
        /// </summary>
        public CloudReturnResult Disconnect()
        {
            try
            {
                this.GetBaseSocketClient().Disconnect();
                return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    e, 
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name));
                
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Sends a batch of activity containers through the base socket client, but only while
        /// active mode is on. When it is off, the method returns 202 Accepted with a successful
        /// outcome, so a skipped send differs from a real one only by its status code, not by its
        /// Outcome.
        /// </summary>
        public CloudReturnResult BroadcastActivity(List<ActivityContainer> activityContainers)
        {
            try
            {
                if (!this.activeMode)
                {
                    return new CloudReturnResult(HttpStatusCode.Accepted, Outcome.Successful, null);
                }
                
                // Header for the broadcast, carrying the cached client and entity IDs.
                ActivityTransmissionDetails activity = new ActivityTransmissionDetails(ConsumerType.LannotoPhysicalServerBackup)
                {
                    ClientId = this.cacheProvider.GetClientId(),
                    EntityId = this.cacheProvider.GetEntityId()
                };

                // Changes the caller's containers in place: the VirtualMachineSystemId and the
                // ClusterId of each job are both overwritten with the cached client ID. A null
                // list, or a container whose Job is null, throws here; any containers already
                // processed stay changed, and the catch returns a failed result.
                foreach (ActivityContainer activityContainer in activityContainers)
                {
                    activityContainer.Job.VirtualMachineSystemId = this.cacheProvider.GetClientId();
                    activityContainer.Job.ClusterId = this.cacheProvider.GetClientId();
                }

                // The activity provider is passed along with the containers and the header.
                this.GetBaseSocketClient().BroadcastActivity(
                    activityContainers,
                    activity,
                    this.activityProvider);
                
                // Success here only means that the base call returned without throwing.
                return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    e,
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }
        #endregion

        #region Instruction Events
        /// <summary>
        /// Each event below is raised by SocketClient_OnInstructionReceived for one instruction
        /// type. It carries an InstructionContext built from the brief and, where the instruction
        /// has one, its typed payload.
        /// </summary>
        public event Action<InstructionContext> OnRetrieveVolumes;
        public event Action<InstructionContext, PhysicalServerVolumeDetails> OnSetProtectedVolumes;
        public event Action<InstructionContext> OnUnlinkFromCmc;
        public event Action<InstructionContext> OnRetrieveBackupSettings;
        public event Action<InstructionContext, PhysicalServerCreateDirectoryDetails> OnCreateDirectory;
        public event Action<InstructionContext> OnRetrieveDriveList;
        public event Action<InstructionContext, PhysicalServerRetrieveDirectoryListDetails> OnRetrieveDirectoryList;
        public event Action<InstructionContext, PhysicalServerStartInstallationDetails> OnStartInstallation;
        public event Action<InstructionContext, string> OnSetBackupEncryptionKey;
        public event Action<InstructionContext> OnRetrieveMachineDetails;
        public event Action<InstructionContext, PhysicalServerBackupLocation> OnTestBackupLocationConnectivity;
        public event Action<InstructionContext, PhysicalServerOffsiteSettings> OnTestAosConnectivity;
        public event Action<InstructionContext> OnIsBackupEncryptionKeySet;
        public event Action<InstructionContext, PhysicalServerBackupSettings> OnSetBackupSettings;
        public event Action<InstructionContext, string> OnAbortJob;
        public event Action<InstructionContext, string> OnRetrieveJobErrorMessage;
        public event Action<InstructionContext, PhysicalServerOperationHistoryFilter> OnRetrieveOperationHistory;
        public event Action<InstructionContext, PhysicalServerOperationHistoryFilter> OnRetrieveErrorHistory;
        public event Action<InstructionContext> OnStartBackup;
        public event Action<InstructionContext> OnStartOffsiteCopy;
        public event Action<InstructionContext, PhysicalServerRestoreDetails> OnStartRestore;
        public event Action<InstructionContext, PhysicalServerBackupLocation> OnRetrieveRestorableServers;
        public event Action<InstructionContext, PhysicalServerRetrieveRestorableVersionsDetails> OnRetrieveRestorableVersions;
        public event Action<InstructionContext, PhysicalServerVerifyBackupEncryptionKeyForRestoreDetails> OnVerifyBackupEncryptionKeyForRestore;
        public event Action<InstructionContext, PhysicalServerRetrieveBackedUpVolumesDetails> OnRetrieveBackedUpVolumes;
        public event Action<InstructionContext, PhysicalServerHostDetails> OnTestHypervisorConnectivity;
        public event Action<InstructionContext, PhysicalServerLicense> OnSetLicenseKey;
        public event Action<InstructionContext> OnRequestStorageUsageUpdate;

        /// <summary>
        /// Turns one instruction brief into an event. The payload is a JSON array, and only its
        /// first element is used: it is read once as a BaseInstruction to get the type, then again
        /// as the concrete instruction type in the matching case. An empty array is logged and
        /// dropped. A null or malformed payload, a typed element that comes back null, or an
        /// exception thrown by a subscriber all end in the catch below, which logs the error and
        /// swallows it.
        /// </summary>
        private void SocketClient_OnInstructionReceived(InstructionBrief instructionBrief)
        {
            try
            {
                BaseInstruction baseInstruction = JsonConvert.DeserializeObject<List<BaseInstruction>>(instructionBrief.Payload).FirstOrDefault();
                // FirstOrDefault returns null for an empty array, so this check ends handling
                // before any event is raised.
                if (baseInstruction == null)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not retrieve instruction from payload");
                    return;
                }

                switch (baseInstruction.InstructionType)
                {

                    // Raises no public event: the Active flag goes to the private
                    // OnActiveModeUpdate, whose matching handler, SocketClient_OnActiveModeUpdate,
                    // stores it in activeMode.
                    case InstructionType.ActiveModeUpdate:

                        ActiveModeUpdateInstruction activeModeUpdateInstruction =
                            JsonConvert.DeserializeObject<List<ActiveModeUpdateInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        this.OnActiveModeUpdate?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            activeModeUpdateInstruction.Active);
                        break;

                    // The only case raised without an InstructionContext: subscribers get just
                    // SignalerTimerSeconds, for example 30 for a 30-second signaler interval.
                    case InstructionType.AgentMspIntervalsOverride:
                        AgentMspIntervalsInstruction agentMspIntervalsInstruction =
                            JsonConvert.DeserializeObject<List<AgentMspIntervalsInstruction>>(instructionBrief.Payload).FirstOrDefault();

                            this.OnConnectionIntervalOverride?.Invoke(
                            agentMspIntervalsInstruction.SignalerTimerSeconds);
                        break;

                    // Instructions like this carry nothing beyond their type, so only the context
                    // built from the brief is raised.
                    case InstructionType.RetrieveVolumes:

                        this.OnRetrieveVolumes?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    case InstructionType.SetProtectedVolumes:
                        PhysicalServerSetProtectedVolumesInstruction physicalServerSetProtectedVolumesInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerSetProtectedVolumesInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnSetProtectedVolumes?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerSetProtectedVolumesInstruction.VolumeDetails);
                        break;

                    case InstructionType.UnlinkFromCmc:

                        this.OnUnlinkFromCmc?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    case InstructionType.RetrieveBackupSettings:

                        this.OnRetrieveBackupSettings?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    // Case names and event names differ in several places; here CreateNewFolder
                    // raises OnCreateDirectory with the instruction's CreateDirectoryDetails.
                    case InstructionType.CreateNewFolder:
                        PhysicalServerCreateDirectoryInstruction physicalServerCreateDirectoryInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerCreateDirectoryInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnCreateDirectory?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
            physicalServerCreateDirectoryInstruction.CreateDirectoryDetails);
                        break;

                    // GetDriveList is raised as OnRetrieveDriveList.
                    case InstructionType.GetDriveList:

                        OnRetrieveDriveList?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    case InstructionType.DirectoryList:
                        PhysicalServerRetrieveDirectoryListInstruction physicalServerRetrieveDirectoryListInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerRetrieveDirectoryListInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnRetrieveDirectoryList?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerRetrieveDirectoryListInstruction.RetrieveDirectoryListDetails);
                        break;

                    // PushUpdate raises OnStartInstallation with the instruction's
                    // StartInstallationDetails.
                    case InstructionType.PushUpdate:
                        PhysicalServerPushUpdateInstruction physicalServerPushUpdateInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerPushUpdateInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnStartInstallation?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerPushUpdateInstruction.StartInstallationDetails);
                        break;

                    // SetMasterEncryptionKey raises OnSetBackupEncryptionKey, passing
                    // EncryptedBackupEncryptionKey exactly as received as the string argument.
                    case InstructionType.SetMasterEncryptionKey:
                        PhysicalServerSetMasterEncryptionKeyInstruction physicalServerSetMasterEncryptionKeyInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerSetMasterEncryptionKeyInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnSetBackupEncryptionKey?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerSetMasterEncryptionKeyInstruction.EncryptedBackupEncryptionKey);
                        break;

                    case InstructionType.RetrieveMachineDetails:

                        this.OnRetrieveMachineDetails?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    // TestConnectionBackupLocation is raised as OnTestBackupLocationConnectivity.
                    case InstructionType.TestConnectionBackupLocation:
                        PhysicalServerTestBackupLocationConnectionInstruction physicalServerTestBackupLocationConnectionInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerTestBackupLocationConnectionInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnTestBackupLocationConnectivity?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerTestBackupLocationConnectionInstruction.BackupLocation);
                        break;

                    case InstructionType.TestAosConnection:
                        PhysicalServerTestAosConnectionInstruction physicalServerTestAosConnectionInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerTestAosConnectionInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        this.OnTestAosConnectivity?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerTestAosConnectionInstruction.OffsiteSettings);
                        break;

                    case InstructionType.IsBackupEncryptionKeySet:

                        this.OnIsBackupEncryptionKeySet?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    case InstructionType.SetBackupSettings:
                        PhysicalServerSetBackupSettingsInstruction physicalServerSetBackupSettingsInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerSetBackupSettingsInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        this.OnSetBackupSettings?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerSetBackupSettingsInstruction.BackupSettings);
                        break;

                    case InstructionType.AbortJob:
                        PhysicalServerAbortJobInstruction physicalServerAbortJobInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerAbortJobInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        this.OnAbortJob?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerAbortJobInstruction.JobId);
                        break;

                    case InstructionType.JobErrorMessage:
                        PhysicalServerJobErrorMessageInstruction physicalServerJobErrorMessageInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerJobErrorMessageInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        this.OnRetrieveJobErrorMessage?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerJobErrorMessageInstruction.JobId);
                        break;

                    // ErrorHistory and OperationHistory use the same filter type but go to
                    // separate events.
                    case InstructionType.ErrorHistory:
                        PhysicalServerErrorHistoryInstruction errorHistoryInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerErrorHistoryInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        this.OnRetrieveErrorHistory?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            errorHistoryInstruction.OperationHistoryFilter);
                        break;

                    case InstructionType.OperationHistory:
                        PhysicalServerOperationHistoryInstruction physicalServerOperationHistoryInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerOperationHistoryInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        this.OnRetrieveOperationHistory?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerOperationHistoryInstruction.OperationHistoryFilter);
                        break;

                    // Backup and OffsiteCopy carry nothing beyond the context.
                    case InstructionType.Backup:

                        this.OnStartBackup?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    case InstructionType.OffsiteCopy:

                        this.OnStartOffsiteCopy?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    case InstructionType.Restore:
                        PhysicalServerRestoreInstruction physicalServerRestoreInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerRestoreInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnStartRestore?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerRestoreInstruction.PhysicalServerRestoreDetails);
                        break;

                    case InstructionType.RetrieveRestorableServers:
                        PhysicalServerRetrieveRestorableServersInstruction physicalServerRetrieveRestorableServersInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerRetrieveRestorableServersInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnRetrieveRestorableServers?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerRetrieveRestorableServersInstruction.PhysicalServerBackupLocation);
                        break;

                    case InstructionType.RetrieveRestorableVersions:
                        PhysicalServerRetrieveRestorableVersionsInstruction physicalServerRetrieveRestorableVersionsInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerRetrieveRestorableVersionsInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnRetrieveRestorableVersions?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerRetrieveRestorableVersionsInstruction.RestorableVersionDetails);
                        break;

                    // VerifyDecryptionKey raises OnVerifyBackupEncryptionKeyForRestore.
                    case InstructionType.VerifyDecryptionKey:
                        PhysicalServerVerifyBackupEncryptionKeyForRestoreInstruction physicalServerVerifyBackupEncryptionKeyForRestoreInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerVerifyBackupEncryptionKeyForRestoreInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnVerifyBackupEncryptionKeyForRestore?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerVerifyBackupEncryptionKeyForRestoreInstruction.VerifyBackupEncryptionKeyDetails);
                        break;

                    case InstructionType.RetrieveBackedUpVolumes:
                        PhysicalServerRetrieveBackedUpVolumesInstruction physicalServerRetrieveBackedUpVolumesInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerRetrieveBackedUpVolumesInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnRetrieveBackedUpVolumes?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerRetrieveBackedUpVolumesInstruction.BackedUpVolumeDetails);
                        break;

                    // TestHypervisorConnection raises OnTestHypervisorConnectivity with the host
                    // details.
                    case InstructionType.TestHypervisorConnection:
                        PhysicalServerTestHypervisorConnectionInstruction physicalServerTestHypervisorConnectionInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerTestHypervisorConnectionInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnTestHypervisorConnectivity?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerTestHypervisorConnectionInstruction.HostDetails);
                        break;

                    case InstructionType.SetLicenseKey:
                        PhysicalServerSetLicenseKeyInstruction physicalServerSetLicenseKeyInstruction =
                            JsonConvert.DeserializeObject<List<PhysicalServerSetLicenseKeyInstruction>>(instructionBrief.Payload).FirstOrDefault();

                        OnSetLicenseKey?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType),
                            physicalServerSetLicenseKeyInstruction.PhysicalServerLicense);
                        break;

                    // SendStorageReports raises OnRequestStorageUsageUpdate.
                    case InstructionType.SendStorageReports:

                        this.OnRequestStorageUsageUpdate?.Invoke(
                            InstructionMapper.ToInstructionContext(instructionBrief, baseInstruction.InstructionType));
                        break;

                    // An unknown type is logged with the whole brief serialized, payload included,
                    // and is then ignored.
                    default:
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Instruction not supported" + JsonConvert.SerializeObject(instructionBrief));
                        break;
                }
            }
            catch (Exception e)
            {
                // Swallowed after logging, so a bad instruction or a failing subscriber does not
                // escape this handler.
                this.logProvider.Trace(e, MethodBase.GetCurrentMethod().Name, "An unexpected error occured while trying to map an instruction event");
            }
        }

        #endregion
    }
}
