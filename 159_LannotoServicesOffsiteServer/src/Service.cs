/*
 * Runs an off-site server as a Topshelf-controlled service: Start opens the configuration
 * database, repairs retention data, sets up shared store state under a cross-process mutex, and
 * then opens the REST, replication-data, bus and UI endpoints, log rotation and metrics. The
 * listening ports come from the options read inside the mutex section, and that options component
 * is released only at the end of startup, after its ports have been used. A two-hour timer trims
 * the data-transfer temp folder. A separate five-minute timer, started by the constructor,
 * compares each replication host's live operating-system type with the stored one and writes any
 * change back. Stop closes endpoints and rotators one by one, swallowing their errors, and
 * releases the shared store state in reverse order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Registry;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.OffsiteServer.Data.Bus;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Providers.HostManagement;
using Lannoto.Providers.Installers;
using Lannoto.Providers.Logging;
using Lannoto.Providers.Metrics;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Providers.OffsiteServer.Config.Helpers;
using Lannoto.Providers.Overrides;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Providers.Security;
using Lannoto.Providers.SblStore;
using Lannoto.Services.OffsiteServer.Library.Mappers;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.BusTcpServer;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Replication;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Rest;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.UiRemote;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Services.OffsiteServer
{
    using System.Net;
    using Lannoto.Common.Castle;
    using Lannoto.Common.Utils;
    using Lannoto.Resources.Strings;
    using Topshelf;
    // Topshelf's own Host interface would hide the configuration's host here.
    using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
    using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

    /// <summary>
    /// Topshelf control
    /// topshelf
    /// </summary>
    public class Service : ServiceControl
    {
        /// <summary>
        /// Guards connectivityTestInProgress; static, so it is shared by every Service instance in
        /// the process.
        /// </summary>
        private static readonly object ConnectivityTestLock = new object();

        // Mono's net.tcp listener cannot listen on the unspecified address: under Mono the server's
        // ports open on the loopback address.
        private static readonly IPAddress ListenAddress = Type.GetType("Mono.Runtime") != null ? IPAddress.Loopback : IPAddress.Any;

        /// <summary>
        /// The control service host.
        /// </summary>
        private ServiceHost controlServiceHost;

        /// <summary>
        /// The data service host.
        /// </summary>
        private ServiceHost dataServiceHost;

        /// <summary>
        /// The ui service host.
        /// </summary>
        private ServiceHost uiServiceHost;

        /// <summary>
        /// The replication data service host.
        /// </summary>
        private ServiceHost repliationDataServiceHost;

        /// <summary>
        /// The bus resources
        /// </summary>
        private BusTcpServer busServer;

        /// <summary>
        /// Built near the end of startup from the configuration provider, the registry worker id,
        /// the CMC manager and the profile folder.
        /// </summary>
        private ObsMetricProvider metricProvider;

        /// <summary>
        /// The log rotator.
        /// </summary>
        private ILogRotator logRotator;

        /// <summary>
        /// Rotates the connector logs; kept apart from logRotator so that either can fail or stop
        /// without affecting the other.
        /// </summary>
        private ILogRotator connectorLogRotator;
        
        /// <summary>
        /// Supplies every provider, logger and manager used here; the constructor rejects null, so
        /// later members use it without checks.
        /// </summary>
        private readonly IOffsiteServerProviderFactory providerFactory;

        /// <summary>
        /// The timer.
        /// </summary>
        private readonly System.Timers.Timer cleanDataTransferTempTimer = new System.Timers.Timer();

        /// <summary>
        /// True while a connectivity pass runs; a timer tick that finds it set returns at once
        /// instead of overlapping the running pass.
        /// </summary>
        private static bool connectivityTestInProgress;

        /// <summary>
        /// Created in the constructor, not in Start, so connectivity checks run whether or not
        /// Start has been called.
        /// </summary>
        private readonly System.Threading.Timer hostConnectivityTimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="Service" /> class.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">providerFactory</exception>
        public Service(IOffsiteServerProviderFactory providerFactory)
        {
            // A null factory would fail at the first provider call, so it is rejected here with
            // the parameter name.
            if (providerFactory == null)
            {
                throw new ArgumentNullException("providerFactory");
            }
            this.providerFactory = providerFactory;
            
            // First tick after 15000 ms (15 s), then every 300000 ms (5 minutes); ticks run on
            // thread-pool threads, hence the lock in the callback.
            this.hostConnectivityTimer = new System.Threading.Timer(this.ConnectivityCheckElapsed, null, 15000, 300000);
        }
        
        /// <summary>
        /// Timer callback that records OS changes for replication hosts; at most one pass runs at a
        /// time, and a tick arriving during a pass is dropped, not queued.
        /// </summary>
        private void ConnectivityCheckElapsed(object state)
        {
            // Test and set happen under one lock so two ticks cannot both see false and both start
            // a pass.
            lock (ConnectivityTestLock)
            {
                if (connectivityTestInProgress)
                {
                    return;
                }

                connectivityTestInProgress = true;
            }

            try
            {
                List<ReplicationHost> replicationHosts;
                List<Cluster> clusters;
                // Hosts and clusters are copied into lists and the unit of work is disposed before
                // any host is contacted, so it is not held open during remote calls.
                using (IConfigUow uow = this.providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    replicationHosts = uow.ReplicationHosts.Get();
                    clusters = uow.Clusters.Get();
                }

                // Each host has its own try block: a failure on one host is logged and the loop
                // goes on to the next.
                foreach (ReplicationHost replicationHost in replicationHosts)
                {
                    try
                    {
                        Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOsVersion;
                        // First throws when no cluster matches the host's ClusterFk; the per-host
                        // catch logs it and that host is skipped.
                        Cluster cluster = clusters.First(f => f.ClusterId == replicationHost.ClusterFk);
                        Host host = ReplicationHostMapper.ToHost(replicationHost, cluster);
                        hostOsVersion = this.GetHostOsVersion(host);

                        // GetHostOsVersion returns the stored value when the query fails, so a
                        // failed query leads to no write here.
                        if (hostOsVersion != replicationHost.HostOperatingSystemType)
                        {
                            // A fresh unit of work is opened only for a host whose type changed,
                            // and it is saved only when the update reports success.
                            using (IConfigUow uow = this.providerFactory.ConfigProvider.GetConfigUow(false))
                            {
                                if (uow.ReplicationHosts.UpdateHostOperatingSystemType(replicationHost.Id, hostOsVersion))
                                {
                                    Lannoto.Common.Tracing.Tracer.Info(
                                        $"HostOperatingSystemType for Host ID: {replicationHost.Id} " +
                                        $"has been set to {hostOsVersion} from {replicationHost.HostOperatingSystemType}",
                                        this);
                                    uow.SaveChanges();
                                }
                                else
                                {
                                    Lannoto.Common.Tracing.Tracer.Error(
                                        $"Failed to update replication host {replicationHost.Id} OS type from " +
                                        $"{replicationHost.HostOperatingSystemType} to {hostOsVersion}",
                                        this);
                                    // Thrown inside the per-host try, so it ends up logged by the
                                    // catch below and the loop continues with the next host.
                                    throw new Exception("ALTERR_CONFIGREPOS_199|^|" + replicationHost.Id);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Lannoto.Common.Tracing.Tracer.Error("Error: An error has been encountered while checking host " + replicationHost.Id, ex, this);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when reading hosts or clusters fails; no host is checked in that pass.
                Lannoto.Common.Tracing.Tracer.Error("An exception occurred in Handle Hosts Connectivity", ex, this);
            }
            finally
            {
                // Clearing the flag in finally lets the next tick run even after an exception.
                lock (ConnectivityTestLock)
                {
                    connectivityTestInProgress = false;
                }
            }
        }

        /// <summary>
        /// Asks the environment provider matching the host type for the OS: the local Hyper-V
        /// provider when the host is local, the remote Hyper-V provider otherwise, and the VMware
        /// provider for VMware hosts.
        /// </summary>
        private HostOperatingSystemType GetHostOsVersion(Host host)
        {
            try
            {
                if (host.HostType == HostType.HyperV)
                {
                    if (host.IsLocalHost())
                    {
                        return this.providerFactory.GetHyperVLocalHostEnvironmentProvider().GetOperatingSystem(host);
                    }

                    return this.providerFactory.GetHyperVRemoteEnvironmentProvider(this.providerFactory.DefaultLogger).GetOperatingSystem(host);
                }

                if (host.HostType == HostType.VMware)
                {
                    return this.providerFactory.GetVmwareHostEnvironmentProvider(this.providerFactory.DefaultLogger).GetOperatingSystem(host);
                }

                // Any other host type yields Unknown, and the caller stores that as the new type
                // when it differs from the recorded one.
                return HostOperatingSystemType.Unknown;
            }
            catch (Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Error("Failed to get host OS version", ex, this);
                // Returning the host's current value makes the caller see no change, so a failed
                // query never overwrites the stored type.
                return host.HostOperatingSystemType;
            }
        }

        /// <summary>
        /// The start.
        /// </summary>
        /// <param name="hostControl">
        /// The host control.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool Start(HostControl hostControl)
        {
            // Topshelf entry point; it returns true in every case, so a startup failure is only
            // logged and the host process keeps running.
            try
            {
                this.Start();
                this.cleanDataTransferTempTimer.Start();
            }
            catch (Exception e)
            {
                // Logging sits in its own try because the factory or its logger may be what
                // failed; a second failure here is dropped.
                try
                {
                    // Either provider or provider.DefaultLogger could be throwing exception at this point of time
                    this.providerFactory?.DefaultLogger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to start service", e);
                }
                catch (Exception)
                {
                    // Do nothing
                }
            }

            return true;
        }

        /// <summary>
        /// The start.
        /// </summary>
        private void Start()
        {
            // 7200000 ms is 2 hours between runs of CleanDataTransferTempHelper.
            this.cleanDataTransferTempTimer.Interval = 7200000; //Interval that the task will run every 2 hours
            this.cleanDataTransferTempTimer.Elapsed += this.CleanDataTransferTempHelper;
            this.cleanDataTransferTempTimer.Enabled = true;
            // The schema is created before CheckV8MigrateAndFix reads the Globals and
            // EntityRetentionPolicies tables through the configuration provider.
            CreateConfigSchema();
            CheckV8MigrateAndFix();

            // The store service details that the controllers hand to the store carry this installation id
            // (as the engine's start sets it).
            Lannoto.Providers.Deduplication.Providers.StoreServiceProvider.Instance.InstallationId = Guid.Parse(SblCommonHelper.SetInstallationIdIfNotExists(this.providerFactory.ConfigProvider));
            // Declared outside the mutex block because config supplies the bus and UI ports after
            // the block and component is released only at the end of Start.
            IComponentWrapper<IOBSConfigOptions> component = null;
            IOBSConfigOptions config = null;
            // A named mutex is visible to other processes, so processes opening the same name
            // cannot run this initialization section at the same time.
            using (var mutex = new System.Threading.Mutex(false, "Lannoto Startup Sync Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3"))
            {
                bool hasHandle = false;
                try
                {
                    try
                    {
                        // Waits at most 20 seconds; on timeout hasHandle stays false and startup
                        // goes on without the mutex, and finally then does not release it.
                        hasHandle = mutex.WaitOne(new TimeSpan(0, 0, 0, 20));
                    }
                    catch (System.Threading.AbandonedMutexException)
                    {
                        // The previous owner crashed; the mutex is now ours and startup continues.
                        hasHandle = true;
                    }
                    // The server state is initialized before the store state, and Stop releases
                    // them in the reverse order.
                    SblServerHelper.InitializeInception(this.providerFactory.ProfileFolderProvider);
                    SblStoreHelper.InitializeInception(this.providerFactory.ProfileFolderProvider, true, true);
                    
                    // Security options are applied from the store state before the options
                    // component is read and before any endpoint opens.
                    SecurityOptionsHelper.ApplySecurityOptions(SblStoreHelper.GetInception());
                    component = SblStoreHelper.GetInception().GetOptions<IOBSConfigOptions>(false);
                    config = component.Component;
                    
                    try
                    {
                        // The REST service receives the bus port so it can refer to the bus
                        // endpoint started later in this method.
                        var osRestService = new OffsiteServerRestService(this.providerFactory, config.BusPort);
                        // Each endpoint has its own try block: a failure leaves that host null,
                        // which Stop skips, and startup goes on with the other endpoints.
                        this.controlServiceHost = RestServiceFactory.BuildService(osRestService, this.providerFactory, "OffsiteServerRestService", ListenAddress, config.ControlPort);
                    }
                    catch (Exception e)
                    {
                        this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize OffsiteServerRestService", e);
                    }

                    try
                    {
                        // The replication data service reuses the REST service's Authorize method,
                        // so both endpoints apply the same authorization.
                        ReplicationDataService replicationDataService = new ReplicationDataService(
                            ReplicationTargetManager.GetInstance(this.providerFactory),
                            this.providerFactory.ReplicationTargetFileUploader,
                            OffsiteServerRestService.Authorize,
                            this.providerFactory.ReplicationLogger);
                        this.repliationDataServiceHost = ReplicationDataServiceFactory.BuildService(replicationDataService, this.providerFactory);
                    }
                    catch (Exception e)
                    {
                        this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize ReplicationDataService", e);
                    }
                    
                    try
                    {
                        // InitializeVmwareConfig catches its own exceptions; this outer catch
                        // covers anything that still escapes.
                        this.InitializeVmwareConfig();
                    }
                    catch (Exception e)
                    {
                        this.providerFactory.DefaultLogger.Trace(
                            this,
                            MethodBase.GetCurrentMethod(),
                            "VDDK process cannot be started.",
                            e);
                    }
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    // Abandonment reported here also gives ownership, so setting the flag lets
                    // finally release the mutex.
                    hasHandle = true;
                }
                finally
                {
                    try
                    {
                        // ReleaseMutex throws when the thread does not own the mutex, so it is
                        // called only after a successful wait or an abandoned one.
                        if (hasHandle)
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                    catch (Exception e)
                    {
                        this.providerFactory.DefaultLogger.Trace("Start", "Failed to Release StartupSync Mutex", e);
                    }
                }
            }

            IJobManager jobManager = null;
            try
            {
                // Reading JobManager may throw; in that case the bus server is not built and
                // startup goes on with the remaining services.
                jobManager = this.providerFactory.JobManager;
            }
            catch (Exception e)
            {
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to get Job Manager", e);
            }

            if (jobManager != null)
            {
                try
                {
                    // A second build while a bus server exists is refused; the exception is caught
                    // below, so the existing server stays in use.
                    if (this.busServer != null)
                    {
                        throw new InvalidOperationException("Bus service is already started");
                    }

                    // Listens on ListenAddress at the configured bus port; config is still valid
                    // here because component is released only at the end of Start.
                    this.busServer = BusServiceManager.BuildService(
                        this.providerFactory.JobManager,
                        100,
                        new BusConnectionDetails { ListenEndPoint = new IPEndPoint(ListenAddress, config.BusPort) });
                }
                catch (Exception e)
                {
                    this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize BusService", e);
                }
            }
            
            // Runs in the background so Start does not wait on the CMC status query or on marking
            // replication and boot statuses as failed.
            Task.Factory.StartNew(() =>
            {
                LoadAosCmcManager();
                this.providerFactory.ReplicationSummaryProvider.MarkReplicationAndBootStatusAsFailed();
            });

            IProfileFolderProvider profileFolderProvider = this.providerFactory.ProfileFolderProvider;
            try
            {
                // The override is read from the path given by the profile folder provider; its
                // nullable value is handed unchanged to the UI service.
                int? sessionMaximumDurationOverride = new Override<int?>(
                    this.providerFactory.DefaultLogger,
                    profileFolderProvider.SessionMaximumDurationOverridePath).GetValue(false);
                WindowsServiceProvider windowsServiceProvider = new WindowsServiceProvider();
                var profileMigrationProvider = new ProfileMigrationProvider(profileFolderProvider, windowsServiceProvider);

                var offsiteServerUiService = new OffsiteServerUiService(
                    this.providerFactory,
                    profileMigrationProvider,
                    sessionMaximumDurationOverride);

                // PostInitializeOperations runs only after the UI host is built; if building
                // throws, it is skipped and the failure is logged.
                this.uiServiceHost = UiServiceFactory.BuildService(offsiteServerUiService, this.providerFactory, "OffsiteServerUiService", ListenAddress, config.UiServicePort);

                offsiteServerUiService.PostInitializeOperations();
            }
            catch (Exception e)
            {
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize OffsiteServerUiService", e);
            }

            try
            {
                var logRotationProvider = new LogRotationProvider(
                    this.providerFactory.DefaultLogger,
                    profileFolderProvider.LogFolderParent,
                    profileFolderProvider.LogArchiveFolder,
                    256,
                    2048);
                // Rotates the folder under LogFolderParent into LogArchiveFolder; the numeric
                // limits 256 and 2048 are passed to the provider unchanged.
                this.logRotator = new LogRotator(this.providerFactory.DefaultLogger, logRotationProvider);
                Tracer.Debug("Folder to be archived: " + profileFolderProvider.LogFolderParent, this);
                this.logRotator.Start();
            }
            catch (Exception e)
            {
                Tracer.Debug("Failed to enable log rotation", e, this);
                // Clears a rotator that was created but failed to start, so Stop does not try to
                // stop it again.
                StopLogRotator();
            }

            try
            {
                var logRotationProvider = new LogRotationProvider(
                    this.providerFactory.DefaultLogger,
                    profileFolderProvider.ConnectorOffsiteServerLogsParent,
                    profileFolderProvider.ConnectorOffsiteServerLogsArchive,
                    256,
                    2048);
                this.connectorLogRotator = new LogRotator(this.providerFactory.DefaultLogger, logRotationProvider);
                Tracer.Debug("Folder to be archived: " + profileFolderProvider.ConnectorOffsiteServerLogsParent, this);
                // Same setup as the main log rotator, but for the connector log folder and its
                // archive, each with its own try block.
                this.connectorLogRotator.Start();
            }
            catch (Exception e)
            {
                Tracer.Debug("Failed to enable connector log rotation", e, this);
                StopConnectorLogRotator();
            }

            // The worker id is read from the local machine registry under the given key and value
            // name and passed to the metric provider.
            var workerId = RegistryUtilities.GetHklmRegistryKey(
                "SOFTWARE\\Vellarel\\VellarelBackup\\OffsiteWorkerDetails",
                "offsiteWorkerId",
                this.providerFactory.DefaultLogger);
            this.metricProvider = new ObsMetricProvider(
                this.providerFactory.ConfigProvider, 
                workerId, 
                this.providerFactory.AosCmcManager,
                this.providerFactory.ProfileFolderProvider.ProfileFolderParent);


            // Null when startup failed before the options were read; releasing the component is
            // the last step because its values are used above.
            if (component != null)
            {
                component.Release();
            }
        }

        /// <summary>
        /// Builds a ConfigProvider directly on the configuration database file, with foreign-key
        /// support off, only so it can create the schema.
        /// </summary>
        private void CreateConfigSchema()
        {
            IDatabase db = this.providerFactory.GetIDatabaseInstance(DefaultSources.Main);
            ConnectionStringDetails connDetails = new ConnectionStringDetails
            {
                DataSource = this.providerFactory.ProfileFolderProvider.ConfigDatabasePath,
                ForeignKeySupport = false,
                Password = ""

            };
            
            DataDefinitionBuilder databaseBuilder = new DataDefinitionBuilder(db, connDetails);            
            ConfigProvider databaseProvider = new ConfigProvider(db, databaseBuilder, connDetails, null);
            databaseProvider.CreateConfigSchema();
        }

        /// <summary>
        /// One-time repair of entity retention policies, skipped unless the
        /// InstallationMigratedToV9 global parses to 1 or more.
        /// </summary>
        private void CheckV8MigrateAndFix()
        {
            try
            {
                using (var uow = this.providerFactory.ConfigProvider.GetConfigUow(false))
                {
                    // Only run if we know for sure that v9 migration successfully took place
                    int v9Migration = 0;
                    // A missing global gives a null value; TryParse then fails and leaves 0, so
                    // the repair is skipped.
                    int.TryParse(uow.Globals.Get("InstallationMigratedToV9")?.Value, out v9Migration);
                    if (v9Migration >= 1)
                    {
                        // Get key
                        // Check if its set to fix it or already fixed (or running the fix)
                        int fix = 0;
                        int.TryParse(uow.Globals.Get("FixEntityRetentionPolicyIssue")?.Value, out fix);
                        // Values 0, 1 and 2, including a missing or non-numeric value read as 0,
                        // run the repair; 3 means done. Example: flag missing, so delete runs and
                        // the flag becomes 3, and the next start skips it.
                        if (fix == 0 || fix == 1 || fix == 2)
                        {
                            // Remove all incorrectly migrated entity retention policy but user defined ones
                            int deletedCount = uow.EntityRetentionPolicies.DeleteV8Entries();

                            // Set key to fixed
                            Global fixed_ = new Global { Key = "FixEntityRetentionPolicyIssue", Value = "3" }; // Fixed key value is 3
                            // The deletion and the new flag value are saved together by the
                            // SaveChanges below.
                            uow.Globals.Set(fixed_);

                            uow.SaveChanges();

                            // Log what was done
                            Tracer.Debug($"Deleted {deletedCount} entity retention policies that were not migrated correctly from V8", this);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is only logged; the flag stays unchanged, so the repair is tried again
                // on the next start.
                Tracer.Debug("Failed to check and try fix entity retention policy table", e, this);
            }
        }

        /// <summary>
        /// The stop.
        /// </summary>
        /// <param name="hostControl">
        /// The host control.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        public bool Stop(HostControl hostControl)
        {
            // Stop Timer
            this.Stop();
            // Always reports success to Topshelf; the private Stop handles each of its own
            // failures.
            return true;
        }

        /// <summary>
        /// The stop.
        /// </summary>
        private void Stop()
        {
            // Stopping the timer first prevents a temp-folder trim from starting while services
            // are being closed.
            try
            {
                this.cleanDataTransferTempTimer.Stop();
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Replication Timer stopped ");
            }
            catch (Exception e)
            {
                this.providerFactory.DefaultLogger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    "Replication Timer during stop",
                    e);
            }

            if (this.controlServiceHost != null)
            {
                // Each host closes in its own try so one failure does not keep the others open;
                // setting it to null lets a later Stop skip it.
                try
                {
                    this.controlServiceHost.Close();
                    this.controlServiceHost = null;
                }
                catch
                {
                }
            }

            if (this.dataServiceHost != null)
            {
                try
                {
                    this.dataServiceHost.Close();
                    this.dataServiceHost = null;
                }
                catch
                {
                }
            }
            if (this.repliationDataServiceHost != null)
            {
                // The replication host is closed by its factory's SafeCloseDataService instead of
                // a direct Close call.
                ReplicationDataServiceFactory.SafeCloseDataService(this.repliationDataServiceHost);
            }

            if (this.uiServiceHost != null)
            {
                try
                {
                    this.uiServiceHost.Close();
                    this.uiServiceHost = null;
                }
                catch
                {
                }
            }

            if (this.busServer != null)
            {
                try
                {
                    this.busServer.Close();
                    this.busServer = null;
                }
                catch
                {
                }
            }

            this.StopLogRotator();
            this.StopConnectorLogRotator();

            // Store state is released before server state, the reverse of the order in which Start
            // initialized them.
            SblStoreHelper.ReleaseInception();
            SblServerHelper.ReleaseInception();
        }

        /// <summary>
        /// Stops the main log rotator and clears the field; any error is swallowed so shutdown goes
        /// on.
        /// </summary>
        private void StopLogRotator()
        {
            if (this.logRotator != null)
            {
                try
                {
                    this.logRotator.Stop();
                    this.logRotator = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The null-conditional call makes this a no-op when no connector rotator was created.
        /// </summary>
        private void StopConnectorLogRotator()
        {
            try
            {
                this.connectorLogRotator?.Stop();
                this.connectorLogRotator = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reading the CMC status starts the factory's CMC manager; the status and disconnect
        /// reason are only logged, and failures are swallowed inside this background task.
        /// </summary>
        private void LoadAosCmcManager()
        {
            try
            {
                MspStatus cmcStatus = this.providerFactory.AosCmcManager.GetCmcStatus();
                this.providerFactory.DefaultLogger.Trace(
                    this,
                    MethodBase.GetCurrentMethod(),
                    $"OBS CP Connection status {cmcStatus.ConnectionStatus} - {cmcStatus.DisconnectedReason}");
            }
            catch (Exception e)
            {
                this.providerFactory.DefaultLogger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot initialize OBSCmcManager", e);
            }
        }

        /// <summary>
        /// The clean data transfer helper.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void CleanDataTransferTempHelper(object sender, ElapsedEventArgs e)
        {
            // By default the temp folder is DataTransferTemp under the profile folder; a non-empty
            // TempFolderOverride replaces the profile folder as its parent.
            string tempOverride = this.providerFactory.ProfileFolderProvider.TempFolderOverride;
            string dataTransferTempFolderPath = Paths.Combine(this.providerFactory.ProfileFolderProvider.ProfileFolderParent, FileAndFolderNames.DataTransferTemp);
            if (!String.IsNullOrEmpty(tempOverride))
            {
                dataTransferTempFolderPath = Paths.Combine(tempOverride, FileAndFolderNames.DataTransferTemp);
                Tracer.Info("DataTransferTemp override found");
            }
            Tracer.Info("Clearing DataTransferTemp folder." + Strings.NonBreakingSpace + "Path:" + Strings.NonBreakingSpace + dataTransferTempFolderPath);

            //Check that data transfer folder actually exists within the Profile Folder
            if (FolderOp.Exists(dataTransferTempFolderPath))
            {
                long systeDriveSizeInMb = 0;
                Tracer.Info("DataTransferTemp folder exists. Path: " + dataTransferTempFolderPath);
                // Free space is measured on the drive holding the profile folder; the second value
                // returned is not used here.
                var availableFreeSpace = this.providerFactory.DriveProvider.GetFreeSpace(this.providerFactory.ProfileFolderProvider.ProfileFolderParent, out systeDriveSizeInMb);

                Tracer.Info("Calculated free space on system drive is: " + availableFreeSpace);
                // The limits are passed as named arguments: maximumSize 5120, skipLatest 3 and
                // deleteOlderThanDays 3, together with the free space just measured; the rotation
                // provider applies them.
                this.providerFactory.DtTempRotationProvider.TrimTempDataBySize(
                    dataTransferTempFolderPath,
                    maximumSize: 5120,
                    this.providerFactory.DefaultLogger,
                    availableFreeSpace,
                    skipLatest: 3/*BackupSnapshotCategory.Temporary*/,
                    includeList: null,
                    deleteOlderThanDays: 3);
                Tracer.Info("DataTransferTemp folder trim check completed. Path: " + dataTransferTempFolderPath);
            }
        }

        /// <summary>
        /// Loads the VMware disk library version chosen in the first startup configuration entry
        /// and writes its log to a new timestamped file; every error is logged and not rethrown.
        /// </summary>
        private void InitializeVmwareConfig()
        {
            try
            {
                string error;
                // The first character of the timestamp extension is dropped before .log is
                // appended.
                string tempLogName = this.providerFactory.PathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1);
                tempLogName = tempLogName + ".log";
                string serviceName = this.providerFactory.ProductBrandManager.BackupAgentServiceName;
                // Index 0 throws when the startup configuration list is empty; the catch below
                // logs it and the library is not loaded.
                OffsiteServerStartupConfiguration settings = this.providerFactory.GetOffsiteServerSettingsProvider().GetStartupConfiguration()[0];
                // Log files start with the service name, or with a new GUID when that name is
                // blank, followed by -Vddk- and the timestamp.
                string guidFileName = string.IsNullOrWhiteSpace(serviceName) ? Guid.NewGuid().ToString() : serviceName;
                // Logs go under a VddkLog subfolder of the log folder, which is created below if
                // it is missing.
                tempLogName = Paths.Combine(Path.Combine(this.providerFactory.ProfileFolderProvider.LogFolderParent, "VddkLog"), guidFileName + "-Vddk-" + tempLogName);

                if (!FolderOp.Exists(Paths.GetDirectoryName(tempLogName)))
                {
                    FolderOp.Create(Paths.GetDirectoryName(tempLogName));
                }

                InstallerTasksProvider.RemoveVddk5FileFromHomeFolder(this.providerFactory.DefaultLogger);

                Tracer.Info($"Loading VDDK {settings.VddkMajor}.{settings.VddkMinor}", this);
                // A false result is only logged as a warning with the returned error, so startup
                // goes on without the library.
                if (!this.providerFactory.GetVmwareConfigurationProvider().Initialise(settings.VddkMajor, settings.VddkMinor, tempLogName, out error))
                {
                    Tracer.Warn("Could not initialize VDDK. Error Code: " + error, this);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to initialize VDDK", ex, this);
            }
        }
    }
}
