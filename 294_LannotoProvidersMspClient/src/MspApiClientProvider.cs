/*
 * Connects this agent to the MSP portal's agent API. When constructed, it restores cached queues,
 * the web token, login details, an RSA key and MSP details from the profile folder, and it offers
 * calls that fetch an instruction public key, MSP details, version support, permission status,
 * backup settings and an access key. The calls that need the entity id read the protected token
 * file from disk again each time, rather than using the property. Two timers start in the
 * constructor; the storage timer feeds billing statistics through SendStorageStatistics, where a
 * flag makes overlapping runs return at once. Damaged cache files are deleted, and for most kinds
 * a sync error is queued.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Comparers;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.HttpClient;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Providers.MspClient.Mappers;
using WelleRix.Contracts.Dto;
using WelleRix.Contracts.Dto.AgentApi.Access;
using WelleRix.Contracts.Dto.AgentApi.Alert;
using WelleRix.Contracts.Dto.AgentApi.Billing;
using WelleRix.Contracts.Dto.AgentApi.Config;
using WelleRix.Contracts.Dto.AgentApi.OperationHistory;
using WelleRix.Contracts.Dto.AgentApi.SyncError;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using JsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;
using MspSettings = Lannoto.Providers.MspClient.Settings;
using Strings = Lannoto.Resources.Strings.Globals;
namespace Lannoto.Providers.MspClient
{
    public partial class MspApiClientProvider : IMspApiClientProvider
    {
        #region Private variables

        /// <summary>
        /// Reads and writes the token, login-details and MSP-details files; it is built in the
        /// constructor before any of those files is loaded, so that order must stay.
        /// </summary>
        private readonly ProtectedDataFileProtector protectedDataFileProtector;
        /// <summary>
        /// Passed as entropy to the file protector, together with the serializer and machine scope.
        /// Files protected with one entropy value cannot be unprotected with a different one.
        /// </summary>
        private readonly byte[] entropyKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();

        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        private readonly IConfigSync configSync;

        private List<DatabaseData> latestInfrastructureData;
        private List<DatabaseData> previousInfrastructureData;

        private bool newDataRequestPending;
        private bool dataPending;
        private bool dataSendingInProgress;
        private bool mspDetailsIndicateMspIsManagedByVellaRel;

        /// <summary>
        /// Lock object for the infrastructure data lists above.
        /// </summary>
        private readonly object infrastructureLock = new object();
        /// <summary>
        /// Main API timer; it is created disabled and switched on by Start in the constructor, and
        /// each Elapsed goes to TimerElapsedEvent.
        /// </summary>
        private readonly Timer timer;
        /// <summary>
        /// System.Timers.Timer repeats by default, so this timer calls SendStorageStatistics(false)
        /// on a pool thread on every interval for the life of the provider.
        /// </summary>
        private readonly Timer storageStatisticsTimer;

        /// <summary>
        /// Readonly, but the constructor replaces this list with the one read from the SPLA usage
        /// file when that file exists and parses.
        /// </summary>
        private readonly List<AgentSplaUsageStatistic> queuedSplaUsages = new List<AgentSplaUsageStatistic>();
        /// <summary>
        /// Replaced in the constructor by the contents of the operation history queue file if that
        /// file can be read.
        /// </summary>
        private readonly List<AgentOperationHistory> queuedOperationHistories = new List<AgentOperationHistory>();
        /// <summary>
        /// Restored from the free space alert queue file. If that file is damaged it is deleted
        /// without a sync error being queued.
        /// </summary>
        private readonly List<FreeSpaceAlertBrief> freeSpaceAlertsQueue = new List<FreeSpaceAlertBrief>();
        /// <summary>
        /// Keyed by string and restored from the free space alert delta file. A damaged file is
        /// deleted, which leaves this dictionary empty.
        /// </summary>
        private readonly Dictionary<string, FreeSpaceDelta> freeSpaceAlertsDelta = new Dictionary<string, FreeSpaceDelta>();
        /// <summary>
        /// Restored from the sync errors queue file. The constructor also adds an entry here
        /// through AddErrorSync whenever another cache file fails to load.
        /// </summary>
        private readonly List<AgentSyncErrorInformation> queuedAgentSyncErrors = new List<AgentSyncErrorInformation>();
        private readonly List<StorageStatistic> queuedStorageStatistics = new List<StorageStatistic>();

        private DateTime? jwtRenewDate = null;
        /// <summary>
        /// Set to true by IsAllowed when the portal answers 401 Unauthorized to the bearer token.
        /// </summary>
        private bool jwtExpired;
        private bool splaCallFailure;
        private DateTime lastSuccessfulSplaCall;
        private bool handlingSpla;
        private bool jwtAuthenticationCallFailed;
        /// <summary>
        /// Re-entry guard for SendStorageStatistics. It is set only after the authentication check
        /// passes and is cleared in that method's finally block, so a run that throws or returns
        /// early still releases it.
        /// </summary>
        private bool computingStorageStatistics;

        #endregion

        #region Private functions

        /// <summary>
        /// Persists the ManagedByVellaRel global through a config unit of work opened with false,
        /// then logs the new value. The constructor reads this setting back to override the value
        /// stored in the MSP details file.
        /// </summary>
        public void SetGlobalConfigManagedByVellaRel(bool value)
        {
            using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
            {
                unitOfWork.Globals.Set(Strings.ManagedByVellaRel, value);
                // Without SaveChanges the value set on Globals is not stored before the unit of
                // work is disposed.
                unitOfWork.SaveChanges();
            }
            Log(MethodBase.GetCurrentMethod().Name, $"Set global setting ManagedByVellaRel to {value}");
        }

        /// <summary>
        /// Reads the ManagedByVellaRel global state. The constructor uses it to overwrite
        /// AgentMspDetails.ManagedByVellaRel after loading the MSP details file.
        /// </summary>
        private bool GetGlobalConfigManagedByVellaRel()
        {
            using (var unitOfWork = providerFactory.Config.GetConfigUow())
            {
                return unitOfWork.Globals.GetState(Strings.ManagedByVellaRel);
            }
        }

        /// <summary>
        /// Timer callback that only collects and queues statistics; it never forces the
        /// parameterless send.
        /// </summary>
        private void StorageStatisticsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SendStorageStatistics(false);
        }

        /// <summary>
        /// Starts SendStorageStatistics on a new task and returns at once without awaiting it.
        /// Exceptions inside are logged by SendStorageStatistics itself.
        /// </summary>
        public void SafeSendStorageStatistics(bool force)
        {
            var tf = new TaskFactory();
            tf.StartNew(() => SendStorageStatistics(force));
        }

        /// <summary>
        /// Builds StorageStatistic entries from the billing provider and passes them to
        /// AddStorageStatistics. It returns at once when no authentication details are loaded or
        /// another run holds computingStorageStatistics. With force set, it also calls the
        /// parameterless SendStorageStatistics overload afterwards.
        /// </summary>
        public void SendStorageStatistics(bool force)
        {
            #region Bail checks

            // A failure in these checks is logged and ends the call before the flag is set, so the
            // finally below is not reached and the flag stays as it was.
            try
            {
                if (AgentAuthenticationDetails == null)
                {
                    return;
                }

                if (computingStorageStatistics)
                {
                    return;
                }

                // From here the flag is owned by the try/finally below, which clears it on every
                // exit path.
                computingStorageStatistics = true;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not process Storage Statistics", ex);
                return;
            }

            #endregion

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Computing Current Storage Statistics Status");
                var billingStats = providerFactory.StorageBillingProvider.GetStorageBillingStatistics();

                // This return sits inside the try, so the finally still clears
                // computingStorageStatistics.
                if (billingStats == null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Computing Current Storage Statistics Status. Returned Null");
                    return;
                }

                // One timestamp is taken before the loop, so every entry of a run carries the same
                // Month and Year even if the loop crosses a month boundary.
                var now = DateTime.UtcNow;
                HashSet<string> poolIds;

                // The pool id set is read once and the unit of work is disposed before the loop
                // runs.
                using (var unitOfWork = providerFactory.Config.GetConfigUow())
                {
                    poolIds = unitOfWork.BackupLocationPools.GetPoolIds();
                }

                var stats = new List<StorageStatistic>();

                foreach (var stat in billingStats)
                {
                    // Billing rows for pools missing from the config are dropped. For example,
                    // rows for pools A, B and C with config pools A and C yield two statistics.
                    if (!poolIds.Contains(stat.BackupLocationPoolId))
                    {
                        continue;
                    }

                    stats.Add(new StorageStatistic
                    {
                        AccountId = stat.BackupLocationPoolId,
                        IsDriveRotation = stat.IsDriveRotation,
                        IsPrimaryLocation = stat.IsPrimaryLocation,
                        LocationDescription = stat.LocationDescription,
                        LocationId = stat.LocationId,
                        LocationType = BackupLocationMapper.ToBackupLocationType(stat.LocationType),
                        ActualSize = stat.ActualSize,
                        OriginalSize = stat.OriginalSize,
                        Month = now.Month,
                        Year = now.Year
                    });
                }

                AddStorageStatistics(stats);

                // Only forced runs (from SafeSendStorageStatistics(true) or a direct call) go on
                // to the parameterless send; timer runs stop after queuing.
                if (force)
                {
                    SendStorageStatistics();
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not process Storage Statistics", ex);
            }
            finally
            {
                computingStorageStatistics = false;
            }
        }

        #endregion

        #region Public Properties

        public AgentLoginDetails AgentLoginDetails { get; set; }
        public AgentAuthenticationDetails AgentAuthenticationDetails { get; set; }
        /// <summary>
        /// Set only by the constructor from the MSP PKI file through PkcManager.LoadAndUnprotect;
        /// it stays null if that file is missing or fails to load.
        /// </summary>
        public RSACryptoServiceProvider AgentRsaKey { get; private set; }
        /// <summary>
        /// Set by the constructor from the MSP details file, with ManagedByVellaRel overridden from
        /// global config, and replaced by GetAgentMspDetails after a successful portal call.
        /// </summary>
        public MspDetails AgentMspDetails { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// providerFactory and configSync are required; a null logProvider is replaced by a
        /// BlankLogProvider, so Log calls never need a null check. The constructor starts both
        /// timers, creates the MSP folders, loads each cache file independently and finally starts
        /// a background storage statistics run.
        /// </summary>
        public MspApiClientProvider(IProviderFactory providerFactory, ILogProvider logProvider, IConfigSync configSync)
        {
            if (providerFactory == null)
                throw new ArgumentNullException(nameof(providerFactory));
            if (configSync == null)
                throw new ArgumentNullException(nameof(configSync));
            if (logProvider == null)
                logProvider = new BlankLogProvider();

            this.providerFactory = providerFactory;
            this.logProvider = logProvider;
            this.configSync = configSync;

            // Must run before the token, login and MSP details loads below, which all unprotect
            // through this instance.
            protectedDataFileProtector = new ProtectedDataFileProtector(jsonSerializer, entropyKey, DataProtectionScope.LocalMachine);

            // Enabled is false at creation, and Start then sets it to true, so ticks begin from
            // this point.
            timer = new Timer(MspSettings.ApiClientProviderMainTimer) { Enabled = false };
            timer.Elapsed += TimerElapsedEvent;
            timer.Start();

            storageStatisticsTimer = new Timer(MspSettings.ApiStorageBillingMainTimer) { Enabled = false };
            storageStatisticsTimer.Elapsed += StorageStatisticsTimer_Elapsed;
            storageStatisticsTimer.Start();

            #region Create folders if they do not exist

            // The operation history, sync error and SPLA folders are created only when absent, so
            // an existing profile keeps its contents.
            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderOperationHistory))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderOperationHistory);
            }
            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderErrorSync))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderErrorSync);
            }

            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.MspFolderSpla))
            {
                FolderOp.Create(providerFactory.ProfileFolderProvider.MspFolderSpla);
            }

            #endregion

            #region Load cached data

            // Update Operation History Queue
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspOperationHistoryQueuePath))
            {
                try
                {
                    // Assigning the readonly field is allowed here only because this is the
                    // constructor.
                    queuedOperationHistories =
                        jsonSerializer.DeserializeFromDisk<List<AgentOperationHistory>>(
                            providerFactory.ProfileFolderProvider.MspOperationHistoryQueuePath);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name,
                        "Could not deserialize Operation History Queue - Deleting File and Adding Sync Error", ex);
                    // The damaged file is removed before the sync error is queued, so the next
                    // start does not hit the same parse failure.
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspOperationHistoryQueuePath);
                    var syncError = new AgentSyncErrorInformation { Id = Guid.NewGuid().ToString(), AgentSyncErrorType = AgentSyncErrorType.OperationHistoryQueueDamaged };
                    AddErrorSync(syncError);
                }
            }

            // Free Space Alert Delta
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspFreeSpaceAlertDeltaPath))
            {
                try
                {
                    // A missing or unreadable delta file leaves the field as the empty dictionary
                    // created by its initializer.
                    freeSpaceAlertsDelta =
                        jsonSerializer.DeserializeFromDisk<Dictionary<string, FreeSpaceDelta>>(providerFactory.ProfileFolderProvider.MspFreeSpaceAlertDeltaPath);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not deserialize Free Space Alert Delta - Deleting File", ex);
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspFreeSpaceAlertDeltaPath);
                }
            }

            // Free Space Alert Queue
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspFreeSpaceAlertQueuePath))
            {
                try
                {
                    freeSpaceAlertsQueue =
                        jsonSerializer.DeserializeFromDisk<List<FreeSpaceAlertBrief>>(
                            providerFactory.ProfileFolderProvider.MspFreeSpaceAlertQueuePath);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not deserialize Free Space Alert Queue - Deleting File", ex);
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspFreeSpaceAlertQueuePath);
                }
            }

            // Update SPLA Usage Queue
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspSplaUsagePath))
            {
                try
                {
                    queuedSplaUsages =
                        jsonSerializer.DeserializeFromDisk<List<AgentSplaUsageStatistic>>(
                            providerFactory.ProfileFolderProvider.MspSplaUsagePath);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not deserialize SPLA Usage Queue - Deleting File and Adding Sync Error", ex);
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspSplaUsagePath);
                    var syncError = new AgentSyncErrorInformation { Id = Guid.NewGuid().ToString(), AgentSyncErrorType = AgentSyncErrorType.SplaUsageQueueDamaged };
                    AddErrorSync(syncError);
                }
            }

            // Load Agent Sync Errors queue
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspSyncErrorsQueuePath))
            {
                try
                {
                    // This replaces the whole list with the file's contents, including any entries
                    // AddErrorSync had placed in it earlier in this constructor.
                    queuedAgentSyncErrors =
                        jsonSerializer.DeserializeFromDisk<List<AgentSyncErrorInformation>>(
                            providerFactory.ProfileFolderProvider.MspSyncErrorsQueuePath);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not deserialize Sync Errors Queue", ex);
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspSyncErrorsQueuePath);
                    AddErrorSync(new AgentSyncErrorInformation { Id = Guid.NewGuid().ToString(), AgentSyncErrorType = AgentSyncErrorType.SyncErrorQueueDamaged });
                }
            }

            // Check JWT Token exists for Agent Authentication
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspTokenPath))
            {
                try
                {
                    // A loaded token makes AgentAuthenticationDetails non-null, which is what lets
                    // SendStorageStatistics proceed.
                    AgentAuthenticationDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not load MSP Token", ex);
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspTokenPath);
                    AddErrorSync(new AgentSyncErrorInformation { Id = Guid.NewGuid().ToString(), AgentSyncErrorType = AgentSyncErrorType.SyncErrorQueueDamaged });
                }
            }

            // Check Login details are already stored
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspAgentLoginDetails))
            {
                try
                {
                    AgentLoginDetails = protectedDataFileProtector.UnprotectAndDeserialize<AgentLoginDetails>(providerFactory.ProfileFolderProvider.MspAgentLoginDetails);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not load MSP Login Details", ex);
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspAgentLoginDetails);
                    AddErrorSync(new AgentSyncErrorInformation { Id = Guid.NewGuid().ToString(), AgentSyncErrorType = AgentSyncErrorType.SyncErrorQueueDamaged });
                }
            }

            // Check MSP RSA Key exists
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspPkiPath))
            {
                try
                {
                    AgentRsaKey = PkcManager.LoadAndUnprotect(providerFactory.ProfileFolderProvider.MspPkiPath);
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not load MSP RSA Key", ex);
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspPkiPath);
                    AddErrorSync(new AgentSyncErrorInformation { Id = Guid.NewGuid().ToString(), AgentSyncErrorType = AgentSyncErrorType.SyncErrorQueueDamaged });
                }
            }

            // check if Agent has MSP configuration
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.MspConnectionManagerPath))
            {
                try
                {
                    // A failure here, including one thrown by the global config read, deletes the
                    // MSP details file and leaves AgentMspDetails unset or as loaded before the
                    // failure.
                    AgentMspDetails = protectedDataFileProtector.UnprotectAndDeserialize<MspDetails>(providerFactory.ProfileFolderProvider.MspConnectionManagerPath);
                    // The ManagedByVellaRel value stored in the file is replaced with the global
                    // configuration setting, which takes precedence.
                    AgentMspDetails.ManagedByVellaRel = GetGlobalConfigManagedByVellaRel();
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Could not load MSP Details", ex);
                    FileOp.SafeDelete(providerFactory.ProfileFolderProvider.MspConnectionManagerPath);
                    AddErrorSync(new AgentSyncErrorInformation { Id = Guid.NewGuid().ToString(), AgentSyncErrorType = AgentSyncErrorType.SyncErrorQueueDamaged });
                }
            }

            // Runs without force, so at start-up statistics are only queued. The call returns at
            // once when no token was loaded above.
            SafeSendStorageStatistics(false);
            #endregion
        }
        #endregion

        #region Public functions

        /// <summary>
        /// Reads the token from disk for its entity id, builds the ManagementInstructionKeyV5 URL
        /// with a trailing slash, and sends a GET with the Agent API key header rather than a
        /// bearer token. The response body is parsed as a JSON string. Errors are logged and
        /// rethrown unchanged.
        /// </summary>
        public string GetInstructionPublicKey()
        {
            try
            {
                // A missing or damaged token file throws here, and that error is rethrown to the
                // caller after logging.
                var jwt = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);
                ApiKeyPair headerInfo;

                var apiUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.AgentApi, out headerInfo);
                var managementInstruction = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.ManagementInstructionKeyV5, apiUrl, jwt.EntityId) + "/";

                var response = HttpClientHelper.InvokeHttpCall(HttpMethodType.Get, managementInstruction, ApiCallIdentifier.ManagementInstructionKeyV5, providerFactory.CmcRuleProvider, null, new Dictionary<string, string> { { headerInfo.HeaderKey, headerInfo.HeaderValue } });

                return JsonConvert.DeserializeObject<string>(response.Data);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not retrieve the Instruction Public Key", ex);
                throw;
            }
        }

        /// <summary>
        /// Registers this agent with the portal and fetches its MSP details; portalKeyOrUsername
        /// becomes the entity id in the URL and portalPassword is sent in the body. The raw
        /// response is saved protected to the MSP details file, and AgentMspDetails is rebuilt from
        /// it. The returned object comes from providerFactory.MspProvider, not from the property
        /// set here. Every failure, including a missing agent id, is rethrown as
        /// ALTERR_MSPAPICLIENTPROVIDER_001.
        /// </summary>
        public MspDetails GetAgentMspDetails(string portalKeyOrUsername = "", string portalPassword = "")
            {
            try
            {
                if (string.IsNullOrEmpty(providerFactory.MspProvider.AgentId))
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Cannot get MSP details since MSP Agent ID does not exist");
                    // This throw lands in the catch below, where it is logged a second time and
                    // wrapped as the inner exception of a new exception with the same code.
                    throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001");
                }

                // No more token for this call
                var entityId = portalKeyOrUsername;

                ApiKeyPair apiKeyPair;
                // GetFullApiUrl fills apiKeyPair with the header used for this call, so the pair
                // is only valid after this line.
                var agentMspDetailsUrl = providerFactory.CmcRuleProvider.GetFullApiUrl(ApiCallIdentifier.AgentMspDetailsV5, out apiKeyPair, entityId);

                // Prepare information for API call
                var agentInformation = new AgentInformation
                {
                    AgentId = providerFactory.MspProvider.AgentId,
                    AgentName = Environment.MachineName,
                    AgentFriendlyName = Environment.MachineName,
                    AgentVersion = providerFactory.ProductVersion,
                    PortalPassword = portalPassword,
                    InstallationSupportsVellaRel = true
                };

                var response = HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, agentMspDetailsUrl, ApiCallIdentifier.AgentMspDetailsV5, providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(agentInformation), new Dictionary<string, string> { { apiKeyPair.HeaderKey, apiKeyPair.HeaderValue } });

                var mspDetails = JsonConvert.DeserializeObject<AgentMspDetailsResponse>(response.Data);

                // The response is written to disk before the mapping below, so the file is saved
                // even if mapping throws.
                protectedDataFileProtector.SerializeAndProtect(mspDetails, providerFactory.ProfileFolderProvider.MspConnectionManagerPath);

                // This keeps the portal's answer separately from the global setting written by
                // SetGlobalConfigManagedByVellaRel.
                mspDetailsIndicateMspIsManagedByVellaRel = mspDetails.ManagedByVellaRel;

                AgentMspDetails = MspDetailsMapper.AgentMspDetails(mspDetails.ManagedByVellaRel,
                                                                   mspDetails.RequestedEntityDetails, mspDetails.ChildEntitiesDetails,
                                                                   mspDetails.ParentEntityDetails);

                return providerFactory.MspProvider.AgentMspDetails;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not retrieve the MSP details for this Agent", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Fetches the portal's minimum supported version by putting the product version into the
        /// URL, and compares the two versions. It returns true for any comparison result other than
        /// 1. Errors are logged and rethrown.
        /// </summary>
        public bool IsClientVersionSupported()
        {
            try
            {
                ApiKeyPair apiKeyPair;
                var versionVerificationUrl = providerFactory.CmcRuleProvider.GetFullApiUrl(ApiCallIdentifier.IsVersionSupported, out apiKeyPair, providerFactory.ProductVersion) + "/";

                // No header dictionary is passed, unlike the other agent API calls in this class.
                var response = HttpClientHelper.InvokeHttpCall(HttpMethodType.Get, versionVerificationUrl, ApiCallIdentifier.IsVersionSupported, providerFactory.CmcRuleProvider);

                var result = JsonConvert.DeserializeObject<ApiInformationResponse>(response.Data);

                return VersionComparing.CompareTwoClientVersions(providerFactory.ProductVersion, result.MinimumSupportedVersion) != 1;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not verify if client is supported with Portal", ex);
                throw;
            }
        }

        /// <summary>
        /// Checks with the portal whether this agent's entity is allowed, using the bearer token
        /// from the token file. The response body is ignored: completing the call means true. A
        /// WebException means false, and a 401 response also sets jwtExpired. Any other exception,
        /// including a missing token file, is wrapped as ALTERR_MSPAPICLIENTPROVIDER_002.
        /// </summary>
        public bool IsAllowed()
        {
            try
            {
                var jwt =
                    protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(
                        providerFactory.ProfileFolderProvider.MspTokenPath);

                ApiKeyPair headerInfo;
                var apiBase = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.AgentApi, out headerInfo);
                var validEntryId = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.IsAgentAllowedV5, apiBase, jwt.EntityId);

                var headers = new Dictionary<string, string> { { "Authorization", $"bearer {jwt.JsonWebToken}" } };

                HttpClientHelper.InvokeHttpCall(HttpMethodType.Get, validEntryId, ApiCallIdentifier.IsAgentAllowedV5, providerFactory.CmcRuleProvider, null, headers);

                Log(MethodBase.GetCurrentMethod().Name, "Allowed OK");
                return true;
            }
            catch (WebException webEx)
            {
                Log(MethodBase.GetCurrentMethod().Name, $"Allowed Web Exception: {webEx.Status}", webEx);
                // The type check is needed because a WebException with no response, such as a
                // connection failure, has a null or non-HTTP Response; that case returns false
                // without marking the token expired.
                if (webEx.Response is HttpWebResponse && ((HttpWebResponse)webEx.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Allowed call could not be authenticated using JWT", webEx);
                    jwtExpired = true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Exception while processing Allowed call", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_002", ex);
            }
        }

        /// <summary>
        /// Downloads the agent's backup configuration for the token's entity with a bearer header,
        /// and parses it as ConfigDownloadResponse. Any failure is logged and wrapped as
        /// ALTERR_MSPAPICLIENTPROVIDER_001.
        /// </summary>
        public ConfigDownloadResponse DownloadBackupSettings()
        {
            try
            {
                var jwt = protectedDataFileProtector.UnprotectAndDeserialize<AgentAuthenticationDetails>(providerFactory.ProfileFolderProvider.MspTokenPath);

                ApiKeyPair headerInfo;
                var apiUrl = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.AgentApi, out headerInfo);
                var agentConfigDownload = providerFactory.CmcRuleProvider.GetApiUrl(ApiCallIdentifier.AgentConfigDownload, apiUrl, jwt.EntityId);

                var headers = new Dictionary<string, string> { { "Authorization", "bearer " + jwt.JsonWebToken } };

                var response = HttpClientHelper.InvokeHttpCall(HttpMethodType.Get, agentConfigDownload, ApiCallIdentifier.AgentConfigDownload, providerFactory.CmcRuleProvider, null, headers);

                return JsonConvert.DeserializeObject<ConfigDownloadResponse>(response.Data);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not retrieve Backup Settings", ex);
                throw new Exception("ALTERR_MSPAPICLIENTPROVIDER_001", ex);
            }
        }

        /// <summary>
        /// Posts the agent id and password to the portal's access-key path built on the Portal base
        /// URL. It returns the key parsed from a JSON string, or null after logging on any failure,
        /// so callers must check for null rather than catch.
        /// </summary>
        public string GenerateAccessKey(string agentId, string agentPassword)
        {
            try
            {
                ApiKeyPair apiKeyPair;
                // The culture and site segments are fixed in the path, so every agent hits the
                // same "en-GB/sid1" route.
                var url = providerFactory.CmcRuleProvider.GetBaseUrl(ApiIdentifier.Portal, out apiKeyPair) + "/" + "en-GB" + "/" + "sid1" + "/access/agent-generate/access-key";

                var agentAuthentication = new AgentAuthDetails
                {
                    AgentId = agentId,
                    AgentPassword = agentPassword
                };

                // Called without a header dictionary, so the apiKeyPair returned by GetBaseUrl is
                // not sent.
                var response = HttpClientHelper.InvokeHttpCall(HttpMethodType.Post, url, ApiCallIdentifier.GenerateAccessKey, providerFactory.CmcRuleProvider, JsonConvert.SerializeObject(agentAuthentication));

                var accessKey = JsonConvert.DeserializeObject<string>(response.Data);

                return accessKey;
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Could not Generate Access Key", ex);
                return null;
            }
        }
        #endregion
    }
}
