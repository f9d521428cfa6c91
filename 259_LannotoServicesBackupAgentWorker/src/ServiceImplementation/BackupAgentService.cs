/*
 * Runs the backup agent's WCF endpoint as one shared instance that serves concurrent calls. Each
 * remote request becomes a call on an injected provider, and the outcome comes back as a
 * ServiceReturn result code rather than an escaping exception. The constructor prepares local
 * state in a fixed order: a hardware ID from the registry, VDDK setup, an optional concurrency
 * override file, and an authentication token on disk. Each of those steps logs and absorbs its own
 * failures. CheckManagedBy compares the caller's address with the saved connection and then either
 * rejects the caller or adopts it, and the connection tests rewrite the saved two-way session data
 * under a system-wide named mutex. Exchange item restore keeps one provider in a field shared by
 * all callers, file-level restore registers a temporary auth token around its store access, and
 * most remaining methods set their out parameters to defaults and then delegate to the local
 * Hyper-V host environment provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Registry;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.PortalModels.SubscriptionApi.HostManagementFunction;
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Exchange;
using Lannoto.Providers.Installers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Lannoto.Store.Services.Contracts;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using Newtonsoft.Json;
using Lannoto.Services.BackupAgent.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using System.ServiceModel.Channels;
using Newtonsoft.Json.Linq;
using System.Reflection;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using VirtualMachineState = Lannoto.Vmb.SharedContracts.Data.HostManagement.VirtualMachineState;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using FailedHostConnectionReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason;

namespace Lannoto.Services.BackupAgent.Worker.ServiceImplementation
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
    public partial class BackupAgentService : IBackupAgentService,IBackupAgentConnectivity,  IBackupAgentConfigurationSync, IBackupAgentHostEnvironmentOperations, IBackupAgentExchangeItemLevelRestore,
        IBackupAgentErrorReport, IBackupAgentJobManagement,
        IBackupAgentItemLevelRestore, IBackupAgentRestoreOperations, IBackupAgentInstantBoot, IBackupAgentDriveManagement
    {
        /// <summary>
        /// Product version handed to the constructor. GetProtocolVersion reports it unchanged, and
        /// every test-connection result carries it so the caller can compare versions.
        /// </summary>
        private readonly string protocolVersion;
        /// <summary>
        /// Host identifier read from the registry, or created once, by SetHardwareId. It stays null
        /// if that step throws, and GetHardwareId then returns null together with Success.
        /// </summary>
        private string hardwareId;
        /// <summary>
        /// Last authentication token read or created, written by SetupAuthenticationToken and by
        /// Authenticate. Because one instance serves every caller, a later Authenticate replaces
        /// the value for all of them.
        /// </summary>
        private string cachedToken;
        /// <summary>
        /// The single Exchange item-restore provider. Each Initialize or InitializeStream call
        /// replaces it and Dispose clears it to null. Every other Exchange method acts on whatever
        /// instance is here at call time, no matter which client created it.
        /// </summary>
        private IExchangeRestoreProvider exchangeRestoreProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Opened per call inside a using block, so each request gets its own DbContext and unit of
        /// work and none is held between calls.
        /// </summary>
        private readonly IDatabaseProvider<IConfigurationUow> databaseProvider;
        /// <summary>
        /// Opens a short-lived proxy to the managing server's custom-auth service. The lambda
        /// passed to OpenConnection runs while the channel is open, so callers copy its result into
        /// a captured local.
        /// </summary>
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        private readonly IJobScheduler jobScheduler;
        private readonly IWindowsConnectionProvider windowsConnectionProvider;
        private readonly IProviderFactory providerFactory;
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Reads and writes the two-way session data file (server address, token and agent IDs per
        /// service name) that the connection tests and CheckManagedBy rewrite.
        /// </summary>
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        /// <summary>
        /// Holds the saved default connection. After the session data file is rewritten, Load is
        /// called so that the connection details and the agent ID it returns match the new file.
        /// </summary>
        private readonly IConnectionManager connectionManager;
        private readonly IFileLevelRestoreProvider fileLevelRestoreProvider;
        private readonly IInstantBootSessionProvider instantBootSessionProvider;
        private readonly IJobManager jobManager;
        private readonly IJobConcurrencyProvider jobConcurrencyProvider;
        private readonly IDriveSharing driveSharing;
        /// <summary>
        /// Adds and removes temporary service auth tokens. The two file-level restore entry points
        /// add one before touching the backup store and remove it in their finally blocks.
        /// </summary>
        private readonly IAuthTokenManager authTokenManager;
        /// <summary>
        /// Used only at start-up, to read the concurrency override JSON file from the profile
        /// folder.
        /// </summary>
        private readonly Lannoto.Base.Utilities.DataSerializers.JsonSerializer jsonSerializer = new Lannoto.Base.Utilities.DataSerializers.JsonSerializer();

        /// <summary>
        /// Every dependency is null-checked before any start-up step runs. A missing one fails
        /// construction with ArgumentNullException before the registry, disk or VDDK is touched.
        /// </summary>
        public BackupAgentService(string productVersion, ILogProvider logProvider, IDatabaseProvider<IConfigurationUow> databaseProvider,
            IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IJobScheduler jobScheduler,
            IWindowsConnectionProvider windowsConnectionProvider, IProviderFactory providerFactory,
            IProfileFolderProvider profileFolderProvider, IServiceCredentialManagement serviceCredentialManagement,
            IConnectionManager connectionManager, IFileLevelRestoreProvider fileLevelRestoreProvider,
            IInstantBootSessionProvider instantBootSessionProvider, IJobManager jobManager,
            IJobConcurrencyProvider jobConcurrencyProvider, IDriveSharing driveSharing, IAuthTokenManager authTokenManager)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.databaseProvider = databaseProvider ?? throw new ArgumentNullException(nameof(databaseProvider));
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper ?? throw new ArgumentNullException(nameof(agentCustomAuthProxyHelper));
            this.jobScheduler = jobScheduler ?? throw new ArgumentNullException(nameof(jobScheduler));
            this.windowsConnectionProvider = windowsConnectionProvider ?? throw new ArgumentNullException(nameof(windowsConnectionProvider));
            this.providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
            this.profileFolderProvider = profileFolderProvider ?? throw new ArgumentNullException(nameof(profileFolderProvider));
            this.serviceCredentialManagement = serviceCredentialManagement ?? throw new ArgumentNullException(nameof(serviceCredentialManagement));
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            this.fileLevelRestoreProvider = fileLevelRestoreProvider ?? throw new ArgumentNullException(nameof(fileLevelRestoreProvider));
            this.instantBootSessionProvider = instantBootSessionProvider ?? throw new ArgumentNullException(nameof(instantBootSessionProvider));
            this.jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
            this.jobConcurrencyProvider = jobConcurrencyProvider ?? throw new ArgumentNullException(nameof(jobConcurrencyProvider));
            this.driveSharing = driveSharing ?? throw new ArgumentNullException(nameof(driveSharing));
            this.authTokenManager = authTokenManager ?? throw new ArgumentNullException(nameof(authTokenManager));

            protocolVersion = productVersion;
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "ProtocolVersion: " + protocolVersion);

            // Start-up runs in this order, and each of the four steps catches and logs its own
            // exceptions. A failure in one, such as an unreadable registry key, therefore neither
            // stops the later steps nor aborts construction.
            SetHardwareId();
            InitializeVmwareConfig();
            HandleConcurrencyOverride();

            // A token failure does not throw. The instance is still created and hosted, only the
            // trace records the faulted start, and cachedToken stays null until Authenticate sets
            // it.
            if (!SetupAuthenticationToken())
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to Create Token - Starting in a faulted state ALTERR_SUBAGENTSERVICE_190");
                return;
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Token Created");
        }

        /// <summary>
        /// Loads the persistent host identifier from the registry. When the value is missing or
        /// empty, it generates a new GUID and writes it back, so every later start reports the same
        /// ID.
        /// </summary>
        private void SetHardwareId()
        {
            try
            {
                hardwareId = RegistryUtilities.GetHklmRegistryKey("SOFTWARE\\Vellarel\\VellarelBackup\\AgentDetails", "hostId", logProvider);
                if (string.IsNullOrEmpty(hardwareId))
                {
                    // The value is written back at once so the next process start reads it instead
                    // of generating a different GUID.
                    hardwareId = Guid.NewGuid().ToString();
                    RegistryUtilities.SetHklmRegistryKey("SOFTWARE\\Vellarel\\VellarelBackup\\AgentDetails", "hostId", hardwareId, logProvider);
                }
            }
            catch (Exception exception)
            {
                // If the read or the write throws, hardwareId keeps whatever it held at that
                // moment, which may be null or the newly generated unsaved GUID, and start-up
                // carries on.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Error while initialising HostID", exception);
            }
        }

        /// <summary>
        /// Builds a per-start VDDK log path, then initialises the VMware configuration provider
        /// with the VDDK major and minor version from the startup configuration. A non-zero outcome
        /// from Initialise is only logged and does not stop the service.
        /// </summary>
        private void InitializeVmwareConfig()
        {
            try
            {
                // Substring(1) drops the first character of the timestamp extension returned by
                // the provider, and the remainder plus ".log" becomes the tail of the file name.
                var vddkLogFile = providerFactory.PathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1) + ".log";
                var serviceNode = BackupAgentStartupHelper.Configuration.ServiceNode;
                // The resulting path is LogFolderParent, then a VddkLog folder, then
                // "<serviceNode>-Vddk-<timestamp>.log". For a node rendered as "N" and timestamp
                // text "T", the file is "N-Vddk-T.log".
                vddkLogFile = Paths.Combine(System.IO.Path.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "VddkLog"), serviceNode.ToString() + "-Vddk-" + vddkLogFile);

                // The provider is given a file path rather than a folder, so the VddkLog folder is
                // created on demand on the first start where it is missing.
                if (!FolderOp.Exists(Paths.GetDirectoryName(vddkLogFile)))
                {
                    FolderOp.Create(Paths.GetDirectoryName(vddkLogFile));
                }

                // Clears a leftover VDDK file from the home folder before the library is
                // initialised below.
                InstallerTasksProvider.RemoveVddk5FileFromHomeFolder(logProvider);

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name),
                    $"Loading VDDK {BackupAgentStartupHelper.Configuration.VddkMajor}.{BackupAgentStartupHelper.Configuration.VddkMinor}");

                // The version passed here is the same one logged just above, so the trace always
                // shows what was requested even when Initialise fails.
                if (!providerFactory.GetVmwareConfigurationProvider().Initialise(BackupAgentStartupHelper.Configuration.VddkMajor,
                        BackupAgentStartupHelper.Configuration.VddkMinor, vddkLogFile, out var errorCode))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Could not initialise VDDK. Error Code: " + errorCode);
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Error while initialising VDDK", exception);
            }
        }

        /// <summary>
        /// Makes sure an authentication token exists on disk and caches it. Returns true when
        /// cachedToken was set and false only when an exception escapes, for example from saving a
        /// new token.
        /// </summary>
        private bool SetupAuthenticationToken()
        {
            var tokenCached = false;
            try
            {
                var authenticationToken = string.Empty;
                // A failed read is treated as "no token", so the method goes on to create a fresh
                // token instead of failing start-up.
                try
                {
                    authenticationToken = windowsConnectionProvider.GetAuthenticationTokenFromDisk();
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
                    authenticationToken = string.Empty;
                }

                if (string.IsNullOrEmpty(authenticationToken))
                {
                    // A GUID string is never empty, so once this branch has saved successfully,
                    // the check below always caches the token.
                    var authenticationTokenCreated = Guid.NewGuid().ToString();
                    windowsConnectionProvider.SaveAuthenticationTokenToDisk(authenticationTokenCreated);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Saved Authentication Token");
                    authenticationToken = authenticationTokenCreated;
                }

                if (!string.IsNullOrEmpty(authenticationToken))
                {
                    cachedToken = authenticationToken;
                    tokenCached = true;
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Cached Authentication Token");
                }

                // Reaching this line with tokenCached false would need an empty token after the
                // branch above, which a GUID string cannot produce.
                return tokenCached;
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to setup authentication token", exception);
                return false;
            }
        }

        /// <summary>
        /// Applies the optional VMware concurrency limit file from the profile folder. When the
        /// file is absent nothing changes. Any read, parse or apply error is logged, and the
        /// concurrency provider keeps its current limit.
        /// </summary>
        private void HandleConcurrencyOverride()
        {
            try
            {
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.ConcurrencyOverridePath))
                {
                    var concurrencyOverride = jsonSerializer.DeserializeFromDisk<ConcurrencyOverride>(providerFactory.ProfileFolderProvider.ConcurrencyOverridePath);
                    // If deserialisation yields null, reading VmwareMaxConcurrency throws, and the
                    // catch below turns that into a log entry.
                    jobConcurrencyProvider.SetMaxVmwareConcurrency(concurrencyOverride.VmwareMaxConcurrency);
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Could not process concurrency override file", exception);
            }
        }

        /// <summary>
        /// Receives the configuration cache as JSON from the managing server. It loads the cache
        /// into the local database unless it carries only proxy data, then applies proxy and store
        /// settings and asks the scheduler to resync its state.
        /// </summary>
        public ServiceReturn LoadConfigCache(string database)
        {
            try
            {
                string logHeader = logProvider.GetTypeMethodLabel(typeof(BackupAgentService).FullName,
                    System.Reflection.MethodBase.GetCurrentMethod().Name);

                // A request from a server that does not own this agent is answered with Success
                // but changes nothing. The sender therefore sees no error, and the local
                // configuration stays untouched.
                try
                {
                    CheckManagedBy();
                }
                catch (AlreadyManagedException)
                {
                    logProvider.Trace(logHeader,
                        "Load Configuration was called but this Backup Agent is managed by a different Agent. Ignoring Request");
                    return Response.Map(ServiceReturnResult.Success);
                }

                logProvider.Trace(logHeader, "Loading Configuration Cache");

                // Malformed JSON throws here and is reported by the outer catch as
                // CommonException. Nothing has been written to the database or the settings yet at
                // that point.
                var config = JsonConvert.DeserializeObject<ConfigCacheDatabase>(database);
                
                // When OnlyProxyData is true the database load is skipped, but the proxy and store
                // settings below are still applied.
                if (!config.OnlyProxyData)
                {
                    using (var dbContext = databaseProvider.DbContext)
                    {
                        using (var unitOfWork = dbContext.Object.CreateUnitOfWork(false))
                        {
                            unitOfWork.Loader.Load(config);
                        }
                    }
                }

                // These settings run after the database load, so if the load throws, the previous
                // proxy and store settings remain in effect.
                ConfigDownloadHelper.SetProxySettings(config.ProxyConfig);
                ConfigDownloadHelper.SetStoreServiceSettings(config.StoreService);
                // The installation ID is set only once: an existing value is never overwritten,
                // and a null or empty incoming ID is ignored. A non-GUID ID makes Guid.Parse throw
                // FormatException, which returns CommonException after the proxy and store
                // settings were already applied.
                if (!StoreServiceProvider.Instance.OptionalInstallationId.HasValue &&
                    !string.IsNullOrEmpty(config.StoreService.Id))
                {
                    StoreServiceProvider.Instance.InstallationId = Guid.Parse(config.StoreService.Id);
                }

                // Called last so the scheduler sees the configuration that was just loaded.
                jobScheduler.SyncState();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(typeof(BackupAgentService).FullName,
                        System.Reflection.MethodBase.GetCurrentMethod().Name), exception);
                return Response.Map(ServiceReturnResult.CommonException, exception);
            }
        }

        /// <summary>
        /// Reports in ReturnData whether the sync version held by the database loader equals the
        /// GUID the caller sends. Any failure returns CommonException.
        /// </summary>
        public ServiceReturn<bool> SyncVersionGuidMatches(Guid syncVersionGuid)
        {
            try
            {
                using (var dbContext = databaseProvider.DbContext)
                {
                    using (var unitOfWork = dbContext.Object.CreateUnitOfWork(false))
                    {
                        var result = unitOfWork.Loader.SyncVersionGuidMatches(syncVersionGuid);
                        var serviceReturn = Response.Map<bool>(ServiceReturnResult.Success);
                        serviceReturn.ReturnData = result;
                        return serviceReturn;
                    }
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(typeof(BackupAgentService).FullName,
                        System.Reflection.MethodBase.GetCurrentMethod().Name), exception);
                return Response.Map<bool>(ServiceReturnResult.CommonException, exception);
            }
        }

        #region Connectivity Management

        /// <summary>
        /// Decides whether the caller may manage this agent. It returns silently when no remote
        /// endpoint is known, when no connection is saved yet, or when the caller is the saved
        /// server. Otherwise it asks the saved server whether it owns the caller's IP, then either
        /// throws AlreadyManagedException or adopts the caller's address.
        /// </summary>
        private void CheckManagedBy()
        {
            var requestMessageProperties = OperationContext.Current.IncomingMessageProperties;
            // The pattern match is false when the property is missing or of another type. No
            // address can then be compared, so the request goes ahead without the ownership check.
            if (!(requestMessageProperties[RemoteEndpointMessageProperty.Name] is RemoteEndpointMessageProperty
                    endpointProperty))
            {
                return;
            }

            var connectionDetails = connectionManager.GetDefaultConnectionDetails();
            // The comparison is exact string equality. For example, saved server A calling again
            // from A returns here, while a request from B goes on to the ownership query sent to
            // A.
            if (connectionDetails == null || connectionDetails.ServerAddress == endpointProperty.Address)
            {
                return;
            }
            logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                    System.Reflection.MethodBase.GetCurrentMethod().Name),
                "Current Server IP " + connectionDetails.ServerAddress +
                ", doesn't match the new request " + endpointProperty.Address);

            ServiceReturn<bool> isOwnerOfIpResponse = null;
            // Following checks are essential to backup agents running on older host management versions 8.13.0.0 and 8.13.1.0, where previously connecting to one host managed it.
            // This is not the behaviour we want now, so check first if the previous host owns the agent. 
            // Doing this before the previous host is notified that this agent is looking for it - to avoid race conditions in the host for backup agents already managed but for which we don't know the correct IP yet.
            try
            {
                // The query runs against the saved server. A failed or unreachable query is only
                // logged, which leaves isOwnerOfIpResponse null so that the caller is adopted
                // below.
                agentCustomAuthProxyHelper.OpenConnection(connectionDetails, agentCustomAuth =>
                {
                    isOwnerOfIpResponse = agentCustomAuth.IsOwnerOfIp(endpointProperty.Address);
                });
            }
            catch (Exception e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        System.Reflection.MethodBase.GetCurrentMethod().Name), e.Message);
            }

            // Only a successful answer of false rejects the caller. For example, if saved server A
            // answers IsOwnerOfIp(B) with false, the agent stays with A and the exception carries
            // A's address after the code's separator. An answer of true, a non-Success result, or
            // no answer at all falls through.
            if (isOwnerOfIpResponse != null && isOwnerOfIpResponse.ReturnResult == ServiceReturnResult.Success &&
                !isOwnerOfIpResponse.ReturnData)
            {
                throw new AlreadyManagedException(connectionDetails.ServerAddress, "ALTERR_BACKUP_AGENT_MANAGEDBY_001|^|" + connectionDetails.ServerAddress);
            }
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        System.Reflection.MethodBase.GetCurrentMethod().Name), "Updating Agent Address " +
                    endpointProperty.Address);
                // To adopt the caller, the code keeps the saved token and agent IDs and replaces
                // only the Address with the caller's address. The reload then makes the next
                // GetDefaultConnectionDetails return the new server.
                var backupAgentTwoWaySessionData = serviceCredentialManagement.GetBackupAgentTwoWaySessionData();
                backupAgentTwoWaySessionData.Address = endpointProperty.Address;
                serviceCredentialManagement.SaveBackupAgentTwoWaySessionData(profileFolderProvider.TokensFolderParent,
                    profileFolderProvider.BackupAgentTwoWaySessionData, backupAgentTwoWaySessionData);
                connectionManager.Load();
            }
            catch (Exception e)
            {
                // A failure to rewrite the address is logged and absorbed, so CheckManagedBy still
                // returns normally and the calling operation proceeds.
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        System.Reflection.MethodBase.GetCurrentMethod().Name), e);
            }
        }


        /// <summary>
        /// Returns a new handle to a named mutex that every process opening the same name shares.
        /// The handle starts unowned, and each caller disposes it with using.
        /// CheckAndUpdateBackupAgentId and TestConnection2Way take it around their session data
        /// rewrites.
        /// </summary>
        private Mutex GetTokenMutex()
        {
            return new Mutex(false,
                "Lannoto Backup Agent Token Mutex: 60a46629-572e-4acf-911c-790d965f333b");
        }

        /// <summary>
        /// In rare cases a different Backup Agent may already be managing the new Backup Agent and will not send a test connection request - this we need to overwrite the ID to prevent a lock-out of
        /// a given host and backup agent.
        /// This situation can arise when multiple Backup Agent instances are running (installation / patching errors) on a single system or other errors in the communication between the new BackupAgent
        /// and Lannoto Hosting service.
        /// </summary>
        private void CheckAndUpdateBackupAgentId(string backupAgentId)
        {
            // A null or empty ID from the caller leaves the saved agent ID untouched.
            if (string.IsNullOrEmpty(backupAgentId))
            {
                return;
            }
            // The comparison ignores case, so "ABC" and "abc" count as the same agent ID and
            // trigger no rewrite or mutex wait.
            if (connectionManager.GetBackupAgentId().Equals(backupAgentId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                "Saved Backup Agent " + connectionManager.GetBackupAgentId() +
                " doesn't match passed if " + backupAgentId + ". Replacing it");

            using (var systemWideMutex = GetTokenMutex())
            {
                var isMutex = false;
                try
                {
                    // Waits up to 20 seconds, since the TimeSpan is 0 days, 0 hours, 0 minutes and
                    // 20 seconds. On timeout WaitOne returns false and the update still runs, but
                    // isMutex stays false, so finally does not release a mutex this thread does
                    // not own.
                    isMutex = systemWideMutex.WaitOne(new TimeSpan(0, 0, 0, 20));

                    BackupAgentTwoWaySessionData previousBackupAgentTwoWaySessionData = null;
                    try
                    {
                        // A failed read is logged and treated as missing data, which ends the
                        // method below without writing anything.
                        previousBackupAgentTwoWaySessionData = serviceCredentialManagement.GetBackupAgentTwoWaySessionData();
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to GET Backup Agent Two Way Session Data", e);
                    }

                    if (previousBackupAgentTwoWaySessionData == null)
                    {
                        // This early return still passes through finally, so an acquired mutex is
                        // released.
                        return;
                    }

                    // BackupAgentId maps each service name to its agent ID. For example,
                    // {"SvcA":"old"} with service name "SvcA" and incoming "new" becomes
                    // {"SvcA":"new"}. A map without "SvcA" gets the entry added, and entries for
                    // other service names stay as they were.
                    if (previousBackupAgentTwoWaySessionData.BackupAgentId
                        .ContainsKey(BackupAgentStartupHelper.BackupAgentServiceName))
                    {
                        previousBackupAgentTwoWaySessionData.BackupAgentId[
                            BackupAgentStartupHelper.BackupAgentServiceName] =
                            backupAgentId;
                    }
                    else
                    {
                        previousBackupAgentTwoWaySessionData.BackupAgentId.Add(
                            BackupAgentStartupHelper.BackupAgentServiceName, backupAgentId);
                    }

                    // The data is saved to the tokens folder and then reloaded, so
                    // connectionManager.GetBackupAgentId returns the new value at the next
                    // comparison.
                    serviceCredentialManagement.SaveBackupAgentTwoWaySessionData(
                        profileFolderProvider.TokensFolderParent,
                        profileFolderProvider.BackupAgentTwoWaySessionData, previousBackupAgentTwoWaySessionData);
                    connectionManager.Load();
                }
                catch (AbandonedMutexException)
                {
                    // WaitOne throws AbandonedMutexException when a previous owner exited without
                    // releasing. This thread then owns the mutex, so isMutex is set to release it,
                    // but the ID update in the try block is skipped on this call.
                    isMutex = true;
                }
                finally
                {
                    try
                    {
                        if (isMutex)
                        {
                            systemWideMutex.ReleaseMutex();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed release is logged and not rethrown here, unlike in
                        // TestConnection2Way.
                        logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name),
                            "Failed to Release Vellarel Backup Agent Token Mutex", e);
                    }
                }
            }
        }

        /// <summary>
        /// A lighter connection test for an agent that already has a saved connection. It reports
        /// this agent's ID, host name and protocol version, runs the ownership check, aligns the
        /// saved agent ID, and calls back to the saved server to confirm the custom-auth channel
        /// works.
        /// </summary>
        public ServiceReturn<BackupAgentTestConnectionResult> TestConnection2WaySimple(string backupAgentId = "")
        {
            // The result starts as TestFailed, so every path that does not reach a successful
            // callback, including a logged exception, reports TestFailed inside a Success return.
            BackupAgentTestConnectionResult result = new BackupAgentTestConnectionResult
            {
                BackupAgentConnectionStatus = BackupAgentConnectionStatus.TestFailed,
                ProtocolVersion = protocolVersion,
            };
            try
            {
                var currentConnectionDetails = connectionManager.GetDefaultConnectionDetails();

                // With no saved connection there is nothing to call back to, so NotConnected is
                // returned as a successful result rather than an error.
                if (currentConnectionDetails == null)
                {
                    result.BackupAgentConnectionStatus = BackupAgentConnectionStatus.NotConnected;
                    return new ServiceReturn<BackupAgentTestConnectionResult>(ServiceReturnResult.Success, null,
                        result);
                }

                result.AgentId = this.windowsConnectionProvider.GetAgentId();
                result.HostName = this.providerFactory.GetHyperVLocalHostEnvironmentProvider().GetHostName(null);

                // The ownership check runs before the ID update. When it throws
                // AlreadyManagedException, the saved agent ID is left unchanged.
                CheckManagedBy();
                CheckAndUpdateBackupAgentId(backupAgentId);

                //Warning on this point we don't yet the IP of the actual Backup Agent so we can't test it's status

                ServiceReturn testConnectionServiceReturn = null;
                // The callback uses the details read at the start of the method, even if
                // CheckManagedBy or CheckAndUpdateBackupAgentId has since reloaded the connection
                // manager.
                this.agentCustomAuthProxyHelper.OpenConnection(currentConnectionDetails, agentCustomAuth =>
                {
                    testConnectionServiceReturn = agentCustomAuth.TestAgentCustomAuthConnection();
                });

                // A null return, meaning the lambda never ran, or a non-Success result leaves the
                // status at TestFailed.
                if (testConnectionServiceReturn != null && testConnectionServiceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    result.BackupAgentConnectionStatus = BackupAgentConnectionStatus.Passed;
                    return new ServiceReturn<BackupAgentTestConnectionResult>(ServiceReturnResult.Success, null,
                        result);
                }
            }
            catch (AlreadyManagedException e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "The Backup Agent Is Managed by Another Host.");
                // A distinct result code lets the caller tell an agent owned by another server
                // apart from a broken connection.
                return Response.Map<BackupAgentTestConnectionResult>(ServiceReturnResult.AccessDeniedAlreadyManagedByOtherHost, e);
            }
            catch (Exception e)
            {
                // Any other exception is only logged and falls through to the final Success
                // return, with the status still TestFailed.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), e);
            }

            return new ServiceReturn<BackupAgentTestConnectionResult>(ServiceReturnResult.Success, null,
               result);
        }

        /// <summary>
        /// Full pairing test. The caller sends a token and IDs, and the agent dials back to the
        /// caller's address with that token. Only when the callback succeeds are the token,
        /// address, backup agent ID and agent ID saved, under the named mutex.
        /// </summary>
        public ServiceReturn<BackupAgentConnectionStatus> TestConnection2Way(string authenticationToken, string backupAgentId, string agentId)
        {
            try
            {
                // agentId is not checked here. A blank value still reaches SaveAgentId below.
                if (string.IsNullOrWhiteSpace(authenticationToken) || string.IsNullOrWhiteSpace(backupAgentId))
                {
                    return new ServiceReturn<BackupAgentConnectionStatus>(ServiceReturnResult.Fail, null, BackupAgentConnectionStatus.TestFailed);
                }

                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().ToString(),
                        System.Reflection.MethodBase.GetCurrentMethod().Name),
                    "Testing Vellarel Backup Agent Connection: Attempting to Communicate with Vellarel CustomAuth Service.");

                var address = string.Empty;

                // The caller's transport address becomes the server address saved for this agent,
                // so it is taken from the incoming message rather than from any argument.
                var requestMessageProperties = OperationContext.Current.IncomingMessageProperties;
                if (requestMessageProperties[RemoteEndpointMessageProperty.Name] is RemoteEndpointMessageProperty
                        endpointProperty)
                {
                    address = endpointProperty.Address;
                }
                else
                {
                    // Mono's net.tcp gives no remote endpoint; there the service listens on the loopback
                    // address only (BackupAgentServiceManager), so the caller is on this machine.
                    address = OperationContext.Current.IncomingMessageHeaders.To.Host;
                }

                // The ownership check runs before anything is saved, so a caller rejected as not
                // owning this agent cannot replace the saved token or address.
                CheckManagedBy();
                // The supplied token is the password for the callback. This proves the token is
                // accepted by the caller's service before it is stored.
                var connectionDetails = new AgentCustomAuthConnectionDetails
                {
                    ServerAddress = address,
                    Password = authenticationToken
                };

                ServiceReturn testConnectionServiceReturn = null;
                this.agentCustomAuthProxyHelper.OpenConnection(connectionDetails, agentCustomAuth =>
                {
                    testConnectionServiceReturn = agentCustomAuth.TestAgentCustomAuthConnection();
                });

                // A non-Success callback result returns Fail with TestFailed before the mutex is
                // touched, so the saved data stays as it was.
                if (testConnectionServiceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return new ServiceReturn<BackupAgentConnectionStatus>(ServiceReturnResult.Fail, null, BackupAgentConnectionStatus.TestFailed);
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "Attempting to Serialize the Backup Agent Session Token.");

                try
                {
                    using (var systemWideMutex = GetTokenMutex())
                    {
                        var isMutex = false;
                        try
                        {
                            // This is the same 20-second wait as in CheckAndUpdateBackupAgentId.
                            // On timeout the write still happens without the mutex being owned.
                            isMutex = systemWideMutex.WaitOne(new TimeSpan(0, 0, 0, 20));

                            BackupAgentTwoWaySessionData backupAgentTwoWaySessionData = null;
                            try
                            {
                                backupAgentTwoWaySessionData = serviceCredentialManagement.GetBackupAgentTwoWaySessionData();
                            }
                            catch (Exception e)
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to GET Backup Agent Two Way Session Data", e);
                            }

                            // When no session data can be read, a new record is built from
                            // scratch. Its BackupAgentId map holds only this service's entry.
                            if (backupAgentTwoWaySessionData == null)
                            {
                                backupAgentTwoWaySessionData = new BackupAgentTwoWaySessionData
                                {
                                    Address = connectionDetails.ServerAddress,
                                    AuthenticationToken = authenticationToken,
                                    BackupAgentId = new Dictionary<string, string>
                                    {
                                        { BackupAgentStartupHelper.BackupAgentServiceName,backupAgentId }
                                    }
                                };
                            }
                            else
                            {
                                // Existing data keeps the agent IDs of other services. The token
                                // and address are overwritten, and this service's entry is set or
                                // added, just as in CheckAndUpdateBackupAgentId.
                                backupAgentTwoWaySessionData.AuthenticationToken = authenticationToken;
                                backupAgentTwoWaySessionData.Address = connectionDetails.ServerAddress;
                                if (backupAgentTwoWaySessionData.BackupAgentId
                                    .ContainsKey(BackupAgentStartupHelper.BackupAgentServiceName))
                                {
                                    backupAgentTwoWaySessionData.BackupAgentId[
                                        BackupAgentStartupHelper.BackupAgentServiceName] =
                                        backupAgentId;
                                }
                                else
                                {
                                    backupAgentTwoWaySessionData.BackupAgentId.Add(
                                        BackupAgentStartupHelper.BackupAgentServiceName, backupAgentId);
                                }
                            }


                            // The agent ID is saved before the session data. If the session save
                            // then throws, the new agent ID is already on disk.
                            windowsConnectionProvider.SaveAgentId(agentId);

                            serviceCredentialManagement.SaveBackupAgentTwoWaySessionData(
                                profileFolderProvider.TokensFolderParent,
                                profileFolderProvider.BackupAgentTwoWaySessionData, backupAgentTwoWaySessionData);
                            // The reload makes later GetDefaultConnectionDetails calls return the
                            // newly saved server address and token.
                            connectionManager.Load();
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex now belongs to this thread and is released in
                            // finally. The save steps in the try block are skipped on this call,
                            // and the method still goes on to return Passed.
                            isMutex = true;
                        }
                        finally
                        {
                            try
                            {
                                if (isMutex)
                                {
                                    systemWideMutex.ReleaseMutex();
                                }
                            }
                            catch (Exception e)
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to Release Vellarel Backup Agent Token Mutex", e);
                                // Unlike in CheckAndUpdateBackupAgentId, a failed release is
                                // rethrown. The enclosing catches log it again, and the method
                                // returns Fail with status Failed.
                                throw;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), e);
                    throw;
                }

                // Reached only when the callback succeeded and no exception escaped the save
                // block.
                return new ServiceReturn<BackupAgentConnectionStatus>(ServiceReturnResult.Success, null, BackupAgentConnectionStatus.Passed);
            }
            catch (AlreadyManagedException e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "The Backup Agent Is Managed by Another Host.");
                return Response.Map<BackupAgentConnectionStatus>(ServiceReturnResult.AccessDeniedAlreadyManagedByOtherHost, e);
            }
            catch (Exception e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "Testing Vellarel Backup Agent Connection: Failed.", e);
                // Any other failure, including an exception thrown inside the callback, maps to
                // Fail with status Failed. A callback that merely returns a non-Success result
                // gets TestFailed instead.
                return new ServiceReturn<BackupAgentConnectionStatus>(ServiceReturnResult.Fail, null, BackupAgentConnectionStatus.Failed);
            }
        }

        /// <summary>
        /// One-way check with no callback to the server. It fills in the agent ID, host name and
        /// protocol version and runs the ownership check, and the status in the returned result
        /// stays TestFailed.
        /// </summary>
        public ServiceReturn<BackupAgentTestConnectionResult> TestConnection()
        {
            BackupAgentTestConnectionResult result = new BackupAgentTestConnectionResult
            {
                BackupAgentConnectionStatus = BackupAgentConnectionStatus.TestFailed,
                ProtocolVersion = protocolVersion,
            };
            try
            {
                result.AgentId = this.windowsConnectionProvider.GetAgentId();
                result.HostName = this.providerFactory.GetHyperVLocalHostEnvironmentProvider().GetHostName(null);

                CheckManagedBy();
            }
            catch (AlreadyManagedException e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "The Backup Agent Is Managed by Another Host.");
                return Response.Map<BackupAgentTestConnectionResult>(ServiceReturnResult.AccessDeniedAlreadyManagedByOtherHost, e);
            }

            return new ServiceReturn<BackupAgentTestConnectionResult>(ServiceReturnResult.Success, null, result);
        }

        #endregion

        #region WindowsCredentials

        public ServiceReturn IsAuthenticated(string sessionToken, out bool authenticated)
        {
            authenticated = true;
            return new ServiceReturn(ServiceReturnResult.Success);
        }

        /// <summary>
        /// Checks Windows credentials for local administrator rights. On success it returns the
        /// agent's authentication token from disk through the out parameter, creating and saving a
        /// new GUID token when none exists yet.
        /// </summary>
        public ServiceReturn Authenticate(string username, string password, string domain, out string authenticationToken)
        {
            authenticationToken = string.Empty;

            try
            {
                var hostConnectionResponse = windowsConnectionProvider.AuthenticateLocalAdminUsingWindowsCredentials(username, password, domain);

                // Only the Authenticated reason counts as success. Every other reason returns Fail
                // and leaves the out token empty.
                if (hostConnectionResponse.FailedHostConnectionReason == FailedHostConnectionReason.Authenticated)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Authenticated as admin successful");

                    // Unlike SetupAuthenticationToken, a read failure here is not treated as an
                    // empty token. It reaches the outer catch, and the call returns
                    // CommonException.
                    authenticationToken = windowsConnectionProvider.GetAuthenticationTokenFromDisk();
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "Authentication Token retrieved from disk");

                    if (string.IsNullOrEmpty(authenticationToken))
                    {
                        var authenticationTokenCreated = Guid.NewGuid().ToString();
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "Authentication Token is empty. Creating with a new GUID");
                        windowsConnectionProvider.SaveAuthenticationTokenToDisk(authenticationTokenCreated);

                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Authentication Token saved to disk");

                        authenticationToken = authenticationTokenCreated;
                    }

                    if (!string.IsNullOrEmpty(authenticationToken))
                    {
                        // The cached token is refreshed as well, so a token created here replaces
                        // the one cached at start-up for every caller.
                        cachedToken = authenticationToken;
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Authentication Token Cached");
                    }

                    return new ServiceReturn(ServiceReturnResult.Success);
                }

                // Only the user, domain and failure reason are logged. The password never appears
                // in the trace.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), string.Format("Could not authenticate as admin user: {0} on domain {1}. Failed Reason: {2}", username, domain, hostConnectionResponse.FailedHostConnectionReason));

                return new ServiceReturn(ServiceReturnResult.Fail);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                // The original exception is kept as the InnerException of the wrapper that carries
                // this method's error code.
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_002", exception));
            }
        }

        #endregion

        #region Version

        public ServiceReturn GetProtocolVersion(out string version)
        {
            // Returns the version given to the constructor. This call has no failure path.
            version = protocolVersion;
            return new ServiceReturn(ServiceReturnResult.Success);
        }

        public ServiceReturn GetHardwareId(out string id)
        {
            // Returns the value from SetHardwareId, which may be null if that step failed at
            // start-up.
            id = hardwareId;
            return new ServiceReturn(ServiceReturnResult.Success);
        }

        #endregion
        #region Drive Management

        /// <summary>
        /// Shares a local backup location after making sure an account exists for the share. The
        /// result tells the caller whether a credential was created during this call and should be
        /// saved.
        /// </summary>
        public ServiceReturn<ShareDetails> ShareLocation(LocalBackupLocation localBackupLocation, LannotoUser lannotoUser, bool isPrimary, bool isRestore, bool includeRootFolderName)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "ShareLocation Request Received: " + localBackupLocation);

                var operatingSystemType = providerFactory.AgentEnvironmentProvider.GetOperatingSystem();
                // When the drive-sharing component returns a credential, the incoming user is
                // replaced by a new user that carries only that credential.
                var credential = this.driveSharing.CheckAndCreateUser(lannotoUser);
                if (credential != null)
                {
                    lannotoUser = new LannotoUser()
                    {
                        Credentials = credential
                    };
                }

                // With neither a returned credential nor a supplied user there is no account to
                // share as, so an error is returned without trying the share.
                if (credential == null && lannotoUser == null)
                {
                    return Response.Map<ShareDetails>(ServiceReturnResult.CommonException, new Exception("ALTERR_BackupAgentService_001"));
                }
                else
                {
                    try
                    {
                        // The host address is an empty string when the location has no connected
                        // host. SaveCredentials is true only when CheckAndCreateUser returned a
                        // credential in this call.
                        var serviceReturn = Response.MapSuccess<ShareDetails>(this.driveSharing.ShareLocation(operatingSystemType, localBackupLocation, lannotoUser, localBackupLocation.ConnectedToHost == null ? string.Empty : localBackupLocation.ConnectedToHost.HostAddress, isPrimary, isRestore, includeRootFolderName));
                        serviceReturn.ReturnData.SaveCredentials = credential != null;
                        return serviceReturn;
                    }
                    catch (Exception exception)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Backup Agent call", exception);

                        // If the share fails after a credential was returned, FailWithData still
                        // hands that credential back with SaveCredentials set, so the caller can
                        // keep the account. Without a new credential, a plain CommonException is
                        // returned.
                        if (credential != null)
                        {
                            var serviceReturn = Response.Map<ShareDetails>(ServiceReturnResult.FailWithData, new Exception("ALTERR_BackupAgentService_001", exception));
                            serviceReturn.ReturnData = new ShareDetails(){SaveCredentials = true, SharedAsCredentials = credential};

                            return serviceReturn;
                        }

                        return Response.Map<ShareDetails>(ServiceReturnResult.CommonException, new Exception("ALTERR_BackupAgentService_001", exception));
                    }
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        System.Reflection.MethodBase.GetCurrentMethod().Name),
                    "An exception has occurred while processing the Backup Agent call", exception);
                return Response.Map<ShareDetails>(ServiceReturnResult.CommonException, new Exception("ALTERR_BackupAgentService_001", exception));
            }
        }


        #endregion
        #region Generate error report

        /// <summary>
        /// Asks the error report provider to build a report segment, passing the settings and true
        /// as its second argument. All four error report methods share one error code.
        /// </summary>
        public ServiceReturn GenerateErrorReport(string sessionToken, ReportSettings reportSettings)
        {
            try
            {
                providerFactory.ErrorReportProvider.BuildReportSegment(reportSettings, true);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_013", exception));
            }
        }

        public ServiceReturn GetErrorReportStatus(string sessionToken, out ReportDetails reportDetails)
        {
            reportDetails = new ReportDetails();
            try
            {
                // The as-cast yields null when the provider's object has another type. That null
                // replaces the pre-built empty ReportDetails and is returned with Success.
                reportDetails = providerFactory.ErrorReportProvider.ReportDetails as ReportDetails;

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_013", exception));
            }
        }

        public ServiceReturn GetNextErrorReportBytes(string sessionToken, out SegmentTransport segmentTransport)
        {
            segmentTransport = new SegmentTransport();
            try
            {
                // The same as-cast rule applies: a provider object of another type comes back as a
                // null SegmentTransport together with Success.
                segmentTransport = providerFactory.ErrorReportProvider.RetrieveSegmentBytes() as SegmentTransport;

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_013", exception));
            }
        }

        public ServiceReturn AbortErrorReport(string sessionToken)
        {
            try
            {
                // Forwards the abort to the shared error report provider. Success only means the
                // call did not throw.
                providerFactory.ErrorReportProvider.AbortErrorReport();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_013", exception));
            }
        }
        #endregion

        #region Exchange

        /// <summary>
        /// Creates an Exchange restore provider for the given database path and backup location and
        /// stores it in the shared field, replacing any previous instance for all callers.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreInitialize(string sessionToken, string edbpath, BackupLocation backupLocation)
        {
            try
            {
                exchangeRestoreProvider = new ExchangeRestoreProvider(this.authTokenManager, ExchangeRestoreProvider.EXEPATH);
                exchangeRestoreProvider.Initialize(edbpath, backupLocation);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_013", exception));
            }
        }

        /// <summary>
        /// startItem, count and the session token go to the provider unchanged. On failure the
        /// caller gets an empty list rather than null.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken, int startItem, int count, out List<ExchangePreview> exchangePreviewList, Guid exchangeSessionToken)
        {
            exchangePreviewList = new List<ExchangePreview>();
            try
            {
                // If no Exchange provider has been created yet, this line throws, and the catch
                // returns this method's error code.
                exchangePreviewList = exchangeRestoreProvider.RetrievePreviewItems(startItem, count, exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_014", exception));
            }
        }

        /// <summary>
        /// success is set only after the provider call returns without throwing, so it mirrors the
        /// Success result code for callers that read the out flag.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, string name, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                exchangeRestoreProvider.RequestPreviewItems(name, exchangeSessionToken);
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_015", exception));
            }
        }

        /// <summary>
        /// Passes the node ID to the provider. As with RequestPreviewItems, the out flag is true
        /// only when the call did not throw.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, string nodeId, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                exchangeRestoreProvider.RequestTreeSubNodes(nodeId, exchangeSessionToken);
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_016", exception));
            }
        }

        /// <summary>
        /// The acknowledgement values are passed through to the provider. newAcknowledgement reads
        /// 0, and the node list is empty, when the call fails.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, int max,
            long lastAcknowledgement, out long newAcknowledgement, out List<ExchangeTreeNode> exchangeTreeNodeList, Guid exchangeSessionToken)
        {
            exchangeTreeNodeList = new List<ExchangeTreeNode>();
            newAcknowledgement = 0;
            try
            {
                exchangeTreeNodeList = exchangeRestoreProvider.RetrieveTreeNodes(max, lastAcknowledgement,
                    out newAcknowledgement, exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_017", exception));
            }
        }

        /// <summary>
        /// Extraction to the given path goes through the shared provider. Failures are reported
        /// only through the result code and a false success flag.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, string path, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                exchangeRestoreProvider.Extract(path, exchangeSessionToken);
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_018", exception));
            }
        }

        /// <summary>
        /// On failure the caller receives a new, empty ExchangeEmail rather than null.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, ExchangeItemID path, 
            out ExchangeEmail exchangeEmail, Guid exchangeSessionToken)
        {
            exchangeEmail = new ExchangeEmail();
            try
            {
                exchangeEmail = exchangeRestoreProvider.GetFullEmail(path, exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_019", exception));
            }
        }

        /// <summary>
        /// On failure the caller receives a new, empty progress object, so the result code is the
        /// only sign that the read failed.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken, out ExchangeExtractionProgress exchangeExtractionProgress, Guid exchangeSessionToken)
        {
            exchangeExtractionProgress = new ExchangeExtractionProgress();
            try
            {
                exchangeExtractionProgress = exchangeRestoreProvider.GetExtractionProgress(exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_020", exception));
            }
        }

        /// <summary>
        /// Cancels extraction in the given session. success stays false if the provider throws or
        /// no provider exists.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                exchangeRestoreProvider.CancelExtraction(exchangeSessionToken);
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_021", exception));
            }
        }

        /// <summary>
        /// Hands the list of item IDs to the provider for the given session. Nothing is returned
        /// besides the result code.
        /// </summary>
        public ServiceReturn ExchangeQueueExtractItems(string sessionToken, List<ExchangeItemID> items, Guid exchangeSessionToken)
        {
            try
            {
                exchangeRestoreProvider.QueueExtractItems(items, exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_022", exception));
            }
        }

        /// <summary>
        /// Creates a fresh Exchange provider for a streamed session from backup storage and returns
        /// the session token that later Exchange calls pass as exchangeSessionToken. On failure the
        /// token stays Guid.Empty.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreInitializeStream(string sessionToken, string restoreAdditionalInformation, string vmSystemGuid, string backupDrivePath, DateTime timestamp, string edbLocation, bool encrypted, string password, HostType hostType, BackupLocation backupLocation, string clusterId, string customerId, out Guid exchangeSessionToken)
        {
            exchangeSessionToken = new Guid();
            try
            {
                // The realm ID comes from the serialised additional-information string. If that
                // string cannot be deserialised, this throws before the shared provider is
                // replaced.
                var realmId = RestoreAdditionalInformation.Deserialize(restoreAdditionalInformation).RealmId;
                exchangeRestoreProvider =
                    new ExchangeRestoreProvider(this.authTokenManager, ExchangeRestoreProvider.EXEPATH);
                // Only the realm ID is taken from the additional information. The other arguments
                // go to InitializeStreamV9 as received.
                exchangeRestoreProvider.InitializeStreamV9(realmId, customerId, clusterId, vmSystemGuid, timestamp, backupDrivePath, edbLocation, password, hostType, backupLocation, out exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_023", exception));
            }
        }


        public ServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, out bool success)
        {
            success = false;
            try
            {
                // Because of the null-conditional call, Reset does nothing and still reports
                // success when no provider exists.
                exchangeRestoreProvider?.Reset();
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_024", exception));
            }
        }

        public ServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, out bool success)
        {
            success = false;
            try
            {
                // Disposes the shared provider and clears the field. Every later Exchange call
                // except Reset then fails until Initialize or InitializeStream runs again.
                exchangeRestoreProvider.Dispose();
                exchangeRestoreProvider = null;
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_025", exception));
            }
        }

        /// <summary>
        /// Unlike most Exchange methods, this one takes the session token before its out parameter.
        /// On failure the node list is empty.
        /// </summary>
        public ServiceReturn GetExchangeSubfolders(string sessionToken, string nodeId, Guid exchangeSessionToken,
            out List<ExchangeTreeNode> exchangeTreeNodeList)
        {
            exchangeTreeNodeList = new List<ExchangeTreeNode>();
            try
            {
                exchangeTreeNodeList = exchangeRestoreProvider.GetSubfolders(nodeId, exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_026", exception));
            }
        }
        /// <summary>
        /// Clears the provider's extraction list for the given session.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreResetExtractionList(string sessionToken, Guid exchangeSessionToken)
        {
            try
            {
                exchangeRestoreProvider.ResetExtractList(exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_027", exception));
            }
        }

        /// <summary>
        /// The sort column and direction are passed to the provider. Only the result code reports
        /// the outcome.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreSortActiveMailList(string sessionToken, ExchangeColumn column,
            bool isAscending, Guid exchangeSessionToken)
        {
            try
            {
                exchangeRestoreProvider.SortActiveMailList(column, isAscending, exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_200", exception));
            }
        }

        /// <summary>
        /// currentMailboxCount is 0 on failure, so a true count of 0 can only be told apart from a
        /// failure by the result code.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreGetCurrentMailboxCount(string sessionToken,
            Guid exchangeSessionToken, out int currentMailboxCount)
        {
            currentMailboxCount = 0;
            try
            {
                currentMailboxCount = exchangeRestoreProvider.CurrentMailboxCount(exchangeSessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_201", exception));
            }
        }
        #endregion

        #region CommonHyperV

        /// <summary>
        /// Reports whether the local host is Azure Stack HCI, passing null and true to the
        /// provider. The bool comes back in ReturnData.
        /// </summary>
        public ServiceReturn<bool> IsAzureStackHci()
        {
            try
            {
                return Response.MapSuccess<bool>(providerFactory.GetHyperVLocalHostEnvironmentProvider().IsAzureStackHci(null, true));
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map<bool>(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_025", exception));
            }
        }

        /// <summary>
        /// Name of the local machine from the Hyper-V environment provider, or the empty string on
        /// failure.
        /// </summary>
        public ServiceReturn GetHostName(out string hostName)
        {
            hostName = string.Empty;

            try
            {
                hostName = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetHostName(null);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_025", exception));
            }
        }
        #endregion

        #region Hyper-V

        /// <summary>
        /// The cluster for the given host. hostCluster is null on failure.
        /// </summary>
        public ServiceReturn GetCluster(string sessionToken, HostBase host, out HostCluster hostCluster)
        {
            hostCluster = null;

            try
            {
                hostCluster = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetCluster(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_026", exception));
            }
        }

        /// <summary>
        /// Virtual machines on the given host. On failure the caller gets an empty list, not null.
        /// </summary>
        public ServiceReturn GetVirtualMachines(string sessionToken, HostBase host, out IEnumerable<VirtualMachine> virtualMachines)
        {
            virtualMachines = new List<VirtualMachine>();

            try
            {
                virtualMachines = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualMachines(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_027", exception));
            }
        }
        
        /// <summary>
        /// The count is 0 on failure, so an empty host and a failed query differ only in the result
        /// code.
        /// </summary>
        public ServiceReturn GetVirtualMachinesCount(string sessionToken, Host host, out int virtualMachinesCount)
        {
            virtualMachinesCount = 0;

            try
            {
                virtualMachinesCount = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualMachineCount(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_028", exception));
            }
        }
        
        /// <summary>
        /// On failure runningOnAnotherHost is false and owningHost is null. Otherwise both come
        /// straight from the provider's return value and out parameter.
        /// </summary>
        public ServiceReturn IsVirtualMachineRunningOnAnotherHost(string sessionToken, VirtualMachine virtualMachine, List<Host> hostsToCheck, out Host owningHost, out bool runningOnAnotherHost)
        {
            owningHost = null;
            runningOnAnotherHost = false;

            try
            {
                runningOnAnotherHost = providerFactory.GetHyperVLocalHostEnvironmentProvider().IsVirtualMachineOnAnotherHost(virtualMachine, hostsToCheck, out owningHost);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_029", exception));
            }
        }

        /// <summary>
        /// Lists the disks of one virtual machine. The result is an empty list on failure.
        /// </summary>
        public ServiceReturn GetVirtualDisks(string sessionToken, HostBase host, VirtualMachine virtualMachine, out IEnumerable<VirtualDisk> virtualDisks)
        {
            virtualDisks = new List<VirtualDisk>();

            try
            {
                virtualDisks = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualDisks(host, virtualMachine);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_030", exception));
            }
        }
        
        /// <summary>
        /// Lists disks by the machine's configuration file path instead of by a virtual machine
        /// object, through the same provider method name.
        /// </summary>
        public ServiceReturn GetVirtualDisksByConfigFilePath(string sessionToken, Host host, string configFilePath, out IEnumerable<VirtualDisk> virtualDisks)
        {
            virtualDisks = new List<VirtualDisk>();

            try
            {
                virtualDisks = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualDisks(host, configFilePath);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_031", exception));
            }
        }

        public ServiceReturn GetVirtualMachineState(string sessionToken, HostBase host, VirtualMachine virtualMachine, out VirtualMachineState state)
        {
            // Unknown is the state returned when the query throws, alongside CommonException.
            state = VirtualMachineState.Unknown;

            try
            {
                state = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetVirtualMachineState(host, virtualMachine);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_032", exception));
            }
        }
        
        /// <summary>
        /// exists is false on failure, so only the result code tells "not found" apart from "could
        /// not check".
        /// </summary>
        public ServiceReturn VirtualMachineExists(string sessionToken, HostBase host, VirtualMachine virtualMachine, out bool exists)
        {
            exists = false;

            try
            {
                exists = providerFactory.GetHyperVLocalHostEnvironmentProvider().VirtualMachineExists(host, virtualMachine);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_033", exception));
            }
        }

        /// <summary>
        /// Asks the provider to move the machine to newState. Success only means the provider did
        /// not throw.
        /// </summary>
        public ServiceReturn ChangeVirtualMachineState(string sessionToken, HostBase host, VirtualMachine virtualMachine, VirtualMachineState newState)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().ChangeVirtualMachineState(host, virtualMachine, newState);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_034", exception));
            }
        }

        /// <summary>
        /// Calls the provider's ShutDownVirtualMachine. It takes a HostBase, unlike the graceful
        /// variant below, which takes a Host.
        /// </summary>
        public ServiceReturn ShutdownVirtualMachine(string sessionToken, HostBase host, VirtualMachine virtualMachine)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().ShutDownVirtualMachine(host, virtualMachine);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_035", exception));
            }
        }

        /// <summary>
        /// Calls the provider's GracefullyShutDownVirtualMachine and returns its own error code on
        /// failure.
        /// </summary>
        public ServiceReturn GracefullyShutdownVirtualMachine(string sessionToken, Host host, VirtualMachine virtualMachine)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().GracefullyShutDownVirtualMachine(host, virtualMachine);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_038", exception));
            }
        }

        /// <summary>
        /// Deletes the machine through the provider. Success only means no exception was thrown.
        /// </summary>
        public ServiceReturn DeleteVirtualMachine(string sessionToken, HostBase host, VirtualMachine virtualMachine)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().DeleteVirtualMachine(host, virtualMachine);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_036", exception));
            }
        }

        #endregion

        #region Shared Location

        /// <summary>
        /// Unlike the other host environment calls here, this one forwards sessionToken to the
        /// provider, together with the address, port and credential. host is null on failure.
        /// </summary>
        public ServiceReturn GetHost(string sessionToken, string hostAddress, string hostPort, UserAccountCredential credential, out Host host)
        {
            host = null;

            try
            {
                host = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetHost(hostAddress, hostPort, credential, sessionToken, null);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_037", exception));
            }
        }

        #region Share Name

        /// <summary>
        /// shareNames is null on failure rather than an empty dictionary.
        /// </summary>
        public ServiceReturn GetShareNames(string sessionToken, Host host, out Dictionary<string, string> shareNames)
        {
            shareNames = null;

            try
            {
                shareNames = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetShareNames(host);
                

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_039", exception));
            }
        }

        #endregion

        /// <summary>
        /// Removes a share by name on the given host.
        /// </summary>
        public ServiceReturn DeleteShare(string sessionToken, Host host, string shareName)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().DeleteShare(host, shareName);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_042", exception));
            }
        }
        
        /// <summary>
        /// Removes the share that belongs to a local backup location on the given host.
        /// </summary>
        public ServiceReturn DeleteDriveShare(string sessionToken, Host host, LocalBackupLocation location)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().DeleteDriveShare(host, location);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_043", exception));
            }
        }

        #endregion

        #region Location Management

        /// <summary>
        /// drives is null on failure. The list comes from the provider's GetLocalLocationList for
        /// the given host.
        /// </summary>
        public ServiceReturn GetDriveList(string sessionToken, HostBase host, out List<LocalBackupLocation> drives, bool ignoreHiddenOrSystem = true)
        {
            drives = null;

            try
            {
                drives = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetLocalLocationList(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_044", exception));
            }
        }

        /// <summary>
        /// locationStatus is null on failure, whereas the network and server variants below return
        /// empty objects.
        /// </summary>
        public ServiceReturn GetLocationStatus(string sessionToken, HostBase host, BackupLocation backupLocation, out BackupLocationStatus locationStatus)
        {
            locationStatus = null;

            try
            {
                locationStatus = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetLocationStatus(host, backupLocation);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_045", exception));
            }
        }

        /// <summary>
        /// On failure the caller receives a new, empty NetworkLocationStatus.
        /// </summary>
        public ServiceReturn GetNetworkLocationStatus(string sessionToken, HostBase host, NetworkBackupLocation networkLocation, out NetworkLocationStatus networkLocationStatus)
        {
            networkLocationStatus = new NetworkLocationStatus();

            try
            {
                networkLocationStatus = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetNetworkLocationStatus(host, networkLocation);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_046", exception));
            }
        }

        /// <summary>
        /// On failure the caller receives a new, empty ServerLocationStatus.
        /// </summary>
        public ServiceReturn GetServerLocationStatus(string sessionToken, HostBase host, ServerBackupLocation serverLocation, out ServerLocationStatus serverLocationStatus)
        {
            serverLocationStatus = new ServerLocationStatus();

            try
            {
                serverLocationStatus = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetServerLocationStatus(host, serverLocation);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_047", exception));
            }
        }

        /// <summary>
        /// The test passes when the provider returns without throwing. Any exception becomes this
        /// method's error code.
        /// </summary>
        public ServiceReturn TestNetworkLocationConnection(string sessionToken, Host host, NetworkBackupLocation networkBackupLocation)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().TestNetworkLocationConnection(host, networkBackupLocation);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_048", exception));
            }
        }

        /// <summary>
        /// Same pattern as the network test: no exception means Success.
        /// </summary>
        public ServiceReturn TestServerLocationConnection(string sessionToken, Host host, ServerBackupLocation serverBackupLocation)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().TestServerLocationConnection(host, serverBackupLocation);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_049", exception));
            }
        }

        #endregion Location Management

        #region Location Status

        public ServiceReturn CheckAutomountStatus(string sessionToken, HostBase host, out AutomountStatus status)
        {
            // Enabled is the value returned when the check throws. The CommonException result, not
            // the status, signals the failure.
            status = AutomountStatus.Enabled;

            try
            {
                status = providerFactory.GetHyperVLocalHostEnvironmentProvider().CheckAutomountStatus(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_050", exception));
            }
        }

        /// <summary>
        /// merged is false on failure, the same value as a real "not merged".
        /// </summary>
        public ServiceReturn CheckSnapshotMergeStatus(string sessionToken, HostBase host, VirtualMachineBase virtualMachine, out bool merged)
        {
            merged = false;

            try
            {
                merged = providerFactory.GetHyperVLocalHostEnvironmentProvider().CheckSnapshotMergeStatus(host, virtualMachine);
                return Response.Map(ServiceReturnResult.Success);

            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_051", exception));
            }
        }

        /// <summary>
        /// enabled is false on failure, so callers must read the result code before trusting false.
        /// </summary>
        public ServiceReturn IsIncrementalBackupEnabled(string sessionToken, HostBase host, VirtualMachineBase virtualMachine, out bool enabled)
        {
            enabled = false;

            try
            {
                enabled = providerFactory.GetHyperVLocalHostEnvironmentProvider().IsIncrementalBackupEnabled(host, virtualMachine);
                return Response.Map(ServiceReturnResult.Success);

            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_052", exception));
            }
        }

        /// <summary>
        /// mapped is false on failure and otherwise comes from the provider's check of the drive
        /// letter.
        /// </summary>
        public ServiceReturn CheckForMappedDriveRestoreLocation(string sessionToken, HostBase host, string driveLetter, out bool mapped)
        {
            mapped = false;

            try
            {
                mapped = providerFactory.GetHyperVLocalHostEnvironmentProvider().CheckForMappedDriveRestoreLocation(host, driveLetter);
                return Response.Map(ServiceReturnResult.Success);

            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_053", exception));
            }
        }

        /// <summary>
        /// The list holds files the provider found missing. On failure it is empty, which would
        /// otherwise read as "all present", so the result code must be checked.
        /// </summary>
        public ServiceReturn CheckFileExistStatus(string sessionToken, HostBase host, IEnumerable<string> files, out List<string> nonExistingFiles)
        {
            nonExistingFiles = new List<string>();

            try
            {
                nonExistingFiles = providerFactory.GetHyperVLocalHostEnvironmentProvider().CheckFileExistStatus(host, files);
                return Response.Map(ServiceReturnResult.Success);

            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_054", exception));
            }
        }

        /// <summary>
        /// exists is false on failure, the same as a real "not found".
        /// </summary>
        public ServiceReturn FileExists(string sessionToken, Host host, string fileLocation, out bool exists)
        {
            exists = false;

            try
            {
                exists = providerFactory.GetHyperVLocalHostEnvironmentProvider().FileExists(host, fileLocation);
                    
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_055", exception));
            }
        }

        /// <summary>
        /// Same pattern as FileExists, but for folders and with its own error code.
        /// </summary>
        public ServiceReturn FolderExists(string sessionToken, HostBase host, string folderLocation, out bool exists)
        {
            exists = false;

            try
            {
                exists = providerFactory.GetHyperVLocalHostEnvironmentProvider().FolderExists(host, folderLocation);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_204", exception));
            }
        }

        /// <summary>
        /// allowedFileExtensions goes to the provider unchanged. The list is empty on failure.
        /// </summary>
        public ServiceReturn GetFileList(string sessionToken, Host host, string path, List<string> allowedFileExtensions, out List<LannotoFileInfo> foundFiles)
        {
            foundFiles = new List<LannotoFileInfo>();

            try
            {
                foundFiles = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetFileList(host, path, allowedFileExtensions);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_056", exception));
            }
        }

        /// <summary>
        /// Recursive search in folder for filePattern, done by the provider. The list is empty on
        /// failure.
        /// </summary>
        public ServiceReturn GetFilePatternRecursive(string sessionToken, Host host, string folder, string filePattern, out List<string> foundFiles)
        {
            foundFiles = new List<string>();

            try
            {
                foundFiles = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetFilePatternRecursive(host, folder, filePattern);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_206", exception));
            }
        }

        /// <summary>
        /// Deletes every listed file through the provider. A throw partway through is reported as
        /// one error code.
        /// </summary>
        public ServiceReturn DeleteFiles(string sessionToken, HostBase host, List<string> fileLocations)
        {
            try
            {
                providerFactory.GetHyperVLocalHostEnvironmentProvider().DeleteFiles(host, fileLocations);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_197", exception));
            }
        }

        /// <summary>
        /// Creates a folder under parentPath. A false return from the provider yields a different
        /// error code than a thrown exception, and invalidFolderName and folderAlreadyExists still
        /// carry the provider's values so the caller can see why.
        /// </summary>
        public ServiceReturn CreateNewDirectory(string sessionToken, HostBase host, string parentPath, string folderName, out string newFolderPath, out bool invalidFolderName, out bool folderAlreadyExists)
        {
            newFolderPath = "";
            invalidFolderName = false;
            folderAlreadyExists = false;

            try
            {
                if (!providerFactory.GetHyperVLocalHostEnvironmentProvider().CreateNewDirectory(host, parentPath, folderName, out newFolderPath, out invalidFolderName, out folderAlreadyExists))
                {
                    return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_182"));
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_057", exception));
            }
        }

        #endregion Location Status
        #region SubDirectories

        /// <summary>
        /// ignoreHiddenOrSystem is forwarded to the provider here. The list is empty on failure.
        /// </summary>
        public ServiceReturn GetSubDirectories(string sessionToken, HostBase host, string directoryPath, bool ignoreHiddenOrSystem, out List<LannotoDirectoryInfo> subDirectories)
        {
            subDirectories = new List<LannotoDirectoryInfo>();

            try
            {
                subDirectories = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetSubDirectories(host, directoryPath, ignoreHiddenOrSystem);
                    
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_058", exception));
            }
        }

        #endregion SubDirectories

        #region OsDetails

        public ServiceReturn GetOperatingSystem(string sessionToken, HostBase host, out HostOperatingSystemType operatingSystemType)
        {
            // Microsoft is the type returned when the query throws, alongside CommonException.
            operatingSystemType = HostOperatingSystemType.Microsoft;

            try
            {
                operatingSystemType = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetOperatingSystem(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_059", exception));
            }
        }

        /// <summary>
        /// The tuple holds product name, current build and edition. It is three empty strings on
        /// failure.
        /// </summary>
        public ServiceReturn GetOsVersion(string sessionToken, HostBase host, out (string ProductName, string CurrentBuild, string Edition) envInfo)
        {
            envInfo = (string.Empty, string.Empty, string.Empty);

            try
            {
                envInfo = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetOsVersion(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_059", exception));
            }
        }

        /// <summary>
        /// configurationVersion is null on failure.
        /// </summary>
        public ServiceReturn GetMaxConfigurationSupportedVersion(string sessionToken, HostBase host, out string configurationVersion)
        {
            configurationVersion = null;

            try
            {
                configurationVersion = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetMaxConfigurationSupportedVersion(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_059", exception));
            }
        }

        #endregion	OsDetails

        /// <summary>
        /// Passes the allow-operation responses to the client's local cache list, reached through
        /// the provider factory's GetVmbAllowOperationClient property.
        /// </summary>
        public ServiceReturn AddHostAllowedToCacheList(string sessionToken, IList<VmbAllowOperationResponse> vmbAllowOperationResponses)
        {
            try
            {
                providerFactory.GetVmbAllowOperationClient.AddLocalHostAllowedToCacheList(vmbAllowOperationResponses);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_059", exception));
            }
        }

        public ServiceReturn GetNumberOfCores(string sessionToken, Lannoto.Vmb.SharedContracts.Data.Config.Host host, out int numberOfCores)
        {
            // -1 marks "unknown" when the provider throws, since a real core count is never
            // negative.
            numberOfCores = -1;

            try
            {
                numberOfCores = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetNumberOfCores(host);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_060", exception));
            }
        }

        /// <summary>
        /// The existing summaries and cluster hosts go to the provider, which returns the new
        /// summaries. The result is null on failure.
        /// </summary>
        public ServiceReturn GetInfrastructure(string sessionToken, Lannoto.Vmb.SharedContracts.Data.Config.HostBase hostToQuery, List<Lannoto.Vmb.SharedContracts.Data.Config.HostBase> hostsInCluster, List<InfrastructureSummary> existingInfrastructureSummaries, out List<InfrastructureSummary> newInfrastructureSummaries)
        {
            newInfrastructureSummaries = null;

            try
            {
                newInfrastructureSummaries = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetInfrastructure(hostToQuery, hostsInCluster, existingInfrastructureSummaries);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_202", exception));
            }
        }

        /// <summary>
        /// Asks the provider for one open port between startRange and endRange, optionally
        /// randomised. openPort is 0 on failure.
        /// </summary>
        public ServiceReturn GetOpenPort(string sessionToken, Lannoto.Vmb.SharedContracts.Data.Config.Host hostToQuery,
            int startRange, int endRange, bool randomize, out int openPort)
        {
            openPort = 0;
            try
            {
                openPort = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetOpenPort(hostToQuery, startRange,
                    endRange, randomize);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(),
                        System.Reflection.MethodBase.GetCurrentMethod().Name),
                    "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_202", exception));
            }
        }

        /// <summary>
        /// Asks for every open port in the range. The list is empty on failure.
        /// </summary>
        public ServiceReturn GetOpenPorts(string sessionToken, Lannoto.Vmb.SharedContracts.Data.Config.HostBase hostToQuery, int startRange, int endRange, out List<int> openPorts)
        {
            openPorts = new List<int>();

            try
            {
                openPorts = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetOpenPorts(hostToQuery, startRange, endRange);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_202", exception));
            }
        }

        /// <summary>
        /// On failure the caller receives a new, empty HostExternalIdentifier.
        /// </summary>
        public ServiceReturn GetHostExternalIdentifier(string sessionToken, Lannoto.Vmb.SharedContracts.Data.Config.HostBase hostToQuery, out HostExternalIdentifier hostExternalIdentifier)
        {
            hostExternalIdentifier = new HostExternalIdentifier();

            try
            {
                hostExternalIdentifier = providerFactory.GetHyperVLocalHostEnvironmentProvider()
                    .GetHostExternalIdentifier(hostToQuery);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_202", exception));
            }
        }

        #region Instant Boot

        /// <summary>
        /// Asks the instant-boot provider for free iSCSI target ports within portRange. openPorts
        /// is null on failure.
        /// </summary>
        public ServiceReturn InstantBootGetOpenIscsiTargetPorts(string sessionToken,
            InstantBootParameters instantBootParameters, int[] portRange, out int[] openPorts)
        {
            openPorts = null;
            try
            {
                openPorts = instantBootSessionProvider.GetFreeIscsiTargetPorts(instantBootParameters, portRange);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_209", exception));
            }
        }

        /// <summary>
        /// Starts an instant-boot session and returns the session ID that every later instant-boot
        /// call passes back. The provider receives the store service details from the local
        /// configuration and the caller's address.
        /// </summary>
        public ServiceReturn InstantBootStartSession(string sessionToken, InstantBootParameters instantBootParameters, out string instantBootSessionId)
        {
            instantBootSessionId = string.Empty;
            try
            {
                var remoteAddress = ""; 
                // The caller's address stays empty when the transport supplies no remote endpoint
                // property.
                if (OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] is RemoteEndpointMessageProperty requestEndpoint) { 
                    remoteAddress = requestEndpoint.Address; 
                } 

                SblStoreServiceDetails storeServiceDetails;
                // The store configuration is read fresh from the database for each session start,
                // so recent configuration loads are reflected.
                using (var configContext = databaseProvider.DbContext.Object)
                {
                    using (var unitOfWork = configContext.CreateUnitOfWork(true))
                    {
                        storeServiceDetails = unitOfWork.StoreConfig.Get();
                    }
                }

                instantBootSessionId = instantBootSessionProvider.StartSession(instantBootParameters,storeServiceDetails, remoteAddress);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_209", exception));
            }
        }

        public ServiceReturn InstantBootStartVm(string sessionToken, string instantBootSessionId)
        {
            try
            {
                // The session ID must come from InstantBootStartSession. An unknown ID is reported
                // as a failure through this method's error code.
                instantBootSessionProvider.StartVm(instantBootSessionId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_210", exception));
            }
        }

        public ServiceReturn InstantBootMakeLiveVm(string sessionToken, string instantBootSessionId)
        {
            try
            {
                // Acts on the session created by InstantBootStartSession. Success only means the
                // provider did not throw.
                instantBootSessionProvider.MakeLiveVm(instantBootSessionId);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_211", exception));
            }
        }

        public ServiceReturn InstantBootShutdownVm(string sessionToken,
            string instantBootSessionId, out bool success)
        {
            success = false;
            try
            {
                // success is the provider's own result. It stays false when the provider throws.
                success = instantBootSessionProvider.ShutdownVm(instantBootSessionId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_211", exception));
            }
        }

        public ServiceReturn InstantBootWaitForPowerOffVm(string sessionToken,
            string instantBootSessionId)
        {
            try
            {
                // Blocks until the provider's wait returns, so the call lasts as long as the
                // machine takes to power off.
                instantBootSessionProvider.WaitForPowerOffVm(instantBootSessionId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_211", exception));
            }
        }

        /// <summary>
        /// Like InstantBootEndSession, this takes no session token, only the instant-boot session
        /// ID.
        /// </summary>
        public ServiceReturn InstantBootDiscardVm(string instantBootSessionId)
        {
            try
            {
                instantBootSessionProvider.DiscardVm(instantBootSessionId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_212", exception));
            }
        }

        public ServiceReturn InstantBootGetSessionData(string sessionToken, string instantBootSessionId, out InstantBootData instantBootData)
        {
            // The status starts as Undefined, and a successful lookup overwrites it and the error
            // message with the session's current values.
            instantBootData = new InstantBootData { InstantBootStatus = InstantBootStatus.Undefined };
            try
            {
                var instantBootSessionInfo = instantBootSessionProvider.GetSessionDetails(instantBootSessionId);

                instantBootData.InstantBootStatus = instantBootSessionInfo.InstantBootStatus;
                instantBootData.ErrorMessage = instantBootSessionInfo.ErrorMessage;
                
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (KeyNotFoundException knfException)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(GetType().ToString(),
                        System.Reflection.MethodBase.GetCurrentMethod().Name),
                    $"Session id {instantBootSessionId} not found in memory", knfException);
                // An unknown session ID is reported as Disconnected with Success rather than as an
                // error, so a caller polling status receives a terminal state.
                instantBootData.InstantBootStatus = InstantBootStatus.Disconnected;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_216", exception));
            }
        }

        public ServiceReturn InstantBootEndSession(string instantBootSessionId)
        {
            try
            {
                // Ends the session in the provider. Its ID is not valid for later calls unless the
                // provider keeps it.
                instantBootSessionProvider.EndSession(instantBootSessionId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_214", exception));
            }
        }

        public ServiceReturn InstantBootCleanup(string sessionToken, OpenIscsiPortsInfo info, out OpenIscsiPortsInfo removed)
        {
            removed = null;
            try
            {
                // Calls CleanupISCSI on the object returned by HyperVBootFromBackupIscsiCheck.
                // removed reports what the cleanup took away and is null on failure.
                providerFactory.HyperVBootFromBackupIscsiCheck().CleanupISCSI(info, out removed);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_214", exception));
            }
        }
        
        public ServiceReturn InstantBootSetStatus(string sessionToken, string instantBootSessionId, InstantBootStatus instantBootStatus, ErrorMessage errorMessage)
        {
            try
            {
                // Lets the caller push a status and error message into the provider's record for
                // the session, which InstantBootGetSessionData later reads back.
                instantBootSessionProvider.SetStatus(instantBootSessionId, instantBootStatus,errorMessage);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_214", exception));
            }
        }

        public ServiceReturn InstantBootIsRetryable(string sessionToken, string instantBootSessionId, out bool isRetryable)
        {
            isRetryable = false;
            try
            {
                // isRetryable is false on failure, the same as a real "not retryable".
                isRetryable = instantBootSessionProvider.IsRetryable(instantBootSessionId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_214", exception));
            }
        }

        public ServiceReturn InstantBootCleanupForRetry(string sessionToken, string instantBootSessionId)
        {
            try
            {
                // Asks the provider to prepare the session for another attempt. Calling it only
                // when InstantBootIsRetryable returned true is up to the caller.
                instantBootSessionProvider.CleanupForRetry(instantBootSessionId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occured while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException,
                    new Exception("ALTERR_SUBAGENTSERVICE_214", exception));
            }
        }
        #endregion


        #region FileBrowse

        /// <summary>
        /// Lists the virtual disk paths in a backup for the given machine and time. A temporary
        /// auth token is registered for the duration of the call and removed in finally.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListVirtualDisksV7(string sessionToken, BackupLocation restoreFromLocation,
            string restoreAdditionalInformation, string path, DateTime timestamp, string password, bool encrypted,
            out List<VirtualDiskInfo> virtualDisks, HostType hostType, string customerId, string clusterId, string vmSystemId)
        {
            virtualDisks = new List<VirtualDiskInfo>();

            ServiceAuthDetails serviceAuthDetails = null;
            try
            {
                // The token is made of two new GUIDs. It is assigned to serviceAuthDetails only
                // after AddToken succeeds, so finally removes only a token that was actually
                // added.
                var authTokenToAdd = new ServiceAuthDetails(Guid.NewGuid(), Guid.NewGuid().ToString());
                authTokenManager.AddToken(authTokenToAdd);
                serviceAuthDetails = authTokenToAdd;

                // The backup location is prepared in the pool manager before any store access
                // below.
                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(restoreFromLocation);

                var realmId = RestoreAdditionalInformation.Deserialize(restoreAdditionalInformation).RealmId;
                // The temporary folder provider is disposed when the block ends, whether listing
                // succeeds or throws.
                using (providerFactory.GetIDisposableTempFolderProvider(logProvider, "", ""))
                {
                    // The key is built from the password, a fixed pepper constant and a numeric
                    // parameter. When encrypted is false the provider receives null and no key is
                    // built.
                    var encryption = encrypted ? EncryptionKey.Create(EncryptionAlgorithm.Strongest, password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000) : null;

                    SblStoreServiceDetails sblStoreServiceDetails;
                    using (var configContext = databaseProvider.DbContext.Object)
                    {
                        using (var unitOfWork = configContext.CreateUnitOfWork(true))
                        {
                            // The store service address is read from configuration for each call
                            // and passed to the listing as its address argument.
                            sblStoreServiceDetails = unitOfWork.StoreConfig.Get();
                        }
                    }

                    var paths = fileLevelRestoreProvider.ListVirtualDisks(restoreFromLocation, realmId,
                        sblStoreServiceDetails.Address, customerId, clusterId, vmSystemId, timestamp, encryption, hostType, serviceAuthDetails, null);

                    // Each path becomes a VirtualDiskInfo with id 0. The path string is the only
                    // identifying field, and disks listed here are later opened by path.
                    virtualDisks.AddRange(paths.Select(disk => new VirtualDiskInfo { VirtualDiskid = 0, VirtualDiskPath = disk }));
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_061", exception));
            }
            finally
            {
                if (serviceAuthDetails != null)
                {
                    // A failure to remove the token is logged and absorbed, so it never replaces
                    // the result already chosen in try or catch.
                    try
                    {
                        authTokenManager.RemoveToken(serviceAuthDetails);
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to remove token", e);
                    }
                }
            }
        }

        /// <summary>
        /// Opens one virtual disk from a backup and returns the ID that the partition, file and
        /// extract calls below expect. It uses the same temporary token, prepared location and
        /// temporary folder as the listing call.
        /// </summary>
        public ServiceReturn ItemLevelRestoreOpenVirtualDiskV7(string sessionToken,
            BackupLocation restoreFromLocation,
            string restoreAdditionalInformation, string path, DateTime timestamp, string password, string directory,
            bool encrypted, out string openedVirtualDiskid, HostType hostType, string customerId, string clusterId,
            string vmSystemId)
        {
            openedVirtualDiskid = null;
            ServiceAuthDetails serviceAuthDetails = null;
            try
            {
                var authTokenToAdd = new ServiceAuthDetails(Guid.NewGuid(), Guid.NewGuid().ToString());
                authTokenManager.AddToken(authTokenToAdd);
                serviceAuthDetails = authTokenToAdd;

                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(restoreFromLocation);
                
                using (providerFactory.GetIDisposableTempFolderProvider(logProvider, "", ""))
                {
                    // Built the same way as in the listing method, so the same password produces
                    // the same key for both calls.
                    var encryption = encrypted ? EncryptionKey.Create(
                        EncryptionAlgorithm.Strongest,
                        password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000) : null;

                    var realmId = RestoreAdditionalInformation.Deserialize(restoreAdditionalInformation).RealmId;
                    // The provider returns the opened disk ID, which is null on failure. The extra
                    // true argument goes to the provider as given.
                    openedVirtualDiskid = fileLevelRestoreProvider.OpenVirtualDisk(restoreFromLocation, realmId,
                        customerId, clusterId, vmSystemId, timestamp, path, encryption, hostType, serviceAuthDetails, true, null);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_062", exception));
            }
            finally
            {
                if (serviceAuthDetails != null)
                {
                    try
                    {
                        authTokenManager.RemoveToken(serviceAuthDetails);
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to remove token", e);
                    }
                }
            }
        }

        public ServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, string virtualDiskId, out bool isClosed)
        {
            isClosed = false;

            try
            {
                // Closes the disk opened by ItemLevelRestoreOpenVirtualDiskV7. isClosed is the
                // provider's result and false on failure.
                isClosed = fileLevelRestoreProvider.CloseVirtualDisk(virtualDiskId);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_063", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreListValidPartitions(string sessionToken, string virtualDiskId, out List<PartitionInfo> partitions)
        {
            partitions = new List<PartitionInfo>();

            try
            {
                var partitionIds = fileLevelRestoreProvider.ListValidPartitions(virtualDiskId);

                // Each partition ID becomes a PartitionInfo carrying only that ID, which is the
                // number ItemLevelRestoreOpenPartition expects.
                partitions.AddRange(partitionIds.Select(partitionId => new PartitionInfo { PartitionId = partitionId }));
                    
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_064", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreOpenPartition(string sessionToken, string virtualDiskId, int partitionNumber,
            out FileLevelRestoreOpenPartitionResult isOpened)
        {
            // GeneralError is the result returned when the provider throws. Otherwise the
            // provider's own result code is passed back.
            isOpened = FileLevelRestoreOpenPartitionResult.GeneralError;

            try
            {
                isOpened = fileLevelRestoreProvider.OpenPartition(virtualDiskId, partitionNumber);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_065", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreClosePartition(string sessionToken, string virtualDiskId, int partitionNumber, out bool isClosed)
        {
            isClosed = false;

            try
            {
                // Closes a partition previously opened with ItemLevelRestoreOpenPartition.
                isClosed = fileLevelRestoreProvider.ClosePartition(virtualDiskId, partitionNumber);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_066", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreListFiles(string sessionToken, string virtualDiskId, string directoryPath,
            out List<FileInfo> files)
        {
            files = new List<FileInfo>();

            try
            {
                var fileNames = fileLevelRestoreProvider.ListFiles(virtualDiskId, directoryPath);

                // Each returned name is wrapped as a FileInfo with only Filename set. The list is
                // empty on failure.
                files.AddRange(fileNames.Select(fileName => new FileInfo { Filename = fileName }));
                    
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_067", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreListDirectories(string sessionToken, string virtualDiskId,
            string directoryPath, out List<DirectoryInfo> subDirectories)
        {
            subDirectories = new List<DirectoryInfo>();

            try
            {
                var directories = fileLevelRestoreProvider.ListDirectories(virtualDiskId, directoryPath);

                // Each returned name is wrapped as a DirectoryInfo with only DirectoryName set.
                subDirectories.AddRange(directories.Select(directory => new DirectoryInfo { DirectoryName = directory }));

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_068", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken, string virtualDiskId, string directoryPath,
            out bool success)
        {
            success = false;
            try
            {
                // Only the provider's boolean is returned here. The listing itself is not returned
                // by this call.
                success = fileLevelRestoreProvider.ListFilesAsync(virtualDiskId, directoryPath);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_069", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken, string virtualDiskId, string directoryPath,
            out bool success)
        {
            success = false;

            try
            {
                // Directory counterpart of ItemLevelRestoreListFilesAsync, with the same
                // boolean-only result.
                success = fileLevelRestoreProvider.ListDirectoriesAsync(virtualDiskId, directoryPath);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_070", exception));
            }
        }

        #endregion

        #region Restore

        public ServiceReturn ItemLevelRestoreExtractFiles(string sessionToken, string virtualDiskId, string[] paths, string destinationPath, out bool success)
        {
            success = false;

            try
            {
                // Extracts the listed paths from the opened disk to destinationPath. success is
                // the provider's result.
                success = fileLevelRestoreProvider.ExtractFiles(virtualDiskId, paths, destinationPath);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_071", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreExtractDirectory(string sessionToken, string virtualDiskId, string path, string destinationPath, out bool success)
        {
            success = false;

            try
            {
                // Extracts one directory tree from the opened disk to destinationPath.
                success = fileLevelRestoreProvider.ExtractDirectory(virtualDiskId, path, destinationPath);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_072", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreEndOperation(string sessionToken, string virtualDiskId, out bool success)
        {
            success = false;

            try
            {
                // Ends the current operation on the disk. success is false when the provider
                // throws.
                success = fileLevelRestoreProvider.EndOperation(virtualDiskId);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_073", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreGetResults(string sessionToken, string virtualDiskId, out FileLevelRestoreResult ilrRes)
        {
            ilrRes = null;

            try
            {
                var res = fileLevelRestoreProvider.GetResults(virtualDiskId);
                // The provider's result is copied field by field into a new
                // FileLevelRestoreResult, so only these six fields reach the caller.
                ilrRes = new FileLevelRestoreResult
                {
                    Completed = res.Completed,
                    CurrentProgress = res.CurrentProgress,
                    EndOfResult = res.EndOfResult,
                    ErrorMessage = res.ErrorMessage,
                    MaxProgress = res.MaxProgress,
                    Result = res.Result
                };

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_074", exception));
            }
        }

        /// <summary>
        /// Applies a sorted set of path rules, each a name with a true or false flag, to the opened
        /// disk, writing to dest with optional network share credentials. It takes no session
        /// token.
        /// </summary>
        public ServiceReturn ItemLevelRestoreExtractRuleset(string virtualDiskId, SortedList<string, bool> ruleset,
            string dest, string uncDomain, string uncUsername, string uncPassword, out bool success)
        {
            success = false;

            try
            {
                success = fileLevelRestoreProvider.ExtractRuleset(virtualDiskId, ruleset, dest, uncDomain, uncUsername,
                    uncPassword);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_075", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreGetFileStream(string sessionToken, string virtualDiskId, string path,
            out FileLevelRestoreFileStream stream)
        {
            stream = new FileLevelRestoreFileStream();

            try
            {
                // The stream object exists even on failure. Only its FileStream property stays
                // unset when the provider throws.
                stream.FileStream = fileLevelRestoreProvider.GetFileStream(virtualDiskId, path);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_076", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreDisposeFilesystem(string sessionToken, string virtualDiskId, out bool success)
        {
            success = false;

            try
            {
                // Releases the file stream held for the disk through the provider's
                // DisposeFileStream.
                success = fileLevelRestoreProvider.DisposeFileStream(virtualDiskId);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_077", exception));
            }
        }

        public ServiceReturn ItemLevelRestoreSkip(string sessionToken, string virtualDiskId, out bool success)
        {
            success = false;

            try
            {
                // Asks the provider to skip on the given disk. success is false when the provider
                // throws.
                success = fileLevelRestoreProvider.Skip(virtualDiskId);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "An exception has occurred while processing the Sub Agent call", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_078", exception));
            }
        }

        #endregion

        #region JobManagement

        /// <summary>
        /// Queues a job received from the managing server. If the local configuration holds no
        /// Hyper-V host IDs, it first downloads and loads the configuration synchronously, so the
        /// job never runs against empty configuration.
        /// </summary>
        public ServiceReturn AddJob(Job job)
        {
            try
            {
                bool isConfigMissing;
                using (var dbContext = databaseProvider.DbContext)
                {
                    using (var unitOfWork = dbContext.Object.CreateUnitOfWork(true))
                    {
                        // Having no Hyper-V host IDs at all is the sign that no configuration has
                        // been loaded yet.
                        isConfigMissing = !unitOfWork.Hosts.GetHostIdsOnly(HostType.HyperV, false, false).Any();
                    }
                }

                if (isConfigMissing)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), $"Backup Agent Received Job ID {job.ID} of type {job.JobType.OperationType} but config wasn't yet loaded asking for update");
                    // The loader is invoked inline with a null argument, so AddJob blocks until
                    // the sync finishes. If the sync throws, the job is not queued and the call
                    // returns an error.
                    ConfigDownloadHelper.GetConfigLoader(logProvider, agentCustomAuthProxyHelper, databaseProvider, jobScheduler, connectionManager).Invoke(null);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), $"Backup Agent Received Job ID {job.ID} of type {job.JobType.OperationType} Sync Done");
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), $"Backup Agent Received Job ID {job.ID} of type {job.JobType.OperationType}");
                // The single job is wrapped in a one-item list for AddJobs.
                this.jobManager.AddJobs(new List<Job>() { job });

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "AddJob Called", exception);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_BACKUPAGENTSERVICE_001", exception));
            }
        }

        public ServiceReturn AbortJob(string jobId)
        {
            try
            {
                // Forwards the abort for the given job ID to the job manager.
                this.jobManager.Abort(jobId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),System.Reflection.MethodBase.GetCurrentMethod().Name), "AddJob Called", exception);
                // The job ID is appended to the error code after the same separator the other
                // parameterised codes use.
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_BACKUPAGENTSERVICE_002|^|"+jobId, exception));
            }
        }
        #endregion

        #region Instant Restore

        /// <summary>
        /// Finds restorable backups at a location. A local location must be attached to a host that
        /// this same agent manages, and only virtual machine entities are supported. The lookup
        /// gets one hour before it is cancelled.
        /// </summary>
        public ServiceReturn GetRestoreDetails(string sessionToken, BackupLocation backupLocation, RestoreDetailsRequest restoreDetailsRequest,
            out EntityRestoreDetails[] restoreDetails)
        {
            restoreDetails = null;

            // Only local locations need the host check. Network and server locations go straight
            // to the entity-type check below.
            if (backupLocation.LocationType == LocationType.Local)
            {
                var localBackupLocation = (LocalBackupLocation)backupLocation;

                // A local location without a connected host cannot be checked for ownership, so it
                // is rejected.
                if (localBackupLocation.ConnectedToHost == null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Backup location not connected to host");

                    return Response.Map(ServiceReturnResult.CommonException,
                        new Exception("ALTERR_SUBAGENTSERVICE_081"));
                }

                // Takes the backup agent ID from the saved default connection and compares it with
                // the host's ManagedByBackupAgentId.
                var agentCustomAuthConnectionDetails = (AgentCustomAuthConnectionDetails)connectionManager.GetDefaultConnectionDetails();
                var backupAgentId = agentCustomAuthConnectionDetails.BackupAgentId;

                using (var dbContext = databaseProvider.DbContext)
                {
                    using (var unitOfWork = dbContext.Object.CreateUnitOfWork(false))
                    {
                        var hostById = unitOfWork.Hosts.GetBase(localBackupLocation.ConnectedToHost.ID, false);
                        // Exact string match: for example, a host managed by agent "X" passes only
                        // when this agent's saved ID is also "X".
                        if (hostById.ManagedByBackupAgentId == backupAgentId)
                        {
                            // Once ownership is confirmed the host link is cleared, so the locator
                            // below receives the location without a connected host.
                            localBackupLocation.ConnectedToHost = null;
                        }
                        else
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Host is managed by a different backup agent " + hostById.ManagedByBackupAgentId +
                                " (this is " + backupAgentId + ")");
                            return Response.Map(ServiceReturnResult.CommonException,
                                new Exception("ALTERR_SUBAGENTSERVICE_081"));
                        }
                    }
                }
            }

            // Any entity type other than VirtualMachine throws NotSupportedException here. The
            // exception reaches the caller directly and is not returned as a ServiceReturn.
            if (restoreDetailsRequest.EntityType != Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine)
            {
                throw new NotSupportedException($"Entity type not supported: {restoreDetailsRequest.EntityType}");
            }

            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                // 3600000 milliseconds is one hour, after which the token passed to
                // GetRestoreDetails is cancelled.
                cancellationTokenSource = new CancellationTokenSource(3600000);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Getting restore details for {backupLocation}");
                // ConfiguredEntitiesOnly chooses between the configured and unconfigured restore
                // locators. Both are called with the same arguments.
                var restoreLocator = restoreDetailsRequest.ConfiguredEntitiesOnly
                    ? providerFactory.ConfiguredRestoreLocator
                    : providerFactory.UnconfiguredRestoreLocator;
                restoreDetails = restoreLocator.GetRestoreDetails(backupLocation, restoreDetailsRequest.EntityType, restoreDetailsRequest.OnlyForEntities, cancellationTokenSource.Token);
                
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Failed to get restore details", e);
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_081", e));
            }
            finally
            {
                // The timeout source is disposed in every case. The null check covers a failure
                // before it was created.
                cancellationTokenSource?.Dispose();
            }
        }

        #endregion
        
        #region Drive Sharing
        
        /// <summary>
        /// Reads mount statuses from the provider held statically by DiskMountRestoreController.
        /// This is not the injected fileLevelRestoreProvider field, which this local variable
        /// hides.
        /// </summary>
        public ServiceReturn<List<MountedDriveStatus>> GetMountedDriveStatus()
        {
            try
            {
                var fileLevelRestoreProvider = DiskMountRestoreController.FLRProvider;
                if (fileLevelRestoreProvider == null)
                {
                    // When no provider exists, nothing is mounted, so an empty list is a
                    // successful answer.
                    return Response.MapSuccess(new List<MountedDriveStatus>());
                }

                return Response.MapSuccess(fileLevelRestoreProvider.GetMountedDiskStatuses());
            }
            catch (Exception exception)
            {
                return Response.Map<List<MountedDriveStatus>>(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_219", exception));
            }
        }

        public ServiceReturn UnmountDrives(List<MountedDriveStatus> mountedDriveStatuses)
        {
            try
            {
                // Uses the same static provider as GetMountedDriveStatus, not the injected field.
                var fileLevelRestoreProvider = DiskMountRestoreController.FLRProvider;
                if (fileLevelRestoreProvider == null)
                {
                    // With no provider, the call fails without an exception or error code
                    // attached.
                    return Response.Map(ServiceReturnResult.CommonException);
                }

                // Disks are closed one at a time in list order. A throw stops the loop, so the
                // later entries stay mounted and the error code is returned.
                foreach (var mountedDriveStatus in mountedDriveStatuses)
                {
                    // Entries already reported as NotMounted are skipped. Every other status is
                    // closed by its virtual disk identifier.
                    if (mountedDriveStatus.Status != MountStatus.NotMounted)
                    {
                        fileLevelRestoreProvider.CloseVirtualDisk(mountedDriveStatus.VirtualDiskIdentifier);
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                return Response.Map(ServiceReturnResult.CommonException, new Exception("ALTERR_SUBAGENTSERVICE_220", exception));
            }
        }
        #endregion
    }
}
