/*
 * Connects an offsite-server consumer to the signaler socket and turns the instructions it
 * delivers into typed events. One underlying base socket client is built lazily on first use, from
 * the region's rules of engagement and the protocol version. Connect first fetches a public key
 * over HTTP, then hands the base client a handshake built from cached identity values and a
 * verifier made from that key. The base client's connect, disconnect and instruction callbacks
 * come back here; instructions are deserialized, switched on their type and re-raised as public
 * events. A ClearMspData instruction is also handled internally: the socket is disconnected and
 * cached authentication and delta state are wiped.
 */
using WelleRix.Sdk.Contracts.Enums.Socket;
using WelleRix.Sdk.Contracts.Enums.Socket.Transmission;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Baas.Roe;
using WelleRix.Sdk.Base.Socket;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Data.Socket;
using WelleRix.Sdk.Contracts.Data.Socket.Transmission;
using WelleRix.Sdk.Contracts.Data.SocketResponses.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Provider.Security;
using WelleRix.Contracts.Dto.BaasApi;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.PublicApi;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using WelleRix.Contracts.Dto.PublicApi.Instructions;
using WelleRix.Contracts.Dto.PublicApi.OffsiteServer;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace WelleRix.Sdk.Baas.Socket
{
    /// <inheritdoc cref="IBaasSocketClient" />
    internal class SocketClient : IBaasSocketClient, ISocketClient
    {
        /// <summary>
        /// Reset when a ClearMspData instruction arrives, so delta tracking starts over after the
        /// MSP data is cleared.
        /// </summary>
        private readonly IBaasDeltaProvider baasDeltaProvider;
        /// <summary>
        /// Only its FreeSpaceDelta path is used here, as a file deleted during ClearMspData
        /// handling.
        /// </summary>
        private readonly IFileFolderManagerProvider fileFolderManagerProvider;
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly ICryptographyProvider cryptographyProvider;
        /// <summary>
        /// Supplies SignalerPortOverride, which takes precedence over the port from the rules of
        /// engagement.
        /// </summary>
        private readonly ICmcSdkSettings cmcSdkSettings;
        /// <summary>
        /// Used both for the HTTP call that fetches the instruction public key and for the rules of
        /// engagement that give the signaler host and port.
        /// </summary>
        private readonly RoeClient roeClient;

        /// <summary>
        /// Passed into SocketSettings when the base socket client is created, so it cannot change
        /// that client after the first GetBaseSocketClient call.
        /// </summary>
        private readonly string protocolVersion;

        /// <summary>
        /// Static, so creation of the base socket client is serialized across all SocketClient
        /// instances, not just within one.
        /// </summary>
        private static readonly object BaseSocketClientSyncRoot = new object();
        /// <summary>
        /// Volatile so the unlocked first null check in GetBaseSocketClient reads the latest
        /// reference written by another thread.
        /// </summary>
        private volatile IBaseSocketClient baseSocketClient;

        // Need to wrap the lazy call within a private method in order to use perform a delayed creation of the SocketClient
        internal SocketClient(ILogProvider logProvider, ICacheProvider cacheProvider, 
            IFileFolderManagerProvider fileFolderManagerProvider, IBaasDeltaProvider baasDeltaProvider, 
            ICryptographyProvider cryptographyProvider, ICmcSdkSettings cmcSdkSettings, RoeClient roeClient, string protocolVersion)
        {
            // Every dependency is checked up front, so a missing one fails at construction instead
            // of on the first socket call.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
            this.cmcSdkSettings = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
            this.fileFolderManagerProvider =
                fileFolderManagerProvider ?? throw new ArgumentNullException(nameof(fileFolderManagerProvider));
            this.cryptographyProvider = cryptographyProvider ?? throw new ArgumentNullException(nameof(cryptographyProvider));
            this.baasDeltaProvider = baasDeltaProvider ?? throw new ArgumentNullException(nameof(baasDeltaProvider));
            this.protocolVersion = protocolVersion ?? throw new ArgumentNullException(nameof(protocolVersion));
        }

        /// <summary>
        /// Double-checked lazy creation: the outer check skips the lock once the client exists, and
        /// the inner check stops two threads that both passed the outer check from each building a
        /// client.
        /// </summary>
        private IBaseSocketClient GetBaseSocketClient()
        {
            if (baseSocketClient == null)
            {
                lock (BaseSocketClientSyncRoot)
                {
                    if (baseSocketClient == null)
                    {
                        // The consumer type is fixed here and again in Connect's handshake, so
                        // this class always presents itself as the same kind of consumer.
                        var socketSettings = new SocketSettings(ConsumerType.LannotoOffsiteServer, this.protocolVersion);
                        // Host and port are read from the cache and the rules of engagement at
                        // this moment; Connect reads them again, so later region or port changes
                        // reach the connect call but not this constructor.
                        var socketConDetails = GetSocketConnectionDetails();

                        baseSocketClient = new BaseSocketClient(this.logProvider, socketConDetails, socketSettings);
                        // The base client's callbacks are wired once, right after creation, so
                        // each lifecycle and instruction callback runs through this instance's
                        // handlers.
                        baseSocketClient.OnConnect += SocketClient_OnConnect;
                        baseSocketClient.OnDisconnect += SocketClient_OnDisconnect;
                        baseSocketClient.OnInstructionReceived += SocketClient_OnInstructionReceived;
                        
                        // The internal ClearMspData cleanup is subscribed here, inside the
                        // one-time creation block, so it is attached once and only after a base
                        // client exists; any external subscribers to OnClearMspData run alongside
                        // it.
                        this.OnClearMspData += SocketClient_OnClearMspData;
                    }
                }
            }

            return baseSocketClient;
        }

        /// <inheritdoc />
        public event Action OnConnect;

        /// <inheritdoc />
        public event Action OnDisconnect;

        /// <summary>
        /// Forwards the base client's disconnect to this class's own OnDisconnect subscribers
        /// before logging.
        /// </summary>
        private void SocketClient_OnDisconnect()
        {
            this.OnDisconnect?.Invoke();
            logProvider.Info("Socket Disconnected", nameof(SocketClient_OnDisconnect));
        }

        /// <summary>
        /// Fetches the key that Connect uses to build the InstructionVerificationProvider. On a
        /// non-OK status the data stays empty, and any exception is logged and mapped into a failed
        /// result instead of being thrown.
        /// </summary>
        private CloudReturnResult<string> GetInstructionPublicKey()
        {
            try
            {
                var entityId = cacheProvider.GetEntityId();
                logProvider.Info("Attempting to retrieve Instruction Public Key for Instruction Verification", nameof(GetInstructionPublicKey));
                
                // The entity id from the cache is the only route argument; the request passes no
                // body and no query values.
                var returnResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Get,
                    BaasApiCallIdentifier.GetInstructionPublicKey, null, null, new object[] 
                    {
                        entityId
                    });

                var result = string.Empty;
                // Only a 200 response is deserialized; any other status keeps the empty result,
                // and the mapper still carries that status into the returned result.
                if (returnResult.StatusCode == HttpStatusCode.OK)
                {
                    result = JsonConvert.DeserializeObject<string>(returnResult.ResponseData);
                    logProvider.Info("Instruction Public Key for Instruction Verification retrieved Successfully", nameof(GetInstructionPublicKey));
                }

                return CloudReturnResultMapper.ToCloudReturnResult<string>(returnResult, result);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult<string>(e);
            }
        }

        /// <summary>
        /// Forwards the base client's connect to this class's own OnConnect subscribers before
        /// logging.
        /// </summary>
        private void SocketClient_OnConnect()
        {
            this.OnConnect?.Invoke();
            logProvider.Info("Socket Connected", nameof(SocketClient_OnConnect));
        }

        /// <summary>
        /// Builds the signaler endpoint for the cached region. The host always comes from the rules
        /// of engagement. The port comes from the settings override when it is set and from the
        /// region's SignalerPort otherwise; for example, a null override means the region's port is
        /// used.
        /// </summary>
        private SocketConnectionDetails GetSocketConnectionDetails()
        {
            var regionId = cacheProvider.GetRegionId();
            var scDet = new SocketConnectionDetails()
            {
                Host = roeClient.GetBaseRoeClient().RulesOfEngagement[regionId].BaseUrl[ApiIdentifier.Signaler],
                Port = cmcSdkSettings.SignalerPortOverride ?? roeClient.GetBaseRoeClient().RulesOfEngagement[regionId].SignalerPort
            };
            return scDet;
        }

        /// <summary>
        /// Cleanup for a ClearMspData instruction. The disconnect and the state reset sit in
        /// separate try blocks, so a failed disconnect is logged but still lets the cache, delta
        /// state and file be cleared.
        /// </summary>
        private void SocketClient_OnClearMspData(InstructionContext obj)
        {
            try
            {
                // The base client always exists here, because this handler is only subscribed
                // inside GetBaseSocketClient's creation block, so this call does not trigger
                // creation.
                GetBaseSocketClient().Disconnect();
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }

            try
            {
                // Cached authentication is cleared first, then delta state is reset, then the
                // free-space delta file is removed. An exception at any step is logged and skips
                // the steps after it.
                cacheProvider.ClearAuthenticationCache();
                this.baasDeltaProvider.ResetDeltaProvider();
                // The existence check means a missing file is not treated as an error.
                if (File.Exists(this.fileFolderManagerProvider.FreeSpaceDelta))
                {
                    File.Delete(this.fileFolderManagerProvider.FreeSpaceDelta);
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
        }

        /// <inheritdoc />
        public CloudReturnResult Connect()
        {
            try
            {
                // The key is fetched again on every Connect call, so a key that has changed on the
                // server is picked up at the next connect.
                var publicKeyResult = GetInstructionPublicKey();
                // Both a failed call and a key that is blank or whitespace stop the connect,
                // because instructions could not be verified without a key.
                if (publicKeyResult.Outcome != Outcome.Successful || string.IsNullOrWhiteSpace(publicKeyResult.Data))
                {
                    logProvider.Info("Failed to assign Instruction Public Key for Instruction Verification. Closing Socket", nameof(Connect));
                    // Thrown so that the catch below logs it and maps it into the returned failed
                    // result; callers get a result, not an exception.
                    throw  new Exception("INTERR_SOCKETCLIENT_001");
                }

                // The handshake identity values (client id, token, entity id) are read from the
                // cache at connect time, so they must already be populated there.
                var handshakeDetails = new HandshakeTransmissionDetails(consumerType: ConsumerType.LannotoOffsiteServer)
                {
                    MessageType = MessageType.Handshake,
                    ClientId = cacheProvider.GetClientId(),
                    AuthToken = cacheProvider.GetJsonWebToken(),
                    EntityId = cacheProvider.GetEntityId()
                };

                // A new verifier is built for each connect from the freshly fetched key and is
                // handed to the base client along with the handshake.
                var instructionVerificationProvider = new InstructionVerificationProvider(logProvider, this.cryptographyProvider,
                    publicKeyResult.Data);

                // Fresh connection details are passed here even though the base client was built
                // with its own copy, so the connect uses the current region and port.
                return GetBaseSocketClient().Connect(handshakeDetails,
                    GetSocketConnectionDetails(), instructionVerificationProvider);
            }
            catch(Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }
        /// <inheritdoc />
        public CloudReturnResult Disconnect()
        {
            // Disconnect also goes through GetBaseSocketClient, so calling it before any Connect
            // creates the base client and wires its handlers first.
            try
            {
                GetBaseSocketClient().Disconnect();
                // Reports OK whenever the base client's Disconnect returns without throwing.
                return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <inheritdoc />
        public event Action<InstructionContext, BackupLocationBrief> OnVerifyBackupLocation;

        /// <inheritdoc />
        public event Action<InstructionContext, ListDirectoryInfo> OnGetDirectoryList;

        /// <inheritdoc />
        public event Action<InstructionContext> OnGetDriveList;

        /// <inheritdoc />
        public event Action<InstructionContext, CreateFolderInfo> OnCreateNewFolder;

        /// <inheritdoc />
        public event Action<InstructionContext, bool> OnActiveModeUpdate;

        /// <inheritdoc />
        public event Action<InstructionContext> OnClearMspData;

        /// <inheritdoc />
        public event Action<InstructionContext> OnPushUpdate;

        /// <inheritdoc />
        public event Action<InstructionContext, UnsafeBaasAccount> OnAddAccount;

        /// <inheritdoc />
        public event Action<InstructionContext, BaasAccount> OnUpdateAccount;

        /// <inheritdoc />
        public event Action<InstructionContext, string> OnDeleteAccount;

        /// <inheritdoc />
        public event Action<InstructionContext, AccountAccessInfo> OnSetAccountAccess;

        /// <inheritdoc />
        public event Action<InstructionContext, AccountForwardPassword> OnForwardPassword;

        /// <inheritdoc />
        public event Action<InstructionContext, string> OnRegenerateAccountPassword;

        /// <inheritdoc />
        public event Action<InstructionContext, List<string>> OnRequestAccountBackupLocation;

        /// <inheritdoc />
        public event Action<InstructionContext, BackupLocationBrief> OnUpdateAccountBackupLocation;

        /// <inheritdoc />
        public event Action<int> OnConnectionIntervalOverride;

        /// <inheritdoc />
        public event Action<InstructionContext> OnGetAllOffsiteServerAccounts;

        /// <inheritdoc />
        public event Action<InstructionContext, string, string> OnVerifyOffsiteServerAccountPassword;

        /// <inheritdoc />
        public event Action<InstructionContext, UnsafeOffsiteServerAccount> OnSwitchUnmanagedOffsiteServerAccountToManaged;

        /// <summary>
        /// Decodes one instruction payload and raises the matching event. Every branch runs inside
        /// one try, so a malformed payload, an empty list in a First() branch, or an exception from
        /// any subscriber is logged and dropped rather than reaching the base client.
        /// </summary>
        private void SocketClient_OnInstructionReceived(InstructionBrief obj)
        {
            try
            {
                // The payload is a JSON array. Only its first element is read here, just to learn
                // the instruction type; each branch below then deserializes the same payload again
                // into its specific instruction class.
                var baseInstruction = JsonConvert.DeserializeObject<List<BaseInstruction>>(obj.Payload).FirstOrDefault();

                // Covers an empty array or a null first element; the whole brief is logged and no
                // event is raised.
                if (baseInstruction is null)
                {
                    logProvider.Info("Instruction not supported" + JsonConvert.SerializeObject(obj),
                        nameof(SocketClient_OnInstructionReceived));
                    return;
                }

                switch (baseInstruction.InstructionType)
                {
                    case InstructionType.AgentMspIntervalsOverride:
                        // This branch alone uses FirstOrDefault with a null check, so an empty
                        // list is skipped quietly instead of throwing. It also raises its event
                        // with only the seconds value and no InstructionContext.
                        var aiIItem = JsonConvert.DeserializeObject<List<AgentMspIntervalsInstruction>>(obj.Payload).FirstOrDefault();
                        if (aiIItem != null)
                        {
                            this.OnConnectionIntervalOverride?.Invoke(aiIItem.SignalerTimerSeconds);
                        }
                        break;
                    case InstructionType.VerifyBackupLocation:
                        // First() throws on an empty list; the outer catch logs that and no event
                        // is raised.
                        var vblItem = JsonConvert.DeserializeObject<List<VerifyBackupLocationInstruction>>(obj.Payload)
                            .First();
                        this.OnVerifyBackupLocation?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            vblItem.BackupLocation);
                        break;
                    case InstructionType.DirectoryList:
                        var aadItem = JsonConvert.DeserializeObject<List<AosDirectoryListInstruction>>(obj.Payload)
                            .First();
                        this.OnGetDirectoryList?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            aadItem.ListDirectoryInfo);
                        break;
                    case InstructionType.GetDriveList:
                        // Drive-list, push-update and get-all-accounts instructions carry no
                        // payload data beyond the context, so no second deserialization is done.
                        this.OnGetDriveList?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType));
                        break;
                    case InstructionType.CreateNewFolder:
                        var acnFolderItem = JsonConvert
                            .DeserializeObject<List<AosCreateNewFolderInstruction>>(obj.Payload).First();
                        this.OnCreateNewFolder?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            acnFolderItem.CreateFolderInfo);
                        break;
                    case InstructionType.ActiveModeUpdate:
                        var ahmuItem = JsonConvert
                            .DeserializeObject<List<ActiveModeUpdateInstruction>>(obj.Payload).First();
                        this.OnActiveModeUpdate?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            ahmuItem.Active);
                        break;
                    case InstructionType.ClearMspData:
                        // Raising this event also runs SocketClient_OnClearMspData, subscribed in
                        // GetBaseSocketClient, which disconnects this same socket from inside its
                        // own instruction callback.
                        this.OnClearMspData?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType));
                        break;
                    case InstructionType.PushUpdate:
                        this.OnPushUpdate?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType));
                        break;
                    case InstructionType.AddAccount:
                        var addAccountItem = JsonConvert.DeserializeObject<List<AddAosAccountInstruction>>(obj.Payload)
                            .First();
                        this.OnAddAccount?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            addAccountItem.BaasAccount);
                        break;
                    case InstructionType.UpdateAccount:
                        var updateAosAccountItem = JsonConvert
                            .DeserializeObject<List<UpdateAosAccountInstruction>>(obj.Payload).First();
                        this.OnUpdateAccount?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            updateAosAccountItem.BaasAccount);
                        break;
                    case InstructionType.DeleteAccount:
                        var deleteAccountItem = JsonConvert
                            .DeserializeObject<List<DeleteAosAccountInstruction>>(obj.Payload).First();
                        this.OnDeleteAccount?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            deleteAccountItem.BaasAccountId);
                        break;
                    case InstructionType.SetAccountAccess:
                        var setAccountAccessItem = JsonConvert
                            .DeserializeObject<List<SetAccountAccessInstruction>>(obj.Payload).First();
                        this.OnSetAccountAccess?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            setAccountAccessItem.AccountAccessInfo);
                        break;
                    case InstructionType.ForwardPassword:
                        var reqAccPasswdItem = JsonConvert
                            .DeserializeObject<List<RequestAccountPasswordInstruction>>(obj.Payload).First();
                        // The three fields are copied from the request instruction into a new
                        // AccountForwardPassword, so subscribers get that type rather than the
                        // instruction object.
                        this.OnForwardPassword?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            new AccountForwardPassword()
                            {
                                AccountId = reqAccPasswdItem.AccountId,
                                AgentId = reqAccPasswdItem.AgentId,
                                PublicKey = reqAccPasswdItem.PublicKey
                            });
                        break;
                    case InstructionType.RegenerateAccountPassword:
                        var regenAccPasswordItem = JsonConvert
                            .DeserializeObject<List<RegenerateAccountPasswordInstruction>>(obj.Payload).First();
                        this.OnRegenerateAccountPassword?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            regenAccPasswordItem.BaasAccountId);
                        break;
                    case InstructionType.RequestAccountBackupLocation:
                        var requestAccForBackupLocationItem = JsonConvert
                            .DeserializeObject<List<RequestAccountBackupLocationInstruction>>(obj.Payload).First();
                        this.OnRequestAccountBackupLocation?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            requestAccForBackupLocationItem.AccountIds);
                        break;
                    case InstructionType.UpdateAccountBackupLocation:
                        var updateAccBackupLocationItem = JsonConvert
                            .DeserializeObject<List<UpdateAccountBackupLocationInstruction>>(obj.Payload).First();
                        this.OnUpdateAccountBackupLocation?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            updateAccBackupLocationItem.BackupLoaction);
                        break;
                    case InstructionType.GetAllOffsiteServerAccounts:
                        this.OnGetAllOffsiteServerAccounts?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType));
                        break;
                    case InstructionType.VerifyOffsiteServerAccountPassword:
                        var verOsServAccPasswordItem = JsonConvert
                            .DeserializeObject<List<VerifyOffsiteServerAccountPasswordInstruction>>(obj.Payload).First();
                        this.OnVerifyOffsiteServerAccountPassword?.Invoke(obj.ToInstructionContext(baseInstruction.InstructionType),
                            verOsServAccPasswordItem.AccountId, verOsServAccPasswordItem.Password);
                        break;
                    case InstructionType.SwitchUnmanagedOffsiteServerAccountToManaged:
                        var setUosServerAccountToManagedItem = JsonConvert
                            .DeserializeObject<List<SwitchUnmanagedOffsiteServerAccountToManagedInstruction>>(obj.Payload).First();
                        this.OnSwitchUnmanagedOffsiteServerAccountToManaged?.Invoke(
                            obj.ToInstructionContext(baseInstruction.InstructionType), setUosServerAccountToManagedItem.Account);
                        break;
                    // Any type with no case here, including ones added to InstructionType later,
                    // is only logged together with the full serialized brief.
                    default:
                        logProvider.Info("Instruction not supported" + JsonConvert.SerializeObject(obj),
                            nameof(SocketClient_OnInstructionReceived));
                        break;
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    e, 
                    logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
        }
    }
}
