/*
 * Lets the service host's start call return at once while a dedicated thread builds the agent's
 * whole object graph and then starts it, so slow or failing dependencies are not met inside the
 * host's start call. Start launches the thread. The thread calls ConstructAgent, and
 * ConstructAgent wires the configuration and VSS databases, loggers, proxies, maintenance,
 * snapshot and security providers into two service managers and a worker, all wrapped in an Agent.
 * The startup thread and Stop share agentService and stopRequested through startStopLock. A stop
 * that arrives before construction finishes makes the thread discard the agent instead of starting
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Connection.Management;
using Lannoto.Constants.BackupAgent;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Activity.Cache.Repositories;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Maintenance;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Factories;
using Lannoto.Management.Job.Handler;
using Lannoto.Management.Scheduler.Maintenance;
using Lannoto.Providers.Activity.Cache;
using Lannoto.Providers.Activity.Cache.Repositories;
using Lannoto.Providers.BackupAgent.Settings;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Backup;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Providers.Data.Sync.Config;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.Logging;
using Lannoto.Providers.Maintenance;
using Lannoto.Providers.Overrides;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.Security;
using Lannoto.Providers.Snapshot.Ioc.Simple;
using Lannoto.Providers.Snapshot.SnapshotQueue;
using Lannoto.Providers.Snapshot.Store;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.Vss;
using Lannoto.Providers.Vss.Cache;
using Lannoto.Providers.VssRepo;
using Lannoto.Providers.VssRepo.Helpers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.Agent.Factory.Override;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Factory.Activity;
using Lannoto.Services.Agent.Factory.ConfigBackup;
using Lannoto.Services.Agent.Factory.Vss;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Agent.Worker;
using Lannoto.Services.Agent.Worker.CustomAuthServiceImplementation;
using Lannoto.Services.Agent.Worker.ServiceImplementation;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using JetBrains.Annotations;
using Topshelf;
using Topshelf.Runtime;
using IWorker = Lannoto.Contracts.Interfaces.Workers.IWorker;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;

namespace Lannoto.Services.Agent.Startup
{
    /// <summary>
    /// Agent service control wrapper to enhance startup reliability against
    /// dependency errors through a dedicated startup thread.
    /// </summary>
    public class AgentServiceControl : ServiceControl
    {
        /// <summary>
        /// Agent service/application.
        /// </summary>
        private ServiceControl agentService;

        /// <summary>
        /// Startup/loading thread.
        /// </summary>
        private Thread startupThread;

        /// <summary>
        /// Guards the agent assignment against a concurrent stop.
        /// </summary>
        private readonly object startStopLock = new object();

        /// <summary>
        /// Set when a stop arrives; the startup thread then does not start the agent.
        /// </summary>
        private bool stopRequested;

        /// <summary>
        /// Action to be done when the service starts.
        /// </summary>
        /// <param name="hostControl">The host machine that runs the agent as well as exposes information used by the agent.</param>
        /// <returns>True if the service started successfully.</returns>
        public bool Start([NotNull] HostControl hostControl)
        {
            // The try covers only clearing the flag, the null check and launching the thread;
            // exceptions thrown inside the lambda happen on the new thread after this method has
            // returned and are not caught here.
            try
            {
                lock (this.startStopLock)
                {
                    // Cleared under the lock so that a Start following an earlier Stop lets the
                    // new startup thread start its agent instead of discarding it.
                    this.stopRequested = false;
                }

                // The agent is built at most once per instance: once the startup thread has
                // assigned it, a later Start returns true without calling the agent's Start again.
                if (null != this.agentService)
                {
                    return true;
                }

                // The lambda captures hostControl, so the agent is started with the same host
                // control that this call received.
                this.startupThread = new Thread(() =>
                {
                    // Construction runs outside the lock, so a Stop that arrives during this
                    // potentially long step only sets the flag and returns instead of waiting for
                    // it.
                    var agent = ConstructAgent();
                    // The check, the assignment and the agent's Start all run under the lock that
                    // Stop also takes. Either Stop sees no agent and the flag makes this thread
                    // skip it, or Stop waits until Start returns and then stops the assigned
                    // agent.
                    lock (this.startStopLock)
                    {
                        if (this.stopRequested)
                        {
                            // The constructed agent is dropped without being started, and
                            // agentService stays null, so a later Start builds a fresh agent.
                            return;
                        }

                        this.agentService = agent;
                        this.agentService.Start(hostControl);
                    }
                });

                // The method goes on to return true before construction has finished, so the host
                // is told the service started whatever the outcome on the thread.
                this.startupThread.Start();
            }
            catch (Exception)
            {
                // False is reached only when something before the thread launch throws, such as
                // creating or starting the thread.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Action to be done when the service stops.
        /// </summary>
        /// <param name="hostControl">The host machine that runs the agent as well as exposes information used by the agent.</param>
        /// <returns><value>True</value> if the service is stopped successfully; otherwise <value>false</value>.</returns>
        public bool Stop([NotNull] HostControl hostControl)
        {
            try
            {
                // Null until the startup thread has finished constructing the agent. A stop that
                // arrives earlier is recorded so the thread does not start the agent.
                lock (this.startStopLock)
                {
                    // Setting the flag before the null check covers the window where the startup
                    // thread is still constructing: when it takes the lock afterwards it finds the
                    // flag and does not start the agent.
                    this.stopRequested = true;
                    // After a stop agentService stays assigned, so a following Start takes the
                    // early return at the null check without restarting it.
                    this.agentService?.Stop(hostControl);
                }
            }
            catch (Exception)
            {
                // False is returned when the wrapped agent's Stop throws; Agent.Stop itself logs
                // and swallows worker failures and returns true.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Retrieves the configuration provider.
        /// </summary>
        /// <param name="profileFolderProvider">The profile folder provider.</param>
        /// <returns>The configuration provider.</returns>
        private static IConfig GetConfig(IProfileFolderProvider profileFolderProvider)
        {
            // The configuration layer gets its own log file, the profile's ConfigLog, separate
            // from the worker log built in ConstructAgent.
            var logProvider = new LogProvider(profileFolderProvider.ConfigLog);

            // Points SQLite at the profile's configuration database file, with foreign key support
            // turned off.
            var connectionStringDetails = new Contracts.Data.Database.ConnectionStringDetails
            {
                DataSource = profileFolderProvider.ConfigDatabasePath,
                ForeignKeySupport = false,
                Password = string.Empty
            };

            // One SqliteProvider and one set of connection details are handed to both the schema
            // builder and the config provider, so both work against the same file.
            var sqliteProvider = new SqliteProvider();

            var dataDefinitionBuilder = new Providers.Config.Helpers.DataDefinitionBuilder(
                database: sqliteProvider,
                connectionStringDetails: connectionStringDetails);

            var configProvider = new ConfigProvider(
                database: sqliteProvider,
                dataDefinitionBuilder: dataDefinitionBuilder,
                connectionStringDetails: connectionStringDetails,
                logProvider: logProvider);

            // The schema is not created here; ConstructAgent calls CreateConfigSchema on the
            // result right away.
            return configProvider;
        }

        /// <summary>
        /// Retrieves the VSS Repo
        /// </summary>
        /// <param name="profileFolderProvider">The profile folder provider.</param>
        /// <param name="overrideProvider">Provides access to the overrides file.</param>
        /// <returns>The VSS Repo</returns>
        private static IVssRepo GetVssRepo(
            IProfileFolderProvider profileFolderProvider,
            IOverrideProvider overrideProvider,
            ILogProvider logProvider)
        {
            // Built the same way as GetConfig but for the VSS repository file, and it uses the
            // caller's logger instead of creating its own.
            var connectionStringDetails = new Contracts.Data.Database.ConnectionStringDetails
            {
                DataSource = profileFolderProvider.AgentVssRepoPath,
                ForeignKeySupport = false,
                Password = string.Empty
            };

            var sqliteProvider = new SqliteProvider();

            var dataDefinitionBuilder = new Providers.VssRepo.Helpers.DataDefinitionBuilder(
                database: sqliteProvider,
                connectionStringDetails: connectionStringDetails,
                logProvider: logProvider);

            var vssRepoProvider = new VssRepoProvider(
                database: sqliteProvider,
                dataDefinitionBuilder: dataDefinitionBuilder,
                connectionStringDetails: connectionStringDetails,
                overrideProvider: overrideProvider,
                logProvider: logProvider);

            return vssRepoProvider;
        }

        /// <summary>
        /// Configure loggers.
        /// </summary>
        /// <param name="providerFactory">Provide access to render providers.</param>
        /// <param name="defaultLogger">The default logger.</param>
        private static void ConfigureLoggers(ProviderFactory providerFactory, LogProvider defaultLogger)
        {
            // A failure building any logger is written to the console and swallowed, so
            // construction goes on; setters after the failing step then do not run and the factory
            // keeps whatever loggers it had.
            try
            {
                // Five dedicated log files are placed under the profile's LogFolderParent, one per
                // area, for example AgentService_Msp.log for the MSP logger.
                var itemLevelRestoreLogPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "AgentService_ItemLevelRestore.log");
                var instantBootLogPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "AgentService_InstantBoot.log");
                var mspLogPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "AgentService_Msp.log");
                var sandboxRestoreManagerLogPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "AgentService_SandboxRestoreManager.log");
                var virtualMachineSummaryProviderLogPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent, "AgentService_VirtualMachineSummaryProvider.log");
                LogProvider itemLevelRestoreLogger = new LogProvider(itemLevelRestoreLogPath);
                LogProvider instantBootLogger = new LogProvider(instantBootLogPath);
                LogProvider mspLogger = new LogProvider(mspLogPath);
                LogProvider sandboxRestoreManagerLogger = new LogProvider(sandboxRestoreManagerLogPath);
                LogProvider virtualMachineSummaryProviderLogger = new LogProvider(virtualMachineSummaryProviderLogPath);

                // The default logger is the worker log that ConstructAgent passes in.
                providerFactory.SetDefaultLogger(defaultLogger);
                providerFactory.SetItemLevelRestoreLogger(itemLevelRestoreLogger);
                providerFactory.SetSandboxRestoreManagerLogger(sandboxRestoreManagerLogger);
                providerFactory.SetInstantBootLogger(instantBootLogger);
                providerFactory.SetMspLogger(mspLogger);
                providerFactory.SetSummaryProviderLogger(virtualMachineSummaryProviderLogger);
            }
            catch (Exception ex)
            {
                // The console is used because the log providers themselves may be what failed.
                Console.WriteLine($"Cannot initialize log providers: {ex.Message}");
            }
        }

        /// <summary>
        /// Constructs the worker thread to start and stop the service. Recommended to call worker's
        /// Start or Stop on the worker's own thread so the task scheduler don't block its own startup.
        /// </summary>
        /// <returns>The started service executor service control (agent).</returns>
        private static ServiceControl ConstructAgent()
        {
            var productBrandManager = new ProductBrandManager(string.Empty);
            // Every log, database and store path used below is read from this folder provider,
            // which is built from the brand manager.
            var folderProvider = new ProfileFolderProvider(productBrandManager, null, null);
            // Three separate logs are created: the worker log is used by most components, the
            // maintenance log only by the maintenance provider, and the VSS handler log by the
            // snapshot queue and the volume bitmap store (not by the VSS handler, which gets the
            // worker log).
            var logProvider = new LogProvider(folderProvider.AgentWorkerLog);
            var maintenanceLogProvider = new LogProvider(folderProvider.AgentMaintenanceLog);
            var vssHandlerLogProvider = new LogProvider(folderProvider.AgentVssHandlerLog);

            // This one proxy helper is shared by config sync, the provider factory, the
            // maintenance provider and both service implementations.
            var proxyBackupAgentHelper = new BackupAgentProxyHelper<IBackupAgentService>(logProvider);
            var config = GetConfig(folderProvider);
            // The schema is created before any component that uses config is constructed.
            config.CreateConfigSchema();

            // The same credential management instance is given to the connection manager, the
            // provider factory and the custom auth service manager.
            var credentialManagement = new ServiceCredentialManagement(
                logProvider,
                folderProvider);

            var connectionManager = new ConnectionManager(
                config: config,
                credentialManagement: credentialManagement,
                profileFolderProvider: folderProvider);

            // Config sync uses the shared DedupProvider.Instance instead of a new dedup provider.
            var configSync = new ConfigSync(
                config: config,
                proxyHelper: proxyBackupAgentHelper,
                logProvider: logProvider,
                connectionManager: connectionManager,
                dedupProvider: DedupProvider.Instance,
                profileFolderProvider: folderProvider);

            // The heartbeat wraps config sync and is driven by the AgentWorker built at the end.
            var configSyncHeartbeat = new ConfigSyncHeartbeat(
                logProvider: logProvider,
                configSync: configSync);

            // The running assembly's file version, read from its file on disk, is passed to the
            // provider factory as the current version.
            var currentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            var overrideFactory = new OverrideFactory();
            var overrideProvider = new OverrideProvider(
                logProvider: logProvider,
                folderProvider: folderProvider,
                overrideFactory: overrideFactory);

            // Many later components take their providers from this factory through its properties,
            // for example Config, ArchivedJobProvider and PasswordSecurity.
            var providerFactory = new ProviderFactory(
                currentVersion: currentVersion,
                connectionManager: connectionManager,
                credentialManagement: credentialManagement,
                proxyBackupAgentHelper: proxyBackupAgentHelper,
                configSync: configSync,
                config: config,
                overrideProvider: overrideProvider);

            // The loggers are set on the factory right after it is built, before any of its
            // providers are read below.
            ConfigureLoggers(providerFactory, logProvider);

            // Built after the override provider because the repository takes it as a dependency.
            var vssRepo = GetVssRepo(
                folderProvider,
                overrideProvider,
                logProvider);

            var vssHandler = VssFactory.GetVssHandler(vssRepo, logProvider);

            var snapshotQueue = new SnapshotQueue(
                config: config,
                vssRepo: vssRepo,
                overrideProvider: overrideProvider,
                logProvider: vssHandlerLogProvider
            );

            // This activity state database is shared by the maintenance scheduler, job
            // housekeeping and both services, which receive it as configProviderUowFactory.
            var activityStateDatabaseProvider
                = ActivityDatabaseFactory.BuildDatabase();

            var maintenanceProvider = new AgentMaintenanceProvider(
                logProvider: maintenanceLogProvider,
                folderProvider: folderProvider,
                backupAgentProxyHelper: proxyBackupAgentHelper,
                connectionManager: connectionManager
            );

            // The scheduler serializes with NewtonJsonSerializer and reads the data verification,
            // config backup and activity state databases.
            var maintenanceScheduler = new MaintenanceScheduler(
                logProvider: logProvider,
                config: providerFactory.Config,
                productBrandManager,
                agentMaintenanceProvider: maintenanceProvider,
                dataSerializer: new NewtonJsonSerializer(),
                dataVerificationDatabaseProvider: providerFactory.DataVerificationDatabaseProvider,
                configBackupDatabaseProvider: providerFactory.ConfigBackupProvider,
                activityStateDatabaseProvider: activityStateDatabaseProvider,
                overrideProvider: overrideProvider
            );

            // Housekeeping is handed the factory's job, error, MSP, notification, chart, callback,
            // sandbox restore, summary, replication, locator and storage billing providers
            // together with the maintenance provider.
            var jobHouseKeeping = new AgentJobHouseKeeping(
                logProvider,
                providerFactory.Config,
                providerFactory.ArchivedJobProvider,
                providerFactory.ErrorRepositoryProvider,
                providerFactory.MspProvider,
                providerFactory.NotificationProvider,
                providerFactory.ChartsProvider,
                providerFactory.CallbackProvider,
                providerFactory.SuccessfulSandboxRestoreProvider,
                providerFactory.VirtualMachineSummaryProvider,
                providerFactory.ReplicationSummary,
                providerFactory.VirtualMachineLocatorProvider,
                maintenanceProvider,
                activityStateDatabaseProvider,
                providerFactory.StorageBillingProvider
                );

            var volumeBitmapPathProviderFactory = new VolumeBitmapPathProviderFactory();
            // Bitmaps live under the profile's AgentVssStorePath; the cache duration is 300
            // minutes (five hours) and the cleanup interval is given as 3600 days.
            var volumeBitmapStore = new VolumeBitmapStore(
                vssStorePath: folderProvider.AgentVssStorePath,
                overrideProvider: overrideProvider,
                volumeBitmapPathProviderFactory: volumeBitmapPathProviderFactory,
                logProvider: vssHandlerLogProvider,
                cacheDurationInMinutes: 300,
                diskSpaceCachingCleanupIntervalInDays: 3600);
            // Path.GetDirectoryName can return null, in which case the settings file name below is
            // left as an empty string.
            var configFilePath = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);

            string backupAgentSettingsFileName = string.Empty;
            if (configFilePath != null)
            {
                // The settings file is looked for next to the executing assembly, e.g. an assembly
                // in an agent install folder gives that folder joined with
                // BackupAgentSettings.ConfigurationFileName.
                backupAgentSettingsFileName = Path.Combine(
                    path1: configFilePath,
                    path2: BackupAgentSettings.ConfigurationFileName);
            }

            var backupAgentSettingsProvider = new BackupAgentSettingProvider(
                logProvider,
                backupAgentSettingsFileName);
            var configBackupFileTransmitter = ConfigBackupFileTransmitterFactory.GetTransmitter(providerFactory.ProfileFolderProvider, logProvider);

            var communicationSecurityProvider = new CommunicationSecurityProvider(logProvider);
            // The challenge provider checks against the factory's PasswordSecurity and the same
            // config database.
            var securityChallengeProvider = new SecurityChallengeProvider(
                config: config,
                profileFolderProvider: folderProvider,
                passwordSecurityProvider: providerFactory.PasswordSecurity,
                logger: logProvider);

            // The main service implementation receives the activity database under the name
            // configProviderUowFactory.
            var serviceImplementation = new AgentService(
                providerFactory: providerFactory,
                logProvider: logProvider,
                proxyBackupAgentHelper: proxyBackupAgentHelper,
                configSync: configSync,
                connectionManager: connectionManager,
                vssRepoProvider: vssRepo,
                configProviderUowFactory: activityStateDatabaseProvider,
                maintenanceScheduler: maintenanceScheduler,
                backupAgentSettingsProvider: backupAgentSettingsProvider,
                maintenanceProvider: maintenanceProvider,
                snapshotQueue: snapshotQueue,
                jobHouseKeeping: jobHouseKeeping,
                communicationSecurityProvider: communicationSecurityProvider,
                securityChallengeProvider: securityChallengeProvider,
                overrideProvider: overrideProvider);

            var agentServiceManager = new AgentServiceManager(
                agentService: serviceImplementation,
                logProvider: logProvider,
                name: "LannotoAgentService",
                ipAddress: "0.0.0.0",
                port: "35107");

            // The second endpoint, on port 35221, is the only one given credential management; its
            // service shares the VSS handler, volume bitmap store, snapshot queue and config
            // backup transmitter.
            var agentCustomAuthServiceManager = new AgentCustomAuthServiceManager(
                agentService: new AgentCustomAuthService(logProvider,
                    configSync,
                    providerFactory,
                    vssHandler,
                    configProviderUowFactory: activityStateDatabaseProvider,
                    jobHouseKeeping,
                    proxyBackupAgentHelper,
                    connectionManager,
                    volumeBitmapStore,
                    maintenanceProvider,
                    snapshotQueue,
                    configBackupFileTransmitter),
                logProvider: logProvider,
                profileFolderProvider: providerFactory.ProfileFolderProvider,
                credentialManagement: credentialManagement,
                name: "LannotoAgentCustomAuthService",
                ipAddress: "0.0.0.0",
                port: "35221");

            // The worker owns both service managers, the config sync heartbeat and the maintenance
            // scheduler; Agent.Start and Agent.Stop call only this worker.
            var agentWorker = new AgentWorker(
                logProvider: logProvider,
                proxyServerManager: agentServiceManager,
                customAuthServerManager: agentCustomAuthServiceManager,
                configSyncHeartbeat: configSyncHeartbeat,
                maintenanceScheduler: maintenanceScheduler);

            var serviceControl = new Agent(
                logProvider: logProvider,
                agentWorker: agentWorker);

            // The returned agent has not been started; the startup thread calls its Start only if
            // no stop was requested while it was being built.
            return serviceControl;
        }
    }
}
