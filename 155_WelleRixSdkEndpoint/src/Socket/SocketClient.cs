/*
 * Runs the endpoint side of a socket link to the Signaler host. It pushes endpoint activity up
 * that link and turns incoming instruction payloads into typed events for the host application.
 * Connect first checks that the client is registered. It then fetches an instruction-verification
 * public key over HTTP through the rules-of-engagement client, and hands a handshake, the region's
 * host and port, and a verification provider to the base socket client.
 * SocketClient_OnInstructionReceived reads each InstructionBrief's type, remaps the same brief
 * into the matching instruction class and raises one event with its details. BroadcastActivity
 * sends nothing while the activeMode flag is false, and Connect, Disconnect and BroadcastActivity
 * report exceptions as CloudReturnResult values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Data.Socket;
using WelleRix.Sdk.Contracts.Interfaces.Activity;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Data.Socket.Transmission;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Mappers;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Activity.Endpoint;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.Instructions.Endpoint;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Provider.Security;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Endpoint.Socket
{
    internal partial class SocketClient : IEndpointSocketClient
    {
        /// <summary>
        /// Logger used throughout; every catch block in this class writes the exception through it
        /// rather than rethrowing.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Source of the client id, entity id, region id and JSON web token. Values are read at
        /// call time, so each Connect or BroadcastActivity uses the cache as it stands at that
        /// moment.
        /// </summary>
        private readonly ICacheProvider cacheProvider;
        /// <summary>
        /// Passed into the InstructionVerificationProvider built in Connect, together with the
        /// freshly fetched public key.
        /// </summary>
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly ICommunicationSecurityProvider communicationSecurityProvider;
        /// <summary>
        /// Handed through to the base client's BroadcastActivity alongside each activity batch.
        /// </summary>
        private readonly IActivityProvider<List<EndpointActivity>> activityProvider;
        /// <summary>
        /// Settings whose SignalerPortOverride, when non-null, replaces the region's own Signaler
        /// port in GetSocketConnectionDetails.
        /// </summary>
        private readonly ICmcSdkSettings cmcSdkSettings;
        /// <summary>
        /// Supplies both the HTTP call that fetches the instruction public key and the
        /// rules-of-engagement table that maps a region id to the Signaler host and port.
        /// </summary>
        private readonly RoeClient roeClient;
        private readonly string protocolVersion;
        /// <summary>
        /// Static, so a single lock object is shared by every SocketClient instance in the process
        /// rather than one per instance.
        /// </summary>
        private static readonly object BaseSocketClientSyncRoot= new object();
        /// <summary>
        /// Declared volatile so that a write to this reference on one thread is seen by reads on
        /// other threads. Connect, Disconnect and BroadcastActivity reach the base client only
        /// through GetBaseSocketClient.
        /// </summary>
        private volatile IBaseSocketClient baseSocketClient;
        /// <summary>
        /// Gate for BroadcastActivity. It starts false, so activity is not sent until an
        /// active-mode update sets it to true; SocketClient_OnActiveModeUpdate is where it is
        /// written.
        /// </summary>
        private bool activeMode;

        /// <summary>
        /// Takes every collaborator up front and rejects a null for any of them, so later methods
        /// can use their dependencies without null checks.
        /// </summary>
        internal SocketClient(ILogProvider logProvider, 
            ICacheProvider cacheProvider,
            ICryptographyProvider cryptographyProvider,
            ICommunicationSecurityProvider communicationSecurityProvider,
            IActivityProvider<List<EndpointActivity>> activityProvider,
            ICmcSdkSettings cmcSdkSettings,
            RoeClient roeClient,
            string protocolVersion)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.cryptographyProvider = cryptographyProvider ?? throw new ArgumentNullException(nameof(cryptographyProvider));
            this.communicationSecurityProvider = communicationSecurityProvider ?? throw new ArgumentNullException(nameof(communicationSecurityProvider));
            this.activityProvider = activityProvider ?? throw new ArgumentNullException(nameof(activityProvider));
            this.cmcSdkSettings = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
            // A null protocolVersion also throws, so the field is never null after construction.
            this.protocolVersion = protocolVersion ?? throw new ArgumentException(nameof(protocolVersion));
        }

        /// <summary>
        /// Relays a disconnect as the public OnDisconnect event, then logs it. Subscribers run
        /// first and synchronously, so an exception thrown by a subscriber leaves this method
        /// before the trace line is written.
        /// </summary>
        private void SocketClient_OnDisconnect()
        {
            OnDisconnect?.Invoke();
            logProvider.Trace(nameof(SocketClient_OnDisconnect),
                "Socket Disconnected");
        }

        /// <summary>
        /// Fetches the public key used to verify incoming instructions by POSTing the entity id
        /// through the rules-of-engagement client. It does not throw: a success, a non-OK status
        /// and an exception all come back as a CloudReturnResult&lt;string&gt;, which Connect then
        /// inspects.
        /// </summary>
        private CloudReturnResult<string> GetInstructionPublicKey()
        {
            try
            {
                string entityId = cacheProvider.GetEntityId();
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(), nameof(GetInstructionPublicKey)),
                    "Attempting to retrieve Instruction Public Key for Instruction Verification");
                // The two nulls mean nothing extra is supplied in those positions. The entity id
                // read above is the only element of the final argument array for the
                // GetInstructionPublicKey call.
                HttpResponse instructionPublicKey = roeClient.GetBaseRoeClient().ProcessRequest(
                    HttpMethodType.Post,
                    EndpointApiCallIdentifier.GetInstructionPublicKey,
                    null,
                    null,
                    new object[]{ entityId });
                // Stays empty unless the status is exactly 200, so a 201, a 204 or an error status
                // yields empty Data, which Connect rejects as blank.
                string resultData = string.Empty;

                // The status is checked before deserialization, so the body of a non-OK response
                // is never parsed as a key.
                if (instructionPublicKey.StatusCode == HttpStatusCode.OK)
                {
                    // The body is read as a JSON string value, which strips the surrounding
                    // quotes: a body of "abc" with its quotes becomes abc. A body of JSON null
                    // gives null Data, which Connect's blank check also rejects.
                    resultData = JsonConvert.DeserializeObject<string>(instructionPublicKey.ResponseData);
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(GetType().ToString(), nameof(GetInstructionPublicKey)),
                        "Instruction Public Key for Instruction Verification retrieved Successfully");
                }

                // The mapper builds the result from the HTTP response itself, so a non-OK status
                // is reported through the returned result rather than as an exception.
                return CloudReturnResultMapper.ToCloudReturnResult(instructionPublicKey, resultData, null);
            }
            catch (Exception ex)
            {
                // Logged with the type-and-method label, so the trace names this method alongside
                // the exception.
                logProvider.Trace(ex,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), nameof(GetInstructionPublicKey)));
                // Any exception, including a body that fails to deserialize as a string, becomes a
                // result built from the exception, so the caller gets a return value instead of a
                // throw.
                return CloudReturnResultMapper.ToCloudReturnResult<string>(ex, null);
            }
        }

        /// <summary>
        /// Counterpart of SocketClient_OnDisconnect for the connect side: OnConnect subscribers run
        /// first, and the trace is written only if they return normally.
        /// </summary>
        private void SocketClient_OnConnect()
        {
            OnConnect?.Invoke();
            logProvider.Trace(nameof(SocketClient_OnConnect),
                "Socket Connected");
        }

        /// <summary>
        /// Resolves where to connect. The host is the region's Signaler base URL, and the port is
        /// the settings override when set, otherwise the region's SignalerPort. With
        /// SignalerPortOverride null and a region port of 443, Port is 443; with an override of
        /// 8443, Port is 8443 for every region. It has no try/catch, so a failed lookup propagates
        /// to Connect's catch.
        /// </summary>
        private SocketConnectionDetails GetSocketConnectionDetails()
        {
            // The region id is read from the cache on each call, so a changed cached region takes
            // effect on the next Connect.
            string regionId = cacheProvider.GetRegionId();

            // Both values come from the same region entry. Only the port can be overridden by
            // settings; the host cannot.
            SocketConnectionDetails socketConnectionDetails = new SocketConnectionDetails
            {
                Host = roeClient.GetBaseRoeClient().RulesOfEngagement[regionId].BaseUrl[ApiIdentifier.Signaler],
                Port = cmcSdkSettings.SignalerPortOverride ?? roeClient.GetBaseRoeClient().RulesOfEngagement[regionId].SignalerPort
            };

            return socketConnectionDetails;
        }

        /// <summary>
        /// Stores the flag carried by an active-mode update. Its parameters match the private
        /// OnActiveModeUpdate event; only the bool is kept and the context is ignored.
        /// </summary>
        private void SocketClient_OnActiveModeUpdate(InstructionContext instructionContext, bool activeMode)
        {
            this.activeMode = activeMode;
        }

        /// <summary>
        /// Opens the socket session in a fixed order: registration check, public-key fetch,
        /// handshake build, verification provider build, then the base connect. The provider needs
        /// the fetched key and the base connect needs the provider, so a failure at any step
        /// returns before a connection is attempted.
        /// </summary>
        public CloudReturnResult Connect()
        {
            try
            {
                // When the guard rejects the cached client and entity ids, its not-registered
                // result is returned straight away, before any HTTP call or socket attempt.
                if (
                    !RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), cacheProvider.GetEntityId()))
                    return RequestGuard.NotRegistered();

                CloudReturnResult<string> instructionVerificationKeyResponse = GetInstructionPublicKey();
                // Both a failed outcome and a successful call with blank or whitespace data are
                // rejected, because the verification provider below is built from this key.
                if (instructionVerificationKeyResponse.Outcome != Outcome.Successful || string.IsNullOrWhiteSpace(instructionVerificationKeyResponse.Data))
                {
                    // Logged under the plain method name before the throw, so the trace records
                    // this specific cause in addition to the generic exception entry written by
                    // the catch.
                    logProvider.Trace(nameof(Connect),
                        "Failed to assign Instruction Public Key for Instruction Verification. Closing Socket");
                    // Thrown only to reach this method's own catch, which logs it and maps it into
                    // the returned CloudReturnResult; callers never receive the exception itself.
                    throw new Exception("INTERR_SOCKETCLIENT_001");
                }
                // The handshake carries the current JWT, entity id and client id from the cache,
                // tagged with the Handshake message type and the LannotoEndpointBackup consumer
                // type.
                HandshakeTransmissionDetails handshakeTransmissionDetails =
                    new HandshakeTransmissionDetails(ConsumerType.LannotoEndpointBackup)
                    {
                        AuthToken = cacheProvider.GetJsonWebToken(),
                        EntityId = cacheProvider.GetEntityId(),
                        MessageType = WelleRix.Sdk.Contracts.Enums.Socket.Transmission.MessageType.Handshake,
                        ClientId = cacheProvider.GetClientId()
                    };

                // Built fresh on every Connect from the key just fetched, so each connection uses
                // whatever key the server returned that time. It is typed over InstructionBrief,
                // the same type SocketClient_OnInstructionReceived takes.
                IInstructionVerificationProvider<InstructionBrief> instructionVerificationProvider = new InstructionVerificationProvider(logProvider, cryptographyProvider, instructionVerificationKeyResponse.Data);

                // The base client's result is returned as is. GetSocketConnectionDetails runs
                // here, inside the try, so failures in its region lookup are caught below.
                return GetBaseSocketClient().Connect(handshakeTransmissionDetails, GetSocketConnectionDetails(), instructionVerificationProvider);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), nameof(Connect)));
                // This mapper overload takes no data and yields the non-generic CloudReturnResult
                // that Connect returns.
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }
        
        /// <summary>
        /// Closes the session through the base client. It reports 200 with a Successful outcome
        /// whenever that call returns without throwing, and does not check first whether a session
        /// was open.
        /// </summary>
        public CloudReturnResult Disconnect()
        {
            try
            {
                GetBaseSocketClient().Disconnect();
                return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), nameof(Disconnect)));
                // Failures are logged and mapped, so Disconnect does not throw to its caller.
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        /// Sends a batch of endpoint activity over the socket, but only while active mode is on.
        /// </summary>
        public CloudReturnResult BroadcastActivity(List<EndpointActivity> activity)
        {
            try
            {
                if (!activeMode)
                {
                    // Inactive mode returns 202 Accepted with a Successful outcome, so callers see
                    // success even though this method neither sends nor keeps the batch. A 200
                    // result, by contrast, means the batch was handed to the base client.
                    return new CloudReturnResult(HttpStatusCode.Accepted, Outcome.Successful, null);
                }

                // The transmission details carry only the consumer type and the cached client and
                // entity ids. Unlike the handshake, no token or message type is set here.
                ActivityTransmissionDetails activityTransmissionDetails =
                    new ActivityTransmissionDetails(ConsumerType.LannotoEndpointBackup)
                    {
                        ClientId = cacheProvider.GetClientId(),
                        EntityId =  cacheProvider.GetEntityId()
                    };

                // The list is passed on as given; this method does not check it for null or for
                // being empty.
                GetBaseSocketClient().BroadcastActivity(activity, activityTransmissionDetails,
                    activityProvider);

                // 200 OK here means the base call returned without throwing, not that the server
                // acknowledged the batch.
                return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
            }
            catch (Exception ex)
            {
                // Exceptions from reading the cache or from the base broadcast are logged and
                // mapped here instead of reaching the caller.
                logProvider.Trace(ex,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), nameof(BroadcastActivity)));
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        /// Dispatches inbound instructions. Each brief is mapped twice: first to BaseInstruction to
        /// learn its InstructionType, then, inside the matching case, to the concrete instruction
        /// class whose details are raised on one event. Mapping errors and exceptions thrown by
        /// event subscribers are caught and logged, so the method does not throw.
        /// </summary>
        private void SocketClient_OnInstructionReceived(InstructionBrief instructionBrief)
        {
            try
            {
                // This first mapping serves only to read InstructionType; none of its other fields
                // are used.
                BaseInstruction instructionBase = InstructionMapper.ToInstruction<BaseInstruction>(instructionBrief);

                // A null result means the payload could not be read as an instruction, so no event
                // is raised and only a trace is written.
                if (instructionBase == null)
                {
                    logProvider.Trace(nameof(SocketClient_OnInstructionReceived),
                        "Could not retrieve instruction from payload");
                    // Returning here skips the switch entirely, so such payloads never reach the
                    // default-case log.
                    return;
                }

                // The context is built once from the brief and its type, and every case that
                // raises a context-carrying event shares it.
                InstructionContext instructionContext = InstructionMapper.ToInstructionContext(instructionBrief, instructionBase.InstructionType); ;
                // Each case follows one pattern: remap the brief to that case's instruction class,
                // then raise the event with that class's details. An event with no subscribers is
                // skipped by the null-conditional Invoke, so the instruction is dropped without a
                // log entry. Subscribers run synchronously on this thread, in subscription order.
                switch (instructionBase.InstructionType)
                {
                    // Raised on the private OnActiveModeUpdate event rather than a public one. Its
                    // Active value is what the activeMode flag, and therefore BroadcastActivity,
                    // depends on.
                    case InstructionType.ActiveModeUpdate:
                        var activeModeUpdateInstruction = InstructionMapper.ToInstruction<ActiveModeUpdateInstruction>(instructionBrief);
                        OnActiveModeUpdate?.Invoke(instructionContext, activeModeUpdateInstruction.Active);
                        break;
                    // Only the interval in seconds is passed on, without the instruction context.
                    // A SignalerTimerSeconds of 30 reaches subscribers as the int 30.
                    case InstructionType.AgentMspIntervalsOverride:
                        var agentMspIntervalsInstruction =
                            InstructionMapper.ToInstruction<AgentMspIntervalsInstruction>(instructionBrief);
                        OnConnectionIntervalOverride?.Invoke(agentMspIntervalsInstruction.SignalerTimerSeconds);
                        break;
                    case InstructionType.AbortJob:
                        EndpointManagerAbortJobInstruction endpointManagerAbortJobInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerAbortJobInstruction>(instructionBrief);
                        OnAbortJob?.Invoke(instructionContext,
                            endpointManagerAbortJobInstruction.AbortJobDetails);
                        break;
                    case InstructionType.ApproveEndpoints:
                        EndpointManagerApproveEndpointsInstruction endpointManagerApproveEndpointsInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerApproveEndpointsInstruction>(instructionBrief);
                        OnApproveEndpoints?.Invoke(instructionContext,
                            endpointManagerApproveEndpointsInstruction.ApproveEndpointDetails);
                        break;
                    case InstructionType.AssignBackupPolicies:
                        EndpointManagerAssignBackupPoliciesInstruction endpointManagerAssignBackupPoliciesInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerAssignBackupPoliciesInstruction>(
                                instructionBrief);
                        OnAssignBackupPolicies?.Invoke(instructionContext,
                            endpointManagerAssignBackupPoliciesInstruction.AssignBackupPolicyDetails);
                        break;
                    case InstructionType.ChangeDefaultBackupPolicies:
                        EndpointManagerChangeDefaultBackupPoliciesInstruction
                            endpointManagerChangeDefaultBackupPoliciesInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerChangeDefaultBackupPoliciesInstruction>(
                                        instructionBrief);
                        OnChangeDefaultBackupPolicies?.Invoke(instructionContext,
                            endpointManagerChangeDefaultBackupPoliciesInstruction
                                .ChangeDefaultBackupPolicyDetails);
                        break;
                    case InstructionType.SkipFiles:
                        EndpointManagerSkipFilesInstruction endpointManagerSkipFilesInstruction =
                            InstructionMapper
                                .ToInstruction<EndpointManagerSkipFilesInstruction>(instructionBrief);
                        OnSkipFiles?.Invoke(instructionContext,
                            endpointManagerSkipFilesInstruction.SkipFilesDetails);
                        break;
                    case InstructionType.UpdateDisabledEndpoint:
                        EndpointManagerUpdateDisabledEndpointInstruction endpointManagerUpdateDisabledEndpointInstruction =
                            InstructionMapper
                                .ToInstruction<EndpointManagerUpdateDisabledEndpointInstruction>(instructionBrief);
                        OnUpdateDisabledEndpoint?.Invoke(instructionContext,
                            endpointManagerUpdateDisabledEndpointInstruction.UpdateDisabledEndpointDetails);
                        break;
                    case InstructionType.CreateNewFolder:
                        EndpointManagerCreateDirectoryInstruction endpointManagerCreateDirectoryInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerCreateDirectoryInstruction>(
                                instructionBrief);
                        OnCreateDirectory?.Invoke(instructionContext,
                            endpointManagerCreateDirectoryInstruction.CreateDirectoryDetails);
                        break;
                    case InstructionType.DeleteBackupData:
                        EndpointManagerDeleteBackupDataInstruction endpointManagerDeleteBackupDataInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerDeleteBackupDataInstruction>(
                                instructionBrief);
                        OnDeleteBackupData?.Invoke(instructionContext,
                            endpointManagerDeleteBackupDataInstruction.DeleteBackupDataDetails);
                        break;
                    case InstructionType.UnconfigureCustomer:
                        EndpointManagerUnconfigureCustomerInstruction endpointManagerUnconfigureCustomerInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerUnconfigureCustomerInstruction>(
                                instructionBrief);
                        OnUnconfigureCustomer?.Invoke(instructionContext,
                            endpointManagerUnconfigureCustomerInstruction.UnconfigureCustomerDetails);
                        break;
                    case InstructionType.DeleteBackupLocations:
                        EndpointManagerDeleteBackupLocationsInstruction
                            endpointManagerDeleteBackupLocationsInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerDeleteBackupLocationsInstruction>(
                                    instructionBrief);
                        OnDeleteBackupLocations?.Invoke(instructionContext,
                            endpointManagerDeleteBackupLocationsInstruction.DeleteBackupLocationDetails);
                        break;
                    case InstructionType.DeleteBackupPolicies:
                        EndpointManagerDeleteBackupPoliciesInstruction
                            endpointManagerDeleteBackupPoliciesInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerDeleteBackupPoliciesInstruction>(
                                    instructionBrief);
                        OnDeleteBackupPolicies?.Invoke(instructionContext,
                            endpointManagerDeleteBackupPoliciesInstruction.DeleteBackupPolicyDetails);
                        break;
                    case InstructionType.DeleteEndpoints:
                        EndpointManagerDeleteEndpointsInstruction endpointManagerDeleteEndpointsInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerDeleteEndpointsInstruction>(
                                instructionBrief);
                        OnDeleteEndpoints?.Invoke(instructionContext,
                            endpointManagerDeleteEndpointsInstruction.DeleteEndpointDetails);
                        break;
                    case InstructionType.DeleteGroupLabels:
                        EndpointManagerDeleteGroupLabelsInstruction endpointManagerDeleteGroupLabelsInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerDeleteGroupLabelsInstruction>(
                                instructionBrief);
                        OnDeleteGroupLabels?.Invoke(instructionContext,
                            endpointManagerDeleteGroupLabelsInstruction.DeleteGroupLabelDetails);
                        break;
                    case InstructionType.EndGranularRestoreSession:
                        EndpointManagerEndGranularRestoreSessionInstruction
                            endpointManagerEndGranularRestoreSessionInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerEndGranularRestoreSessionInstruction
                                >(instructionBrief);
                        OnEndGranularRestoreSession?.Invoke(instructionContext,
                            endpointManagerEndGranularRestoreSessionInstruction.EndGranularRestoreSessionDetails);
                        break;
                    case InstructionType.GenerateAndSendErrorReports:
                        EndpointManagerGenerateAndSendErrorReportsInstruction
                            endpointManagerGenerateAndSendErrorReportsInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerGenerateAndSendErrorReportsInstruction>(
                                        instructionBrief);
                        OnGenerateAndSendErrorReports?.Invoke(instructionContext,
                            endpointManagerGenerateAndSendErrorReportsInstruction
                                .GenerateAndSendErrorReportDetails);
                        break;
                    case InstructionType.FilterGranularRestoreFiles:
                        EndpointManagerFilterGranularRestoreFilesInstruction
                            endpointManagerFilterGranularRestoreFilesInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerFilterGranularRestoreFilesInstruction
                                >(instructionBrief);
                        OnFilterGranularRestoreFiles?.Invoke(instructionContext,
                            endpointManagerFilterGranularRestoreFilesInstruction.FilterGranularRestoreFileDetails);
                        break;
                    // This type is not remapped to a concrete instruction, so only the shared
                    // context is raised.
                    case InstructionType.SendStorageReports:
                        OnRequestStorageUsageUpdate?.Invoke(instructionContext);
                        break;
                    case InstructionType.RetrieveBackupLocations:
                        EndpointManagerRetrieveBackupLocationsInstruction
                            endpointManagerRetrieveBackupLocationsInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerRetrieveBackupLocationsInstruction>(
                                    instructionBrief);
                        OnRetrieveBackupLocations?.Invoke(instructionContext,
                            endpointManagerRetrieveBackupLocationsInstruction.RetrieveBackupLocationDetails);
                        break;
                    case InstructionType.RetrieveBackupPolicies:
                        EndpointManagerRetrieveBackupPoliciesInstruction
                            endpointManagerRetrieveBackupPoliciesInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerRetrieveBackupPoliciesInstruction>(
                                    instructionBrief);
                        OnRetrieveBackupPolicies?.Invoke(instructionContext,
                            endpointManagerRetrieveBackupPoliciesInstruction.RetrieveBackupPolicyDetails);
                        break;
                    case InstructionType.DirectoryList:
                        EndpointManagerRetrieveDirectoryListInstruction
                            endpointManagerRetrieveDirectoryListInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerRetrieveDirectoryListInstruction>(
                                    instructionBrief);
                        OnRetrieveDirectoryList?.Invoke(instructionContext,
                            endpointManagerRetrieveDirectoryListInstruction.RetrieveDirectoryListDetails);
                        break;
                    case InstructionType.GetDriveList:
                        EndpointManagerRetrieveDriveListInstruction endpointManagerRetrieveDriveListInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerRetrieveDriveListInstruction>(
                                instructionBrief);
                        OnRetrieveDriveList?.Invoke(instructionContext,
                            endpointManagerRetrieveDriveListInstruction.RetrieveDriveListDetails);
                        break;
                    case InstructionType.RetrieveGranularRestoreDirectories:
                        EndpointManagerRetrieveGranularRestoreDirectoriesInstruction
                            endpointManagerRetrieveGranularRestoreDirectoriesInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerRetrieveGranularRestoreDirectoriesInstruction>(
                                        instructionBrief);
                        OnRetrieveGranularRestoreDirectories?.Invoke(instructionContext,
                            endpointManagerRetrieveGranularRestoreDirectoriesInstruction
                                .RetrieveGranularRestoreDirectoryDetails);
                        break;
                    // Context-only in the same way as SendStorageReports; no second mapping
                    // happens.
                    case InstructionType.RetrieveInstallationDetails:
                        OnRetrieveInstallationDetails?.Invoke(instructionContext);
                        break;
                    case InstructionType.JobErrorMessage:
                        EndpointManagerRetrieveJobErrorMessageInstruction
                            endpointManagerRetrieveJobErrorMessageInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerRetrieveJobErrorMessageInstruction>(
                                    instructionBrief);
                        OnRetrieveJobErrorMessage?.Invoke(instructionContext,
                            endpointManagerRetrieveJobErrorMessageInstruction.RetrieveJobErrorMessageDetails);
                        break;
                    case InstructionType.ViewSkippedFiles:
                        EndpointManagerViewSkippedFilesInstruction endpointManagerViewSkippedFilesInstruction =
                            InstructionMapper
                                .ToInstruction<EndpointManagerViewSkippedFilesInstruction>(instructionBrief);
                        OnViewSkippedFiles?.Invoke(instructionContext,
                            endpointManagerViewSkippedFilesInstruction.ViewSkippedFilesDetails);
                        break;
                    case InstructionType.RetrieveRestorableEndpoints:
                        EndpointManagerRetrieveRestorableEndpointsInstruction
                            endpointManagerRetrieveRestorableEndpointsInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerRetrieveRestorableEndpointsInstruction>(
                                    instructionBrief);
                        OnRetrieveRestorableEndpoints?.Invoke(instructionContext,
                            endpointManagerRetrieveRestorableEndpointsInstruction.RetrieveRestorableEndpointDetails);
                        break;
                    case InstructionType.RetrieveRestorableVersions:
                        EndpointManagerRetrieveRestorableVersionsInstruction
                            endpointManagerRetrieveRestorableVersionsInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerRetrieveRestorableVersionsInstruction>(
                                    instructionBrief);
                        OnRetrieveRestorableVersions?.Invoke(instructionContext,
                            endpointManagerRetrieveRestorableVersionsInstruction.RetrieveRestorableVersionDetails);
                        break;
                    case InstructionType.SetBackupPolicies:
                        EndpointManagerSetBackupPoliciesInstruction endpointManagerSetBackupPoliciesInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerSetBackupPoliciesInstruction>(
                                instructionBrief);
                        OnSetBackupPolicies?.Invoke(instructionContext,
                            endpointManagerSetBackupPoliciesInstruction.SetBackupPolicyDetails);
                        break;
                    case InstructionType.SetGroupLabels:
                        EndpointManagerSetGroupLabelsInstruction endpointManagerSetGroupLabelsInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerSetGroupLabelsInstruction>(
                                instructionBrief);
                        OnSetGroupLabels?.Invoke(instructionContext, endpointManagerSetGroupLabelsInstruction.SetGroupLabelDetails);
                        break;
                    case InstructionType.SetEndpointAgents:
                        EndpointManagerSetEndpointAgentsInstruction endpointManagerSetEndpointAgentsInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerSetEndpointAgentsInstruction>(
                                instructionBrief);
                        OnSetEndpointAgents?.Invoke(instructionContext,
                            endpointManagerSetEndpointAgentsInstruction.SetEndpointAgentDetails);
                        break;
                    case InstructionType.SetLicenseKey:
                        EndpointManagerSetLicenseKeyInstruction endpointManagerSetLicenseKeyInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerSetLicenseKeyInstruction>(
                                instructionBrief);
                        OnSetLicenseKey?.Invoke(instructionContext,
                            endpointManagerSetLicenseKeyInstruction.SetLicenseKeyDetails);
                        break;
                    // The case name does not always match the event name. Backup raises
                    // OnStartBackups, PushUpdate raises OnStartInstallation and DirectoryList
                    // raises OnRetrieveDirectoryList.
                    case InstructionType.Backup:
                        EndpointManagerStartBackupsInstruction endpointManagerStartBackupsInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerStartBackupsInstruction>(instructionBrief);
                        OnStartBackups?.Invoke(instructionContext,
                            endpointManagerStartBackupsInstruction.StartBackupDetails);
                        break;
                    // This method keeps no session state. Start, filter, retrieve-directories and
                    // end instructions for granular restore are passed on independently, in
                    // whatever order they arrive.
                    case InstructionType.StartGranularRestoreSession:
                        EndpointManagerStartGranularRestoreSessionInstruction
                            endpointManagerStartGranularRestoreSessionInstruction =
                                InstructionMapper.ToInstruction<EndpointManagerStartGranularRestoreSessionInstruction
                                >(instructionBrief);
                        OnStartGranularRestoreSession?.Invoke(instructionContext,
                            endpointManagerStartGranularRestoreSessionInstruction.StartGranularRestoreSessionDetails);
                        break;
                    case InstructionType.PushUpdate:
                        EndpointManagerStartInstallationInstruction endpointManagerStartInstallationInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerStartInstallationInstruction>(
                                instructionBrief);
                        OnStartInstallation?.Invoke(instructionContext,
                            endpointManagerStartInstallationInstruction.StartInstallationDetails);
                        break;
                    case InstructionType.Restore:
                        EndpointManagerStartRestoreInstruction endpointManagerStartRestoreInstruction =
                            InstructionMapper.ToInstruction<EndpointManagerStartRestoreInstruction>(instructionBrief);
                        OnStartRestore?.Invoke(instructionContext,
                            endpointManagerStartRestoreInstruction.StartRestoreDetails);
                        break;
                    case InstructionType.TestConnectionBackupLocation:
                        EndpointManagerTestBackupLocationConnectivityInstruction
                            endpointManagerTestBackupLocationConnectivityInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerTestBackupLocationConnectivityInstruction>(
                                        instructionBrief);
                        OnTestBackupLocationConnectivity?.Invoke(instructionContext,
                            endpointManagerTestBackupLocationConnectivityInstruction
                                .TestBackupLocationConnectivityDetails);
                        break;
                    case InstructionType.SetBackupLocation:
                        EndpointManagerSetBackupLocationInstruction
                            endpointManagerSetBackupLocationInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerSetBackupLocationInstruction
                                    >(instructionBrief);
                        OnSetBackupLocation?.Invoke(instructionContext,
                            endpointManagerSetBackupLocationInstruction.SetBackupLocationDetails);
                        break;
                    case InstructionType.ConsentToStartFromScratch:
                        EndpointManagerConsentToStartFromScratchInstruction
                            endpointManagerConsentToStartFromScratchInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerConsentToStartFromScratchInstruction
                                    >(instructionBrief);
                        OnConsentToStartFromScratch?.Invoke(instructionContext,
                            endpointManagerConsentToStartFromScratchInstruction
                                .ConsentToStartFromScratchDetails);
                        break;
                    // Another context-only case; subscribers receive nothing but the
                    // InstructionContext.
                    case InstructionType.RetrieveInstallationConfiguration:
                        OnRetrieveInstallationConfiguration?.Invoke(instructionContext);
                        break;
                    case InstructionType.ConfigureInstallation:
                        EndpointManagerConfigureInstallationInstruction
                            endpointManagerConfigureInstallationInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerConfigureInstallationInstruction
                                    >(instructionBrief);
                        OnConfigureInstallation?.Invoke(instructionContext,
                            endpointManagerConfigureInstallationInstruction
                                .ConfigureInstallationDetails);
                        break;
                    case InstructionType.ConfigureCustomerEncryption:
                        EndpointManagerConfigureCustomerEncryptionInstruction
                            endpointManagerConfigureCustomerEncryptionInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerConfigureCustomerEncryptionInstruction
                                    >(instructionBrief);
                        OnConfigureCustomerEncryption?.Invoke(instructionContext,
                            endpointManagerConfigureCustomerEncryptionInstruction
                                .ConfigureCustomerEncryptionDetails);
                        break;
                    // VerifyDecryptionKey reuses the ConfigureCustomerEncryption instruction class
                    // and its details, so OnVerifyDecryptionKey receives the same details type as
                    // OnConfigureCustomerEncryption.
                    case InstructionType.VerifyDecryptionKey:
                        EndpointManagerConfigureCustomerEncryptionInstruction
                            endpointManagerVerifyCustomerDecryptionInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerConfigureCustomerEncryptionInstruction
                                    >(instructionBrief);
                        OnVerifyDecryptionKey?.Invoke(instructionContext,
                            endpointManagerVerifyCustomerDecryptionInstruction
                                .ConfigureCustomerEncryptionDetails);
                        break;
                    // IsBackupEncryptionKeySet raises OnCustomerEncryptionKeySet with the key-set
                    // details.
                    case InstructionType.IsBackupEncryptionKeySet:
                        EndpointManagerCustomerEncryptionKeySetInstruction
                            endpointManagerCustomerEncryptionKeySetInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerCustomerEncryptionKeySetInstruction
                                    >(instructionBrief);
                        OnCustomerEncryptionKeySet?.Invoke(instructionContext,
                            endpointManagerCustomerEncryptionKeySetInstruction
                                .CustomerEncryptionKeySetDetails);
                        break;
                    case InstructionType.ModifyIpAddress:
                        EndpointManagerModifyIpAddressInstruction
                            endpointManagerModifyIpAddressInstruction =
                                InstructionMapper
                                    .ToInstruction<EndpointManagerModifyIpAddressInstruction
                                    >(instructionBrief);
                        OnModifyIpAddress?.Invoke(instructionContext,
                            endpointManagerModifyIpAddressInstruction
                                .ModifyIpAddressDetails);
                        break;
                    // An unrecognised type is logged with the whole brief serialized to JSON and
                    // is otherwise ignored; no event fires and this method produces no reply.
                    default:
                        logProvider.Trace(nameof(SocketClient_OnInstructionReceived),
                            "Instruction not supported" + JsonConvert.SerializeObject(instructionBrief));
                        break;
                }
            }
            catch (Exception ex)
            {
                // This catch also covers exceptions thrown by event subscribers, because Invoke
                // runs them during this call. One failing handler stops later handlers of the same
                // event from running, and the next instruction is still processed normally.
                logProvider.Trace(ex, nameof(SocketClient_OnInstructionReceived),
                    "An unexpected error occured while trying to map an instruction event");
            }
        }

        /// <summary>
        /// Private, so only code inside this class can subscribe. It is the one instruction event
        /// not exposed to hosts, and SocketClient_OnActiveModeUpdate has the matching signature.
        /// </summary>
        private event Action<InstructionContext, bool> OnActiveModeUpdate;
        /// <summary>
        /// Raised from SocketClient_OnConnect with no arguments.
        /// </summary>
        public event Action OnConnect;
        public event Action OnDisconnect;
        /// <summary>
        /// Receives AgentMspIntervalsOverride values as whole seconds; it is the only instruction
        /// event that gets no InstructionContext.
        /// </summary>
        public event Action<int> OnConnectionIntervalOverride;
        /// <summary>
        /// From here down, each public event pairs with exactly one InstructionType case in
        /// SocketClient_OnInstructionReceived. It receives the shared InstructionContext and, for
        /// most events, that instruction's details object.
        /// </summary>
        public event Action<InstructionContext, EndpointManagerAbortJobDetails> OnAbortJob;
        public event Action<InstructionContext, EndpointManagerApproveEndpointDetails> OnApproveEndpoints;
        public event Action<InstructionContext, EndpointManagerAssignBackupPolicyDetails> OnAssignBackupPolicies;
        public event Action<InstructionContext, EndpointManagerChangeDefaultBackupPolicyDetails> OnChangeDefaultBackupPolicies;

        public event Action<InstructionContext, EndpointManagerCreateDirectoryDetails> OnCreateDirectory;

        public event Action<InstructionContext, EndpointManagerDeleteBackupDataDetails> OnDeleteBackupData;

        public event Action<InstructionContext, EndpointManagerUnconfigureCustomerDetails> OnUnconfigureCustomer;

        public event Action<InstructionContext, EndpointManagerDeleteBackupLocationDetails> OnDeleteBackupLocations;

        public event Action<InstructionContext, EndpointManagerDeleteBackupPolicyDetails> OnDeleteBackupPolicies;

        public event Action<InstructionContext, EndpointManagerDeleteEndpointDetails> OnDeleteEndpoints;

        public event Action<InstructionContext, EndpointManagerDeleteGroupLabelDetails> OnDeleteGroupLabels;

        public event Action<InstructionContext, EndpointManagerEndGranularRestoreSessionDetails>
            OnEndGranularRestoreSession;

        public event Action<InstructionContext, EndpointManagerGenerateAndSendErrorReportDetails>
            OnGenerateAndSendErrorReports;

        public event Action<InstructionContext, EndpointManagerFilterGranularRestoreFileDetails>
            OnFilterGranularRestoreFiles;

        /// <summary>
        /// Context-only event raised for SendStorageReports, whose brief is not remapped to a
        /// concrete instruction.
        /// </summary>
        public event Action<InstructionContext> OnRequestStorageUsageUpdate;

        public event Action<InstructionContext, EndpointManagerRetrieveBackupLocationDetails>
            OnRetrieveBackupLocations;

        public event Action<InstructionContext, EndpointManagerRetrieveBackupPolicyDetails>
            OnRetrieveBackupPolicies;

        public event Action<InstructionContext, EndpointManagerRetrieveDirectoryListDetails>
            OnRetrieveDirectoryList;

        public event Action<InstructionContext, EndpointManagerRetrieveDriveListDetails> OnRetrieveDriveList;

        public event Action<InstructionContext, EndpointManagerRetrieveGranularRestoreDirectoryDetails>
            OnRetrieveGranularRestoreDirectories;

        /// <summary>
        /// Context-only event raised for RetrieveInstallationDetails.
        /// </summary>
        public event Action<InstructionContext> OnRetrieveInstallationDetails;

        public event Action<InstructionContext, EndpointManagerRetrieveJobErrorMessageDetails>
            OnRetrieveJobErrorMessage;

        public event Action<InstructionContext, EndpointManagerRetrieveRestorableEndpointDetails>
            OnRetrieveRestorableEndpoints;

        public event Action<InstructionContext, EndpointManagerRetrieveRestorableVersionDetails>
            OnRetrieveRestorableVersions;

        public event Action<InstructionContext, EndpointManagerSetBackupPolicyDetails> OnSetBackupPolicies;

        public event Action<InstructionContext, EndpointManagerSetGroupLabelDetails> OnSetGroupLabels;

        public event Action<InstructionContext, EndpointManagerSetEndpointAgentDetails> OnSetEndpointAgents;

        public event Action<InstructionContext, EndpointManagerSetLicenseKeyDetails> OnSetLicenseKey;

        public event Action<InstructionContext, EndpointManagerStartBackupDetails> OnStartBackups;

        public event Action<InstructionContext, EndpointManagerStartGranularRestoreSessionDetails>
            OnStartGranularRestoreSession;

        public event Action<InstructionContext, EndpointManagerStartInstallationDetails> OnStartInstallation;

        public event Action<InstructionContext, EndpointManagerStartRestoreDetails> OnStartRestore;

        public event Action<InstructionContext, EndpointManagerTestBackupLocationConnectivityDetails>
            OnTestBackupLocationConnectivity;

        public event Action<InstructionContext, EndpointManagerSetBackupLocationDetails> OnSetBackupLocation;

        public event Action<InstructionContext, EndpointManagerConsentToStartFromScratchDetails>
            OnConsentToStartFromScratch;

        /// <summary>
        /// Context-only event raised for RetrieveInstallationConfiguration.
        /// </summary>
        public event Action<InstructionContext> OnRetrieveInstallationConfiguration;

        public event Action<InstructionContext, EndpointManagerConfigureInstallationDetails> OnConfigureInstallation;

        public event Action<InstructionContext, EndpointManagerConfigureCustomerEncryptionDetails> OnConfigureCustomerEncryption;

        /// <summary>
        /// Shares EndpointManagerConfigureCustomerEncryptionDetails with
        /// OnConfigureCustomerEncryption. Handlers tell the two apart by which event fired, or by
        /// the context, which is built with the instruction type.
        /// </summary>
        public event Action<InstructionContext, EndpointManagerConfigureCustomerEncryptionDetails> OnVerifyDecryptionKey;

        public event Action<InstructionContext, EndpointManagerCustomerEncryptionKeySetDetails> OnCustomerEncryptionKeySet;

        public event Action<InstructionContext, EndpointManagerModifyIpAddressDetails> OnModifyIpAddress;

        public event Action<InstructionContext, EndpointManagerViewSkippedFilesDetails> OnViewSkippedFiles;

        /// <summary>
        /// Declared last, but dispatched like the others; its case sits near the top of the switch.
        /// </summary>
        public event Action<InstructionContext, EndpointManagerSkipFilesDetails> OnSkipFiles;
        public event Action<InstructionContext, EndpointManagerUpdateDisabledEndpointDetails> OnUpdateDisabledEndpoint;
        
    }
}
