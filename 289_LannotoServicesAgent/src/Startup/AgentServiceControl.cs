/*
 * Hosts the agent as a Topshelf service. Start launches a background thread that sets up tracing
 * and builds the whole object graph: config databases, connections, providers, schedulers and
 * service objects. It then starts the resulting agent and the management-console service host.
 * ConstructAgent builds that object graph, while its helpers open the config, config-sync and VSS
 * repository SQLite databases under the profile folder and wire named log providers into the
 * provider factory. Stop waits for that thread, stops the agent, unloads the service host,
 * releases the store and server inception objects set up during construction, and disposes the
 * trace managers, with the fields carrying this state from the startup thread to Stop.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Connection.Management;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Factories;
using Lannoto.Management.Job.Handler;
using Lannoto.Management.Scheduler.Maintenance;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Providers.Data.Sync.Config;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.History.Summary;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.Notifications;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.Overrides;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.Security;
using Lannoto.Providers.Snapshot.Ioc.Simple;
using Lannoto.Providers.Snapshot.SnapshotQueue;
using Lannoto.Providers.Snapshot.Store;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.Ssh;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Providers.VssRepo;
using Lannoto.Services.Agent.Factory.Activity;
using Lannoto.Services.Agent.Factory.ConfigBackup;
using Lannoto.Services.Agent.Factory.Override;
using Lannoto.Services.Agent.Factory.Vss;
using Lannoto.Services.Agent.Worker;
using Lannoto.Services.Agent.Worker.CustomAuthServiceImplementation;
using Lannoto.Services.Agent.Worker.ServiceImplementation;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Topshelf;

namespace Lannoto.Services.Agent.Startup
{
	/// <summary>
	/// Topshelf calls Start and Stop; the instance keeps everything Stop needs to tear down what
	/// the startup thread built.
	/// </summary>
	public class AgentServiceControl : ServiceControl
    {
	    /// <summary>
	    /// Assigned on the startup thread only after ConstructAgent returns; once set, a later
	    /// Start returns true without building again.
	    /// </summary>
	    private ServiceControl agentService;
		/// <summary>
		/// Kept so Stop can join it before tearing down anything it may still be creating.
		/// </summary>
		private Thread startupThread;
		/// <summary>
		/// Created first on the startup thread and disposed last in Stop, after every scope that
		/// uses its trace sources.
		/// </summary>
		private AgentTraceManager agentTraceManager;
		private SblTraceManager sblTraceManager;
		private GCMonitorProvider gcMonitorProvider;
		/// <summary>
		/// Assigned inside ConstructAgent rather than in Start, so Start may call BuildService only
		/// after ConstructAgent has returned.
		/// </summary>
		private AgentServiceManager agentServiceManager;

        /// <summary>
        /// Returns true once the startup thread is launched; how the build on that thread ends does
        /// not change the result, and false comes only if creating or starting the thread throws.
        /// </summary>
        public bool Start(HostControl hostControl)
        {
	        try
            {
				if (this.agentService != null)
		            return true;

				// All construction runs on this thread so the host gets an answer without waiting
				// for databases and services to be set up.
				this.startupThread = new Thread(delegate()
				{
					// If a second startup thread gets here after the first has created the trace
					// manager, it throws instead of building a second agent.
					if (this.agentTraceManager != null)
						throw new InvalidOperationException("TraceManager already created");

					MspConfigurationOptions.DefaultConsumerApiKey = "<MSP_CONSUMER_API_KEY>";

					// Profile paths come from this provider; the trace managers and every database
					// helper below read their locations from it.
					IProductBrandManager productBrandManager = new ProductBrandManager("");
					IProfileFolderProvider profileFolderProvider = new ProfileFolderProvider(productBrandManager, null);
					this.agentTraceManager = new AgentTraceManager(profileFolderProvider);

					// Everything traced until this block ends, including the whole ConstructAgent
					// call, goes to the Worker trace source.
					using (new ScopedTraceSource(this.agentTraceManager.GetTraceSource(AgentTraceManager.Variety.Worker)))
					{
						Lannoto.Common.Tracing.Tracer.Banner("Agent", this, Common.Tracing.TraceLevel.Info, "Start");
						Lannoto.Common.Tracing.Tracer.TraceSystemInfo(this, "Start");

						sblTraceManager = new SblTraceManager(profileFolderProvider);
						// The lease is disposed as soon as renderers for the SSH and Proxmox
						// assemblies are registered; warning 618 is suppressed because the
						// renderer calls are marked obsolete.
						using (var rendererContainerLease = Common.Tracing.Factories.FactoryManager.Instance.RendererContainerFactory.Create())
						{
#pragma warning disable 618
							var rendererContainer = rendererContainerLease.Instance;
							rendererContainer.AddRenderersForAssembly(typeof(SshSession).Assembly);
							rendererContainer.AddRenderersForAssembly(typeof(ProxmoxBackupPluginOpera).Assembly);
#pragma warning restore 618
						}

						// ConstructAgent also assigns agentServiceManager, which the BuildService
						// call below depends on.
						this.agentService = ConstructAgent(productBrandManager, profileFolderProvider, agentTraceManager);
						this.agentService.Start(hostControl);
						// The management-console service host is built only after the agent itself
						// has started.
						this.agentServiceManager.BuildService();

						// The GC monitor is only created once the agent has started; if startup
						// throws first it stays null. Mono has no full-GC notifications, so there it stays null too.
						if (Type.GetType("Mono.Runtime") == null) this.gcMonitorProvider = new GCMonitorProvider();
					}
				});
				startupThread.Start();
			}
            catch (Exception ex)
            {
                return false;
            }
           
            return true;
        }

        /// <summary>
        /// Always disposes the trace managers and GC monitor whether stopping succeeded or not;
        /// false means stopping the agent, unloading the service or releasing an inception threw.
        /// </summary>
        public bool Stop(HostControl hostControl)
        {
			// Let a build still in progress finish so it is stopped and traced like a finished one.
			this.startupThread?.Join();

			// Stop traces under its own Worker scope; when startup ended before the trace manager
			// existed there is nothing to trace to, so the scope stays null.
			var scopedTraceSource = this.agentTraceManager == null ? null : new ScopedTraceSource(this.agentTraceManager.GetTraceSource(AgentTraceManager.Variety.Worker));

			try
            {
                // Null when startup never built the agent, in which case only the
                // cleanup below runs.
                this.agentService?.Stop(hostControl);
                // Counterpart of BuildService in Start; null-conditional because ConstructAgent
                // may never have reached the assignment.
                this.agentServiceManager?.UnloadService();

                // Cleanup inception
                SblStoreHelper.ReleaseInception();

                // Cleanup server inception
                SblServerHelper.ReleaseInception();

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
	            // The scope is disposed before the trace manager that produced its trace source,
	            // and that manager goes last.
	            this.sblTraceManager?.Dispose();
	            scopedTraceSource?.Dispose();
				this.gcMonitorProvider?.Dispose();
				this.agentTraceManager?.Dispose();
			}
        }

        /// <summary>
        /// Opens the main config database at ConfigDatabasePath with its own SqliteProvider tracing
        /// to the Config source; the schema is created by the caller, not here.
        /// </summary>
        private static IConfig GetConfig(IProfileFolderProvider profileFolderProvider, AgentTraceManager traceManager)
        {
            var agentTraceSource = traceManager.GetTraceSource(AgentTraceManager.Variety.Config);

			// We need to create a new connection details object
			// to avoid enabling foreign key support when running
			// tests using a shared connection
			var connectionStringDetails = new ConnectionStringDetails
            {
				DataSource = profileFolderProvider.ConfigDatabasePath,
                ForeignKeySupport = false,
                Password = ""            
            };

            var sqliteProvider = new SqliteProvider(agentTraceSource);
            var dataDefinitionBuilder = new DataDefinitionBuilder(sqliteProvider, connectionStringDetails);
            return new ConfigProvider(sqliteProvider, dataDefinitionBuilder, connectionStringDetails);
        }
        
        /// <summary>
        /// Same as GetConfig but for a separate database whose path is the config path plus
        /// ".sync", so "config.db" becomes "config.db.sync"; ConstructAgent hands it to ConfigSync
        /// beside the main config.
        /// </summary>
        private static IConfig GetConfigSync(IProfileFolderProvider profileFolderProvider, AgentTraceManager traceManager)
        {
	        var agentTraceSource = traceManager.GetTraceSource(AgentTraceManager.Variety.Config);

			// We need to create a new connection details object
			// to avoid enabling foreign key support when running
			// tests using a shared connection
			var connectionStringDetails = new ConnectionStringDetails
            {
				DataSource = profileFolderProvider.ConfigDatabasePath + ".sync",
                ForeignKeySupport = false,
                Password = ""
            };

            var sqliteProvider = new SqliteProvider(agentTraceSource);
            var dataDefinitionBuilder = new DataDefinitionBuilder(sqliteProvider, connectionStringDetails);
            return new ConfigProvider(sqliteProvider, dataDefinitionBuilder, connectionStringDetails);
        }

        /// <summary>
        /// Opens the VSS repository database at AgentVssRepoPath, using the VssRepo namespace's own
        /// DataDefinitionBuilder and tracing to the caller's source rather than the Config source.
        /// </summary>
        private static IVssRepo GetVssRepo(IProfileFolderProvider profileFolderProvider, IOverrideProvider overrideProvider, ITraceSource traceSource)
        {
			// We need to create a new connection details object
			// to avoid enabling foreign key support when running
			// tests using a shared connection
			var connectionStringDetails = new ConnectionStringDetails
            {
				DataSource = profileFolderProvider.AgentVssRepoPath,
                ForeignKeySupport = false,
                Password = ""
            };

            var sqliteProvider = new SqliteProvider(traceSource);
            var dataDefinitionBuilder = new Lannoto.Providers.VssRepo.Helpers.DataDefinitionBuilder(sqliteProvider, connectionStringDetails);
            return new VssRepoProvider(sqliteProvider, dataDefinitionBuilder, connectionStringDetails, overrideProvider, traceSource);
        }

        /// <summary>
        /// Every log provider is fetched before any setter runs, so if one lookup throws, none of
        /// the five is set and the factory keeps the default logger set earlier; the error goes
        /// only to the console and construction carries on.
        /// </summary>
        private static void ConfigureLoggers(ProviderFactory providerFactory, AgentTraceManager traceManager)
        {
            try
            {
                var itemLevelRestoreLogProvider = traceManager.GetLogProvider(AgentTraceManager.Variety.ItemLevelRestore);
                var sandboxRestoreLogProvider = traceManager.GetLogProvider(AgentTraceManager.Variety.SandboxRestore);
                var instantBootLogProvider = traceManager.GetLogProvider(AgentTraceManager.Variety.InstantBoot);
                var mspLogProvider = traceManager.GetLogProvider(AgentTraceManager.Variety.Msp);
                var summaryLogProvider = traceManager.GetLogProvider(AgentTraceManager.Variety.Summary);

                providerFactory.SetItemLevelRestoreLogger(itemLevelRestoreLogProvider);
                providerFactory.SetSandboxRestoreManagerLogger(sandboxRestoreLogProvider);
                providerFactory.SetInstantBootLogger(instantBootLogProvider);
                providerFactory.SetMspLogger(mspLogProvider);
                providerFactory.SetSummaryProviderLogger(summaryLogProvider);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot initialize log providers: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the agent's object graph in dependency order: config and connection first, then
        /// the provider factory, inception objects, VSS and snapshot pieces, schedulers, the two
        /// service managers and finally the worker; any exception escapes to the startup thread.
        /// </summary>
        private ServiceControl ConstructAgent(IProductBrandManager productBrandManager, IProfileFolderProvider profileFolderProvider, AgentTraceManager traceManager)
        {
	        var logProvider = traceManager.GetLogProvider(AgentTraceManager.Variety.Worker);
			var agentTraceSource = traceManager.GetTraceSource(AgentTraceManager.Variety.Worker);

			traceManager.GetLogProvider(AgentTraceManager.Variety.GCC);

			var copyLogProvider = traceManager.GetLogProvider(AgentTraceManager.Variety.Copy);

			var backupAgentProxyHelper = new BackupAgentProxyHelper<IBackupAgentService>(logProvider);

            var config = GetConfig(profileFolderProvider, traceManager);
            // The schema must exist before the installation id below is read from or written to
            // config.
            config.CreateConfigSchema();
            
            var serviceCredentialManagement = new ServiceCredentialManagement(logProvider, profileFolderProvider);
            var connectionManager = new ConnectionManager(config, serviceCredentialManagement, profileFolderProvider);
            var storeServiceProvider = StoreServiceProvider.Instance;

            // Setup the store service provider
            string installationGuid = Providers.SblStore.SblCommonHelper.SetInstallationIdIfNotExists(config);
            // The installation id is stored in config on first run and reused afterwards;
            // Guid.Parse throws if the stored text is not a GUID, which aborts construction.
            storeServiceProvider.InstallationId = Guid.Parse(installationGuid);

            // ConfigSync pairs the main config with the separate .sync database opened by
            // GetConfigSync.
            var configSync = new ConfigSync(config, GetConfigSync(profileFolderProvider, traceManager), backupAgentProxyHelper,
                connectionManager, storeServiceProvider, profileFolderProvider);

            var configSyncHeartbeat = new ConfigSyncHeartbeat(logProvider, configSync);

	        // Holds the executing assembly's file version string, which ProviderFactory takes as
	        // its first argument.
	        var applicationWorkingDir = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
	        var overrideFactory = new OverrideFactory();
            var overrideProvider = new OverrideProvider(logProvider, profileFolderProvider, overrideFactory);
            var providerFactory = new ProviderFactory(applicationWorkingDir, connectionManager,
                serviceCredentialManagement, backupAgentProxyHelper, configSync, config, overrideProvider, traceManager);
            // The default logger is set before ConfigureLoggers so it stays in place if the
            // specific loggers cannot be set.
            providerFactory.SetDefaultLogger(logProvider);
            
            // Needs the factory's ErrorRepositoryProvider, so it must follow the ProviderFactory
            // construction.
            var eventLogProvider = new EventLogProvider(providerFactory.ErrorRepositoryProvider, productBrandManager, logProvider);

            ConfigureLoggers(providerFactory, traceManager);

            // Setup inception config
            SblServerHelper.InitializeInception(profileFolderProvider);

            // Setup inception store
            SblStoreHelper.InitializeInception(
                profileFolderProvider, true, true);

            // Must follow InitializeInception because it reads the store inception; Stop releases
            // both inceptions set up here.
            SecurityOptionsHelper.ApplySecurityOptions(SblStoreHelper.GetInception());

            // Traces to the Worker source fetched at the top of this method.
            var vssRepo = Startup.AgentServiceControl.GetVssRepo(profileFolderProvider, overrideProvider, agentTraceSource);

            var vssHandler = VssFactory.GetVssHandler(vssRepo, logProvider);

            // Logs to the Copy provider, as does the volume bitmap store below.
            var snapshotQueue = new SnapshotQueue(config, vssRepo, overrideProvider, copyLogProvider);

            var activityStateDatabaseProvider = ActivityDatabaseFactory.BuildDatabase();

            int locationDegreeOfParallelism;
            // The options object is disposed once the single parallelism value is copied out; that
            // value goes to MaintenanceScheduler.
            using (var maintenanceOptions = SblStoreHelper.GetInception().GetOptions<IRetentionCleanupControllerOptions>(false))
            {
                locationDegreeOfParallelism = maintenanceOptions.Component.LocationDegreeOfParallelism;
            }

            var maintenanceScheduler = new MaintenanceScheduler(logProvider
                , providerFactory.Config
                , productBrandManager
                , new NewtonJsonSerializer()
                , providerFactory.ConfigBackupProvider
                , overrideProvider
                , locationDegreeOfParallelism);

            // AgentService and AgentCustomAuthService both receive this same housekeeping
            // instance.
            var jobHouseKeeping = new AgentJobHouseKeeping(logProvider
                , providerFactory.Config
                , providerFactory.ArchivedJobProvider
                , providerFactory.ErrorRepositoryProvider
                , providerFactory.MspProvider
                , providerFactory.NotificationProvider
                , providerFactory.ChartsProvider
                , providerFactory.CallbackProvider
                , providerFactory.SuccessfulSandboxRestoreProvider
                , providerFactory.VirtualMachineSummaryProvider
                , providerFactory.ReplicationSummary
                , providerFactory.VirtualMachineLocatorProvider
                , activityStateDatabaseProvider
	            , providerFactory.StorageBillingProvider);

            var volumeBitmapPathProviderFactory = new VolumeBitmapPathProviderFactory();
            var volumeBitmapStore = new VolumeBitmapStore(
                profileFolderProvider.AgentVssStorePath, overrideProvider, volumeBitmapPathProviderFactory, copyLogProvider, 300, 3600);

            var configBackupFileTransmitter = ConfigBackupFileTransmitterFactory.GetTransmitter(
                providerFactory.ProfileFolderProvider, logProvider);


            var securityChallengeProvider = new SecurityChallengeProvider(config, profileFolderProvider, providerFactory.PasswordSecurity, logProvider);
            var windowsServiceProvider = new WindowsServiceProvider();
            var profileMigrationProvider = new ProfileMigrationProvider(profileFolderProvider, windowsServiceProvider);

            ((VirtualMachineSummaryProvider)providerFactory.VirtualMachineSummaryProvider).ProfileMigrationProvider = profileMigrationProvider;

            // AgentService and the custom-auth service share instances such as configSync,
            // connectionManager, snapshotQueue, maintenanceScheduler and jobHouseKeeping, so state
            // held in them is seen by both.
            var agentService = new AgentService(providerFactory, logProvider, backupAgentProxyHelper, configSync, connectionManager, vssRepo, activityStateDatabaseProvider
                                            , maintenanceScheduler, snapshotQueue
                                            , jobHouseKeeping, securityChallengeProvider, overrideProvider, eventLogProvider, profileMigrationProvider);

            // The management console's IAgentService on net.tcp port 36014 (V9ManagementConsolePort).
            this.agentServiceManager = new AgentServiceManager(agentService, logProvider, "LannotoAgentService", "0.0.0.0", (36014).ToString());

            // Second endpoint on port 36023, bound like the first to all IPv4 interfaces, and also
            // given serviceCredentialManagement and the profile folder provider.
            var agentCustomAuthServiceManager = new AgentCustomAuthServiceManager(
                new AgentCustomAuthService(logProvider, configSync, providerFactory, vssHandler, activityStateDatabaseProvider
                                    , jobHouseKeeping, backupAgentProxyHelper, connectionManager, volumeBitmapStore, snapshotQueue
                                    , maintenanceScheduler, configBackupFileTransmitter
                                    , new Lannoto.Providers.Maintenance.AgentMaintenanceProvider(logProvider, profileFolderProvider, backupAgentProxyHelper, connectionManager)
                                    , DedupProvider.Instance),
                logProvider, providerFactory.ProfileFolderProvider, serviceCredentialManagement, "LannotoAgentCustomAuthService",
                "0.0.0.0", (36023).ToString());

            // The worker receives both service managers and the config-sync heartbeat; the profile
            // migration provider is registered with it before the Agent wrapper is returned.
            var worker = new AgentWorker(logProvider, agentService, agentCustomAuthServiceManager, configSyncHeartbeat,
                maintenanceScheduler, providerFactory, overrideFactory);
            worker.Register(profileMigrationProvider);

            // Start calls Start on this wrapper with the same HostControl, and Stop later calls
            // Stop on it.
            return new Agent(logProvider, worker);
        }       
    }
}
