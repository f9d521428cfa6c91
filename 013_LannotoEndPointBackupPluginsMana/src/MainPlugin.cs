/*
 * Hosts the manager service as a plugin. Init sets the profile and logging. Start then prepares
 * folders and overrides, wires static providers and callbacks into the engine, service and UI
 * classes, opens the key vault, schedules recurring jobs and opens a local named-pipe host for the
 * UI. The certificate-secured TCP host for agents opens only on a supported server OS with a
 * passing license check. Later license events and UI restart requests close and reopen that agent
 * host through StartManagerWcfServer, and Stop tears everything down in a fixed order, each stage
 * guarded so one failure does not skip the rest.
 */
using Lannoto.Common.JobScheduler;
using Lannoto.Common.ServiceLauncher.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Props;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Lannoto.EndPointBackup.Contracts.Mappers;
using Lannoto.EndPointBackup.Plugins.Manager.Main.JobTypes;
using Lannoto.EndPointBackup.Providers.Certificate;
using Lannoto.EndPointBackup.Providers.CmcClient;
using Lannoto.EndPointBackup.Providers.JobTypes;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.Manager.CoreService;
using Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault;
using Lannoto.EndPointBackup.Providers.Manager.UIFunctions;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.EndPointBackup.Providers.Security;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Selectors;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using ICmcClientProvider = Lannoto.EndPointBackup.Contracts.Interfaces.ICmcClientProvider;

namespace Lannoto.EndPointBackup.Plugins.Manager.Main
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it across an application domain
    /// boundary; see InitializeLifetimeService for how the remote reference is kept alive.
    /// </summary>
    public sealed class MainPlugin : MarshalByRefObject, IServicePlugin
    {
        #region Launcher

        public void Dispose()
        {
        }

        public string GetPluginName() {

			return "Lannoto Endpoint Manager";
		}

		/// <summary>
		/// Sets the Manager profile on Paths before ConfigureCommonTracer asks Paths for the log
		/// directory, so the plugin log is created under that profile. The host argument is not
		/// used, and the method always reports success.
		/// </summary>
		public bool Init(IServiceHost host)
        {
            Paths.SetProfileName(Paths.ProfileNames.Manager);
            ConfigureCommonTracer();

            return true;
		}

		#endregion

		#region Private Members

		/// <summary>
		/// Named-pipe host for the local UI, created once in StartUiWcfServer and closed in Stop.
		/// </summary>
		private ServiceHost uiServiceHost;
        /// <summary>
        /// TCP host for agents. It stays null until a license check passes on a supported OS, and
        /// it is replaced by a new instance on every restart, so the license handler tests both
        /// null and its state.
        /// </summary>
        private ServiceHost agentServiceHost;
        private IUiFunctionsManager uiFunctionsProvider;
        /// <summary>
        /// Assigned inside the background task started in Start, so Stop may find it still null.
        /// </summary>
        private SasAccessPolicyProvider accessPolicyExtender;
        private LoadedEpSettingsProvidersHandler loadedEpSettingsProvidersHandler;

        #endregion

        public bool Start()
        {
            Tracer.Info("Starting " + GetPluginName() + "...", this);
            Tracer.Info("Setting up environment...", this);
            SetupEnvironment();
            // Registers UpdateStatusEvent as the static handler the CMC client provider uses for
            // connection state changes; it must be set before the provider connects in
            // InitializeCmcClientProvider.
            CmcClientProvider.MainUpdateProgressEvent = UpdateStatusEvent;
            var traceSource = ServiceTracing.InitTraceSource("UiFunctions");
            // RestartAgentService is passed in so the UI functions can rebuild the agent host,
            // optionally with a new certificate.
            uiFunctionsProvider = new UiFunctionsProviderManager(ResultStoreProvider.GetInstance(), CmcClientProvider.GetInstance(), traceSource, RestartAgentService);
            EndpointManagerService.UiFunctionsProvider = uiFunctionsProvider;

            EndpointManagerService.CmcClientProvider = CmcClientProvider.GetInstance();
            EndpointManagerService.ResultStoreProvider = ResultStoreProvider.GetInstance();
            EndpointManagerService.UpdateProgressEvent = UpdateProgressEvent;
            EndpointManagerService.UpdateEndpointCountsEvent = UpdateEndpointCountsEvent;

            // License changes after startup arrive at LicenseValidEvent, which starts or stops the
            // agent host; the poll further down only decides the initial state.
            EndpointManagerEngine.LicenseChangeEvent = LicenseValidEvent;

            EndpointManagerEngine.CmcClientProvider = CmcClientProvider.GetInstance();
            EndpointManagerEngine.ResultStoreProvider = ResultStoreProvider.GetInstance();
            // One OS check gates two steps: connecting the CMC client here and starting the agent
            // host after the license poll.
            var isServerOsSupported = Utilities.IsServerOsSupported();
            if (isServerOsSupported)
            {
                InitializeCmcClientProvider();
            }

            Tracer.Info("Creating or opening key vault...", this);
            var keyVault = KeyVaultDbProvider.GetInstance();
            keyVault.Open();
            Tracer.Info("Vault opened.", this);

            // The access policy provider is started in the background, so Start does not wait for
            // it and continues at once; its field is assigned only once the task runs.
            Task.Run(() =>
            {
                accessPolicyExtender = SasAccessPolicyProvider.Instance;
                accessPolicyExtender.Start();
            });

            Tracer.Info("Starting loaded endpoint settings provider handler...", this);
            loadedEpSettingsProvidersHandler = new LoadedEpSettingsProvidersHandler();

            EndpointManagerEngine.CheckForAccessPoliciesRequireDeletion();

            Tracer.Info("Checking for failed config backups and starting timer", this);
            EndpointManagerEngine.StartFailedConfigBackupTimerIfNeeded();

            Tracer.Info("Starting job scheduler...", this);
            var schedulerTraceSource = ServiceTracing.InitTraceSource("JobScheduler");
            JobScheduler.Instance.Init(schedulerTraceSource);

            var subscriptionJob = new SubscriptionJob();
            JobScheduler.Instance.AddJob(subscriptionJob);

            var staleEndpointBackupCheckJob = new StaleEndpointBackupCheckJob();
            JobScheduler.Instance.AddJob(staleEndpointBackupCheckJob);

            var logArchiveJob = new LogArchiveJob();
            JobScheduler.Instance.AddJob(logArchiveJob);

            Tracer.Info("Starting config backup schedule", this);
            var configBackupJob = new ConfigBackupJob();
            JobScheduler.Instance.AddJob(configBackupJob);

            // The UI host opens regardless of OS support or license, so the UI can still connect
            // and show why the agent side is down.
            StartUiWcfServer();

            Tracer.Info("Checking license...", this);
            var licensePass = EndpointManagerEngine.LicensePoll();

            // Three outcomes: supported OS with a passing license opens the agent host; a
            // supported OS with a failing license only logs, leaving LicenseValidEvent to start
            // the host later; an unsupported OS only logs. Start returns true in every case.
            if (isServerOsSupported) {
                if (licensePass) {
                    StartManagerWcfServer();
                    // As on the licence event and the restart: commands to agents go through its queue.
                    EndpointManagerService.Start();
                }
                else {
                    Tracer.Info("Failed to start service because license is not valid", this);
                }

			} else {
            	Tracer.Info("Operating System not supported. Please install Lannoto Endpoint Manager on a server operating system.", this);
            }

            Tracer.Info("Plugin initialization done.", this);
            return true;
        }

        /// <summary>
        /// The UI host is bound to one contract, ICoreServiceManager, on a named pipe under the
        /// base address built by LocalWcf.
        /// </summary>
        private void StartUiWcfServer() {
            Tracer.Info($"Starting UI WCF server...", this);

            var baseAddress = new Uri(LocalWcf.Address("net.pipe://localhost/LannotoEndPointBackupManager"));
            uiServiceHost = new ServiceHost(typeof(CoreServiceProviderManager), baseAddress);

            // ReceiveTimeout of TimeSpan.MaxValue keeps idle UI sessions from being dropped, and
            // both size limits equal Int32.MaxValue so large responses are not rejected.
            var binding = new NetNamedPipeBinding {
                MaxBufferSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = 2147483647
            };

            // CoreServiceProviderManager is created per call by WCF, so its UI functions provider
            // is handed over through a static before the host opens.
            CoreServiceProviderManager.UiFunctionsProvider = uiFunctionsProvider;

            var serviceAddress = "net.pipe://localhost/LannotoEndPointBackupManager/CoreService";
            uiServiceHost.AddServiceEndpoint(typeof(ICoreServiceManager), LocalWcf.Binding(binding), LocalWcf.Address(serviceAddress));
            uiServiceHost.Open();
            // Mono's ServiceHost.Open (the net.tcp transaction flow element) leaves an active
            // ambient transaction on the calling thread; this thread's later config database
            // connections would enlist in it and lock out one another ("database is locked").
            // No transaction is meant here.
            System.Transactions.Transaction.Current = null;
        }

        /// <summary>
        /// Builds and opens a fresh agent host on every call. forceRecreateCert only affects the
        /// self-signed path, where it asks CertificateTools to create the certificate again.
        /// </summary>
        private void StartManagerWcfServer(bool forceRecreateCert = false) {
            Tracer.Info($"Starting Endpoint Manager WCF server...", this);

            var portNumber = ConfigurationManager.AppSettings["epm_port"] ?? "35483";
            var baseAddress = new Uri("net.tcp://localhost:%PORT%/LannotoEndPointBackupManager".Replace("%PORT%", portNumber));
            agentServiceHost = new ServiceHost(typeof(EndpointManagerService), baseAddress);

            Tracer.Info($"Checking SSL certificate...", this);
            var userSslCertInfo = ConfigProvider.GetInstance().GetUserSslCertInfo(true);
            // With no user certificate path configured, the manager installs and uses its own
            // self-signed certificate; otherwise the configured file is loaded with its password.
            if (string.IsNullOrEmpty(userSslCertInfo.Path)) {
                CertificateTools.Install("lannoto-epb-manager", forceRecreate: forceRecreateCert);
                Tracer.Info($"Using self-signed SSL certificate.", this);
                // The certificate is looked up by the same name it was just installed under.
                agentServiceHost.Credentials.ServiceCertificate.Certificate = CertificateTools.CertifcateExists("lannoto-epb-manager");
            } else {
                Tracer.Info($"Using SSL certificate {Utilities.MaskFilePaths(userSslCertInfo.Path)}.", this);
                agentServiceHost.Credentials.ServiceCertificate.Certificate = CertificateTools.LoadCertificate(userSslCertInfo.Path, userSslCertInfo.Password);
                // Once the certificate is loaded, the Password property on the returned settings
                // object is blanked.
                userSslCertInfo.Password = string.Empty;
            }

            // Agents must present a client certificate. Revocation is not checked, and acceptance
            // is decided only by CertificateValidator built with the agent certificate name.
            var auth = agentServiceHost.Credentials.ClientCertificate.Authentication;
            auth.RevocationMode = X509RevocationMode.NoCheck;
            auth.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.Custom;
            auth.CustomCertificateValidator = new CertificateValidator("lannoto-epb-agent");

            // Limits are set high for many long-lived agent sessions: up to 100,000 connections,
            // no receive timeout, and messages up to Int32.MaxValue bytes.
            var binding = new NetTcpBinding {
                MaxConnections = 100_000,
				MaxBufferSize = Int32.MaxValue,
				ReceiveTimeout = TimeSpan.MaxValue,
				MaxReceivedMessageSize = 2147483647
			};
            var netTcpSecurity = binding.Security;
            netTcpSecurity.Mode = SecurityMode.Transport;
            // Mono's net.tcp transport security does not implement SslProtocols (it throws), and
            // does not secure the channel: see the README's notes on running under Mono.
            if (Type.GetType("Mono.Runtime") == null) netTcpSecurity.Transport.SslProtocols = SslProtocols.Tls12;
            netTcpSecurity.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;

            var url = "net.tcp://localhost:%PORT%/LannotoEndPointBackupManager/ManagerService";
            url = url.Replace("%PORT%", portNumber);
            // The endpoint URL repeats the port substitution used for the base address so both
            // point at the same port.
            agentServiceHost.AddServiceEndpoint(typeof(IEndpointManagerService), binding, url);

			// Allows up to 10,000 concurrent calls and 100,000 sessions and instances, far above
			// the WCF defaults, so many agents can stay connected at once.
			var throttleBehaviors = new ServiceThrottlingBehavior {
				MaxConcurrentCalls = 10_000,
				MaxConcurrentSessions = 100_000,
				MaxConcurrentInstances = 100_000
            };

            agentServiceHost.Description.Behaviors.Add(throttleBehaviors);

            agentServiceHost.Open();
            System.Transactions.Transaction.Current = null; // as after uiServiceHost.Open
        }

        /// <summary>
        /// Aligns stored CMC settings with the IDs the client provider reports, then caches them
        /// and begins connecting.
        /// </summary>
        private void InitializeCmcClientProvider()
        {
            Tracer.Info($"Starting CMC client provider...", this);

            CmcClientProvider.UiFunctions = uiFunctionsProvider;
            var cmcClientProvider = CmcClientProvider.GetInstance();
            var cmcSettings = EndpointManagerEngine.GetCmcSettings();
            var clientId = cmcClientProvider.Access.GetClientId();
            var customerId = cmcClientProvider.Access.GetEntityId();

            // Settings are written back only when they exist and their client or customer ID
            // differs from the provider's. If no settings are stored, nothing is written and null
            // is passed to the cache.
            if (cmcSettings != null && (clientId != cmcSettings.ClientId || customerId != cmcSettings.CustomerEntityId))
            {
                cmcSettings.ClientId = clientId;
                cmcSettings.CustomerEntityId = customerId;
                EndpointManagerEngine.UpdateCmcSettings(cmcSettings);
            }

            cmcClientProvider.UpdateCmcSettingsCache(cmcSettings);
			// The connection task is not awaited, so Start goes on while it connects; state
			// changes come back through UpdateStatusEvent.
			cmcClientProvider.SocketClient.ConnectAsync();
		}

        /// <summary>
        /// Registered in Start as EndpointManagerService's counts callback and pushed to every
        /// connected UI client.
        /// </summary>
        public static void UpdateEndpointCountsEvent(EndpointCounts endpointCounts)
        {
            CoreServiceProviderManager.SendEndpointCountsToAllClients( endpointCounts );
		}

		/// <summary>
		/// Handles one job progress report. It updates the running job table, pushes the update to
		/// UI clients, and only for backup jobs with CMC connected sends an activity for every
		/// running job, not just this one. The table is then updated again with the final argument
		/// true.
		/// </summary>
		public static void UpdateProgressEvent(string endpointId, string machineName, JobProgress jobProgress)
        {
            EndpointManagerEngine.UpdateRunningJobs(endpointId, machineName, jobProgress);
            CoreServiceProviderManager.SendEndpointProgressUpdateToAllClients(endpointId, jobProgress);

            var cmcClient = CmcClientProvider.GetInstance();
            if (CmcClientProvider.IsConnected() && IsCmcAllowedEvent(jobProgress))
            {
                var machineId = Utilities.GetMachineName();
				var clientId = EndpointManagerEngine.CmcClientProvider.Access.GetClientId();
                var endpointActivities = new List<WelleRix.Contracts.Dto.Activity.Endpoint.EndpointActivity>();
                // For example, with three running jobs a single backup progress report broadcasts
                // a list of three activities, each tagged with this machine's name and the CMC
                // client ID.
                foreach (var runningJob in EndpointManagerEngine.RunningJobs.Values) {

                    var endpointActivity = JobProgressMapper.ToEndpointActivity(runningJob.JobProgress, runningJob.EndpointId, runningJob.EndpointName, machineId, clientId);
                    endpointActivities.Add(endpointActivity);
                }

                cmcClient.SocketClient.BroadcastActivity(endpointActivities);
			}

            EndpointManagerEngine.UpdateRunningJobs(endpointId, machineName, jobProgress, true);
        }

        /// <summary>
        /// Only Backup operations reach the CMC activity broadcast; every other operation type
        /// returns false.
        /// </summary>
        private static bool IsCmcAllowedEvent(JobProgress jobProgress)
        {
            var jobOperationType = jobProgress.JobOperationType;

            if (jobOperationType == JobOperationTypes.Backup) {
				return true;
			}

			return false;
		}

        /// <summary>
        /// Every exception is caught and logged, so a failure here never reaches the CMC provider
        /// that raised the event. The UI is told first; only on Connected are installation details
        /// sent, and pending reporting and billing entries are sent only when SyncData returns
        /// true.
        /// </summary>
        public static void UpdateStatusEvent(object sender, CmcConnectionState cmcConnectionState)
        {
	        try {
		        CoreServiceProviderManager.CmcConnectionStateEvent(sender, cmcConnectionState);

                if (cmcConnectionState.CmcConnectionStatus == CmcConnectionStatus.Connected) {
			        EndpointManagerEngine.UpdateInstallationDetails();
			        
                    if (EndpointManagerService.SyncData()) {
				        var cmcClient = CmcClientProvider.GetInstance();
				        cmcClient.Reporting.SyncOperationHistory();
				        cmcClient.Reporting.SendPendingStorageHistoryEntries();
				        cmcClient.Billing.SendPendingSubscriptionUsageEntries();
			        }
		        }
	        }
	        catch (Exception ex) {
		        Tracer.Error("CMC connection state update failed.", ex, typeof(MainPlugin));
	        }
        }

        /// <summary>
        /// Forwards a notification to the UI clients through CoreServiceProviderManager.
        /// </summary>
        public static void NotificationEvent(object sender, NotificationDetailsBrief notificationDetailsBrief) {
            CoreServiceProviderManager.OnNotificationEvent(sender, notificationDetailsBrief);
		}

		/// <summary>
		/// Shutdown order matters: CMC is disconnected first, then client connections are closed
		/// before each host so hosts are not kept waiting. Jobs, the callback queue and background
		/// providers stop after the hosts. Each stage has its own catch so a failure is logged and
		/// the next stage still runs.
		/// </summary>
		public void Stop()
        {
            Tracer.Info($"Attempting to disconnect from CMC", this);
            CmcClientProvider.GetInstance().SocketClient.Disconnect();

            Tracer.Info($"Stopping UI WCF server...", this);
            try
            {
                CoreServiceProviderManager.CloseClientConnections();
                uiServiceHost?.Close();
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to stop UI WCF server.", ex, this);
            }

            Tracer.Info($"Stopping Endpoint Manager WCF server...", this);
            try
            {
                EndpointManagerService.CloseAgentConnections();

                // Close with a timeout - https://docs.microsoft.com/en-us/dotnet/framework/wcf/samples/closing-and-timeouts
                // Also make sure stop happens after close because it can take time for endpoints to disconnect
                // Have changed the timeout to 3 seconds to give us a slightly quicker uninstall
                try {
                    // If agents do not disconnect within three seconds the host is aborted
                    // instead, and EndpointManagerService.Stop runs after either outcome.
                    agentServiceHost?.Close(TimeSpan.FromSeconds(3));
                } catch (TimeoutException) {
                    agentServiceHost?.Abort();
                }

                EndpointManagerService.Stop();
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to stop agent WCF server.", ex, this);
            }

            Tracer.Info($"WCF servers stopped.", this);


            Tracer.Info($"Cancelling pending jobs...", this);
            try
            {
                // Cancels the jobs registered with the scheduler in Start.
                JobScheduler.Instance.AbortAllJobsWithType(false, null);
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to stop scheduled jobs.", ex, this);
            }
			
            Tracer.Info($"Closing callback queue...", this);
            try
            {
                CallbackQueueManager.GetInstance().Close();
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to close callback queue.", ex, this);
            }

            Tracer.Info($"Stopping access policy extender...", this);
            try {
                accessPolicyExtender?.Dispose();
            }
            catch (Exception ex) {
                Tracer.Error("Failed to stop access policy extender.", ex, this);
            }

            Tracer.Info($"Disposing loaded endpoint settings providers handler...", this);
            try {
                loadedEpSettingsProvidersHandler?.Dispose();
            }
            catch (Exception ex) {
                Tracer.Error("Failed to dispose loaded endpoint settings providers handler.", ex, this);
            }

            Tracer.Info("Plugin stopped.", this);
		}

		/// <summary>
		/// Returning null gives the remote object an unlimited lease, so the host's proxy to this
		/// plugin does not expire while the service runs.
		/// </summary>
		public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// A valid license starts the agent host only when it is null, Closed or Closing; any other
        /// state counts as already started. An invalid license stops it only when Opened or
        /// Opening. Stopping closes agent connections first, then the host, then
        /// EndpointManagerService.
        /// </summary>
        public void LicenseValidEvent(object sender, bool isLicenseValid)
        {
            Tracer.Info($"Handling license event");
            if (agentServiceHost != null) {
                Tracer.Info($"Service state: {agentServiceHost.State}");
            }

            if (isLicenseValid) {
                if (agentServiceHost != null && (agentServiceHost.State == CommunicationState.Closed || agentServiceHost.State == CommunicationState.Closing)) {
                    Tracer.Info($"License is valid service state close, re-starting the service");
					// Builds a new host instance, because a closed ServiceHost cannot be reopened.
					StartManagerWcfServer();
                    EndpointManagerService.Start();
                    Tracer.Info($"Service has been restarted");
                } else  if (agentServiceHost == null) {
                    StartManagerWcfServer();
                    EndpointManagerService.Start();
                } else {
                    Tracer.Info($"Service was already started did not need to restart");
                }
            } else {
                if (agentServiceHost != null && (agentServiceHost.State == CommunicationState.Opened || agentServiceHost.State == CommunicationState.Opening)) {
                    Tracer.Info($"License is invalid and service is started, attempting to switch of service");

                    try
                    {
						EndpointManagerService.CloseAgentConnections();
                        agentServiceHost?.Close(); 
                        EndpointManagerService.Stop();
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error("Failed to stop agent WCF server.", ex, this);
                    }

                    Tracer.Info($"Service successfully stopped");
                } else {
                    Tracer.Info($"License is invalid, but service already switched off");
                }
            }
        }

        /// <summary>
        /// Enforces TLS 1.2 and remote certificate validation before any connection is made, then
        /// creates the base directory. A failure to restrict its permissions is only a warning, so
        /// startup continues with inherited permissions.
        /// </summary>
        private void SetupEnvironment()
        {
            var securitySettings = new CommunicationSecuritySettings();
            var secProvider = new CommunicationSecurityProvider(securitySettings);
            secProvider.EnforceTls12();
            secProvider.EnforceRemoteCertificateValidation();

            var baseDir = Paths.GetBaseDir();
            Directory.CreateDirectory(baseDir);
            try {
                Utilities.DisablePermissionInheritance(baseDir);
                Utilities.RemoveBuiltInUsersPermission(baseDir);
            } catch (Exception ex) {
                Tracer.Warn($"Failed to set profile folder permissions on {baseDir}.", ex, this);
            }
            Utilities.CreateDirectories();

            // Overrides are read after the directories exist and before any agent host opens, so
            // the changed constants apply to agent sessions from the start.
            CheckOverrides();
        }

        private void CheckOverrides()
        {
            CheckAgentProtocolVersionOverride();
            CheckAgentInactiveTimeOverride();
        }

        /// <summary>
        /// A file containing 00:30:00 sets the maximum agent inactivity to 30 minutes. If reading
        /// or TimeSpan.Parse fails, the error is logged and the previous value stays.
        /// </summary>
        private void CheckAgentInactiveTimeOverride()
        {
            try {
                var maxAgentInactivityOverridePath = Path.Combine(Paths.GetOverridesDir(), "agent_max_inactive_time.txt");
                var maxAgentInactivityOverrideExists = File.Exists(maxAgentInactivityOverridePath);
                Tracer.Info($"Agent Inactive time override exists: {maxAgentInactivityOverrideExists}", this);
                if (maxAgentInactivityOverrideExists) {
                    Common.Constants.MaxAgentInactivityTime = TimeSpan.Parse(File.ReadAllText(maxAgentInactivityOverridePath));
                    Tracer.Info(
                        $"Max agent inactivity time override: {Common.Constants.MaxAgentInactivityTime}",
                        this);
                }
            } catch (Exception ex) {
                Tracer.Error("Failed to check agent inactive time override.", ex, this, nameof(CheckAgentInactiveTimeOverride));
            }
        }

        /// <summary>
        /// A file containing 3 sets the agent protocol version to 3. Text that int.Parse rejects is
        /// logged and leaves the existing value unchanged.
        /// </summary>
        private void CheckAgentProtocolVersionOverride()
        {
            try {
                var agentProtocolVersionOverridePath = Path.Combine(Paths.GetOverridesDir(), "agent_protocol_version.txt");
                var agentProtocolVersionOverrideExists = File.Exists(agentProtocolVersionOverridePath);
                Tracer.Info($"Allowed agent protocol version override exists: {agentProtocolVersionOverrideExists}", this);
                if (agentProtocolVersionOverrideExists) {
                    Common.Constants.AgentProtocolVersion = int.Parse(File.ReadAllText(agentProtocolVersionOverridePath));
                    Tracer.Info($"Agent protocol version override: {Common.Constants.AgentProtocolVersion}", this);
                }
            } catch (Exception ex) {
                Tracer.Error("Failed to check for an agent protocol version override.", ex, this);
            }
        }

        /// <summary>
        /// Creates the plugin log, then applies ServiceTracing.Configure to every trace source the
        /// manager reports as registered, but only to those carrying a component name property. Any
        /// failure here is swallowed, leaving tracing unconfigured instead of stopping Init.
        /// </summary>
        private static void ConfigureCommonTracer()
        {
            // Wrapped in try-catch because running from PowerShell console (dev environment),
            // we don't have write permissions to the C:\ProgramData directory.
            try {
                var logFilename = $"MainPlugin.log";
                ServiceTracing.CreatePluginLog(Path.Combine(Paths.GetLogDir(), logFilename), "MainPlugin");

                TraceSourceManager.Instance.OnRegisterSource
                    .Where(source => source.HasProperties && source.Properties.ContainsKey(ServiceTracing.componentNameKey))
                    .Subscribe(source => ServiceTracing.Configure(source));
            }
            catch { }
        }

        /// <summary>
        /// Raised through the UI functions provider. It runs in a strict order: close agent
        /// connections, close the host, stop the service, build a new host with the optional
        /// certificate recreation, then start the service. An exception stops the sequence at that
        /// step and is logged, which can leave the agent host closed until the next restart or
        /// license event.
        /// </summary>
        public void RestartAgentService(object sender, bool forceRecreateCert)
        {
            try {
                Tracer.Info($"Restart service triggered");
                EndpointManagerService.CloseAgentConnections();
                Tracer.Info($"Endpoint connections closed, closing service");

                agentServiceHost?.Close();
                Tracer.Info($"Service closed, stopping manager engine");

                EndpointManagerService.Stop();
                Tracer.Info($"Manager engine stopped, starting service");

                StartManagerWcfServer(forceRecreateCert);
                Tracer.Info($"Service started, starting manager engine");

                EndpointManagerService.Start();
                Tracer.Info($"Manager engine started");
            }
            catch (Exception ex) {
                Tracer.Error("Failed to restart service", ex, this);
            }
        }
    }
}
