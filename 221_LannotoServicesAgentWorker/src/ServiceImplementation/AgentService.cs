/*
 * Exposes the agent's service operations as a single-instance WCF service that allows concurrent
 * calls, so every field here is shared by all callers and timer threads at once. GetActivity reads
 * job progress from the activity-state database, clears stale entries, and queues job-ready
 * callbacks for the ones it cleared. It also caches the list and its read time for
 * HandleMspActivity, which, on each MSP timer tick, reuses that cache if the UI polled within the
 * last few seconds and otherwise reads the database itself. The remaining methods pass requests on
 * to provider and config units of work. Each public method catches any exception and returns an
 * Error result carrying its own code string in place of a fault.
 */
namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading;
    using System.Timers;

    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Constants;
    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.Activity;
    using Lannoto.Contracts.Data.Callbacks;
    using Lannoto.Contracts.Data.CentralMonitoringConsole;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.Database;
    using Lannoto.Contracts.Data.ErrorReport;
    using Lannoto.Contracts.Data.History;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Data.MspClient;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Helpers;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Activity.Cache;
    using Lannoto.Contracts.Interfaces.Config;
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Interfaces.Managers;
    using Lannoto.Contracts.Interfaces.Scheduler;
    using Lannoto.Contracts.Interfaces.Scheduling;
    using Lannoto.Contracts.Interfaces.Security;
    using Lannoto.Contracts.Interfaces.VSS;
    using Lannoto.Contracts.Interfaces.VSS.Repo;
    using Lannoto.Contracts.Mappers;
    using Lannoto.Contracts.Mappers.Service;
    using Lannoto.Providers.ErrorReport;
    using Lannoto.Providers.Metrics;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Services.BackupAgent.Interface;
    using Lannoto.Services.BackupAgent.Proxy;
    using Lannoto.Services.Agent.Worker.Error;
    using Lannoto.Contracts.Interfaces.FileLevelRestore;
    using Lannoto.Contracts.Interfaces.JobHouseKeeping;
    using Lannoto.Contracts.Interfaces.MspClient;
    using Lannoto.Contracts.Interfaces.Notifications;
    using Lannoto.Contracts.Interfaces.Overrides;
    using Lannoto.Contracts.Interfaces.Proxy;
    using Lannoto.Contracts.Interfaces.ProfileMigration;
    using Lannoto.Providers.TracingLogProvider;
    using Lannoto.Store.Operation.Genesis;
    using Lannoto.Contracts.Data.ProfileMigration;
    using Lannoto.Contracts.Interfaces.DataSync.Config;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Providers.Security;
    using Lannoto.Resources.Strings;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;
    using Microsoft.Owin.Hosting;
    using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
    using IProviderFactory = Lannoto.Contracts.Interfaces.IProviderFactory;
    using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
    using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
    using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
    using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

    [ErrorBehavior]
    [RpcBehavior]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, TransactionIsolationLevel = System.Transactions.IsolationLevel.Serializable)]
    public partial class AgentService : Interface.IAgentService,
        Interface.IAgentConnectivity,
        Interface.IAgentConfiguration,
        Interface.IAgentInstallers,
        Interface.IAgentCharts,
        Interface.IAgentCallbacks,
        Interface.IAgentLicensing,
        Interface.IAgentVirtualMachineSummary,
        Interface.IAgentHostEnvironment,
        Interface.IAgentErrorHistory,
        Interface.IAgentErrorReport,
        Interface.IAgentHistory,
        Interface.IAgentDriveManagement,
        Interface.IAgentExchangeItemLevelRestore,
        Interface.IAgentReports,
        Interface.IAgentInstantBoot,
        Interface.IAgentNotifications,
        Interface.IAgentMspLink,
        Interface.IAgentJobManagement,
        Interface.IAgentItemLevelRestore,
        Interface.IAgentFileSystem,
        Interface.IAgentActivity,
        Interface.IAgentRestoreOperations,
        Interface.IAgentMaintenance,
        Interface.IAgentCentralMonitoringConsole,
        Interface.IAgentDataVerification,
        Interface.IAgentReplication,
        Interface.IAgentProxySettings,
        Interface.IAgentProfileMigration
    {
        private Lannoto.Providers.ErrorReport.ErrorReportManager errorReportManager;

        private bool mspActiveMode;

        private string hardwareId;

        private string downloadId;

        private short localSubAgentRestarts = 0;

        private readonly bool initialised = false;

        private bool skipVssOverride = false;

        private bool setDedupDefaultDisableOverride = false;

        private bool isUpgrade;
        
        private readonly IProviderFactory providerFactory;

        private readonly ITraceSource Tracer;
        private readonly ILogProvider logProvider;

        private readonly IConnectionManager connectionManager;

        private readonly IVssRepo vssRepo;

        private readonly IDatabaseProvider<IActivityStateUow> activityStateDatabase;

        private readonly IMaintenanceScheduler maintenanceScheduler;

        private readonly ISnapshotQueue snapshotQueue;

        private readonly IJobHouseKeeping jobHouseKeeping;

        private readonly ISecurityChallengeProvider securityChallengeProvider;
        private readonly IEventLogProvider eventLogProvider;

        private IExchangeRestoreProvider exchangeRestoreProvider;

        private readonly IProfileMigrationProvider profileMigrationProvider;

        private IMspProvider mspProvider;

        private readonly IProxyHelper<IBackupAgentService> backupAgentProxyHelper;

        private readonly IConfigSync configSync;

        private readonly IConfig configProvider;

        private readonly ISandboxRestoreManager sandboxRestoreManager;

        private bool disableKeyReactivationCalls = false;

        private readonly string typeName = typeof(AgentService).FullName;
        
        private IOverrideProvider overrideProvider;
      
        private IDisposable localhostAuthTokenUpdateTimer;

        private IDisposable replicationRefreshAOSTimer;
        
        private IDisposable subscriptionLicensesSyncTimer;
        
        private System.Timers.Timer newSubscriptionLicenseCheckTimer;
        
        private DateTime newSubscriptionLicenseCheckFinishTime;
        
        private bool newSubscriptionLicenseCheckRunning;
        
        /// <summary>
        /// Marked volatile so a write from a timer thread is seen by request threads without a
        /// lock.
        /// </summary>
        private volatile bool newSubscriptionLicenseAvailable = false;

        private Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails newSubscriptionLicense = null;
        
        private IDisposable agentBackupDataCleanupTimer = null;

        private bool processingLocalhostAuthTokenUpdate = false;
        
        /// <summary>
        /// Volatile for the same reason as the licence flag above: it is read and written from
        /// different threads.
        /// </summary>
        private volatile bool offsiteLocationsDatabaseMigrationsPending = false;

        private volatile bool licensingDatabaseMigrationsPending = false;
        
        /// <summary>
        /// Static, so one value is shared by every instance in the process, not just by this
        /// service object.
        /// </summary>
        private static bool connectivityTestInProgress;

        /// <summary>
        /// Written by GetActivity and read by HandleMspActivity, which reuses it in place of a
        /// fresh database read while it is recent enough.
        /// </summary>
        private List<ProgressContainer> lastRequestedProgressList;

        /// <summary>
        /// Width of the window, in seconds, during which HandleMspActivity treats the cached
        /// progress list as current.
        /// </summary>
        private const short UiActivityPollIntervalSeconds = 3;

        private System.Threading.Timer hostConnectivityTimer;

        private System.Timers.Timer mspActivityTimer;

        private System.Timers.Timer onceAdayTimer;

        private bool agentBackupDataCleanupTimerRunning;

        /// <summary>
        /// Nullable, so it stays null until a time is assigned to it.
        /// </summary>
        private DateTime? lastQueriedHostExternalIdentifier;

        /// <summary>GetActivity</summary>
        public ServiceReturn<List<ProgressContainer>> GetActivity()
        {
            // Any failure below, including one in the database reads, is returned as an Error
            // result with code ALTERR_AGENTSERVICE_162, not thrown to the client.
            try
            {
                List<ProgressContainer> activityContainers;
                List<ProgressContainer> staleActivityContainers;

                // The shell and the unit of work are disposed when the using block ends, after
                // both reads, so the two calls share one unit of work.
                using (var shell = activityStateDatabase.DbContext)
                using (var uow = shell.Object.CreateUnitOfWork(false))
                {
                    // Clearing runs before the read so that the list returned below reflects the
                    // state after the stale entries were removed; the cleared entries are kept to
                    // notify the UI.
                    staleActivityContainers = uow.ActivityState.ClearStaleActivityState();

                    activityContainers = uow.ActivityState.Get();
                }

                // Caching the list together with the time it was read lets HandleMspActivity skip
                // its own database read when the UI polled recently.
                this.lastRequestedProgressList = activityContainers;
                
                this.lastRequestedProgressListDate = DateTime.Now;

                // Each stale container becomes one JobReadyCallback for its job ID; for example,
                // two stale jobs give one callback argument holding two JobReadyCallbacks.
                var jobsToNotifyUiOfCompletion = new List<JobReadyCallback>();

                if (staleActivityContainers.Any())
                {
                    jobsToNotifyUiOfCompletion.AddRange(staleActivityContainers.Select(x => new JobReadyCallback(x.Job.ID)));
                }

                // The callback is queued only when at least one job was cleared, so a normal poll
                // adds nothing to the queue.
                if (jobsToNotifyUiOfCompletion.Any())
                {
                    this.providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.JobReadyCallback, jobsToNotifyUiOfCompletion), true);
                }

                // A successful result carries no message and the full list read after stale
                // entries were cleared.
                return new ServiceReturn<List<ProgressContainer>>(ServiceReturnResult.Success, null, activityContainers);
            }
            catch (Exception ex)
            {
                return Response.Map<List<ProgressContainer>>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_162", ex));
            }
        }

        /// <summary>GetActivityForJob</summary>
        public ServiceReturn<ProgressContainer> GetActivityForJob(string jobId)
        {
            try
            {
                ProgressContainer progressContainer;

                using (var shell = this.activityStateDatabase.DbContext)
                using (var uow = shell.Object.CreateUnitOfWork(false))
                {
                    // A single job's container is read with the same shell and unit-of-work
                    // pattern as GetActivity, but stale entries are not cleared and nothing is
                    // cached.
                    progressContainer = uow.ActivityState.Get(jobId);
                }
                
                return new ServiceReturn<ProgressContainer>(ServiceReturnResult.Success, null, progressContainer);
            }
            catch (Exception ex)
            {
                return Response.Map<ProgressContainer>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_163", ex));
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so this can run at the same
        /// time as GetActivity on a request thread.
        /// </summary>
        private void MspActvityTimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            this.HandleMspActivity();
        }

        /// <summary>
        /// Pushes the current job activity to the MSP link, but only while it is connected; any
        /// exception is traced and not rethrown, so a failed push ends that tick quietly.
        /// </summary>
        private void HandleMspActivity()
        {
            try
            {
                var mspStatus = this.providerFactory.MspProvider.GetStatus();

                // A null status or any state other than Connected skips the whole push, including
                // the database read.
                if (mspStatus != null
                    && mspStatus.ConnectionStatus == MspConnectionStatus.Connected)
                {
                    // Worked case: GetActivity read the list at 10:00:00. A tick at 10:00:02 is 2
                    // s ≤ 3 s, so it reuses the cache; a tick at 10:00:05 is 5 s > 3 s, so it
                    // reads the database. That fresh read does not refresh the cache.
                    List<ProgressContainer> currentActivity;
                    
                    // See if there has not been a few seconds since previous request from the UI
                    if (DateTime.Now.Subtract(this.lastRequestedProgressListDate).TotalSeconds <= UiActivityPollIntervalSeconds)
                    {
                        // Use cached progress list to avoid duplicate calls to DB layer
                        currentActivity = this.lastRequestedProgressList;
                    }
                    else
                    {
                        using (var storeShell = this.activityStateDatabase.DbContext)
                        using (var storeUow = storeShell.Object.CreateUnitOfWork(false))
                        {
                            currentActivity = storeUow.ActivityState.Get();
                        }
                    }

                    // A null or empty list is not sent, so idle periods send no MSP traffic.
                    if (currentActivity != null && currentActivity.Any())
                    {
                        providerFactory.MspProvider.SendActivity(currentActivity);
                    }
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to handle MSP Activity", ex);
            }
        }

        /// <summary>
        /// The out dictionary is created before the try, so a caller always receives a dictionary,
        /// even on error; it may then hold the entries added before the failure.
        /// </summary>
        public ServiceReturn GetPendingCallbacks(out Dictionary<string, CallbackArgument> callbacks)
        {
            callbacks = new Dictionary<string, CallbackArgument>();
            try
            {
                foreach (var callbackArgument in providerFactory.CallbackProvider.GetCallbackArguments())
                {
                    // Keys are new GUIDs made on each call, so the same argument gets a different
                    // key every time it is returned.
                    callbacks.Add(Guid.NewGuid().ToString(), callbackArgument);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_001", ex));
            }

        }
        /// <summary>
        /// The out value is set to an empty CmcInstance first, so the caller gets a non-null object
        /// even when the provider call throws.
        /// </summary>
        public ServiceReturn RetrieveAgentInstance(bool checkBackupLocationsStatus, out CmcInstance cmcInstance)
        {
            cmcInstance = new CmcInstance();
            try
            {
                // The activity-state database is passed through to the provider, which builds the
                // instance summary from it.
                cmcInstance = providerFactory.CentralMonitoringConsoleProvider.RetrieveAgentInstance(checkBackupLocationsStatus, activityStateDatabase);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_427", ex));
            }
        }

        public ServiceReturn ResetHostReconnectionStatus(string hostId)
        {
            try
            {
                // Delegates the reset entirely to the monitoring console provider; any exception
                // becomes error code ALTERR_AGENTSERVICE_436.
                providerFactory.CentralMonitoringConsoleProvider.ResetHostReconnectionStatus(hostId);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_436", ex));
            }
        }

        /// <summary>
        /// Starts empty; it maps a string key to an int count.
        /// </summary>
        private Dictionary<string, int> hostDisconnectionThrottle = new Dictionary<string, int>();
        
        private Providers.Metrics.MetricProvider metricProvider;

        public ServiceReturn PlotBackupDriveStatus(string sessionToken, Lannoto.Contracts.Data.History.ChartQuery chartQuery, out List<Lannoto.Contracts.Data.History.BackupSizePieChart> backupSizePieCharts)
        {
            // Starting with an empty list means a failed query still hands the caller an empty,
            // non-null list.
            backupSizePieCharts = new List<BackupSizePieChart>();
            try
            {
                // ToList forces the query to run inside the try, so an exception raised while the
                // results are being enumerated is caught and mapped here.
                backupSizePieCharts = this.providerFactory.ChartsProvider.QueryBackupSizePieChart(chartQuery).ToList();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_416", ex));
            }
        }

        public ServiceReturn PlotTotalBackupSizePerDay(string sessionToken, Lannoto.Contracts.Data.History.ChartQuery chartQuery, out List<Lannoto.Contracts.Data.History.TrendBackupSizeChart> trendBackupSizeCharts)
        {
            // The trend charts below follow the pie-chart pattern: an empty list first, then a
            // query run by ToList inside the try, with a distinct error code for each chart.
            trendBackupSizeCharts = new List<TrendBackupSizeChart> { };
            try
            {
               
                trendBackupSizeCharts = this.providerFactory.ChartsProvider.QueryTrendBackupSizeChart(chartQuery).ToList();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_418", ex));
            }
        }

        public ServiceReturn PlotAvgBackupDurationPerDay(string sessionToken, Lannoto.Contracts.Data.History.ChartQuery chartQuery, out List<Lannoto.Contracts.Data.History.TrendBackupDurationChart> trendBackupDurationCharts)
        {
            trendBackupDurationCharts = new List<TrendBackupDurationChart> { };
            try
            {
                // The result of the duration-range query is returned through the per-day duration
                // out list.
                trendBackupDurationCharts = this.providerFactory.ChartsProvider.QueryTrendBackupDurationRangeChart(chartQuery).ToList();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_420", ex));
            }
        }

        public ServiceReturn PlotDataBackedUpPerDay(string sessionToken, Lannoto.Contracts.Data.History.ChartQuery chartQuery, out List<Lannoto.Contracts.Data.History.TrendBackupTransferChart> trendBackupTransferCharts)
        {
            trendBackupTransferCharts = new List<TrendBackupTransferChart> { };
            try
            {
                // Transfer trend data is materialised here; a failure maps to
                // ALTERR_AGENTSERVICE_422.
                trendBackupTransferCharts = this.providerFactory.ChartsProvider.QueryTrendBackupTransferChart(chartQuery).ToList();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_422", ex));
            }
        }

        public ServiceReturn PlotCompression(string sessionToken, Lannoto.Contracts.Data.History.ChartQuery chartQuery, out List<Lannoto.Contracts.Data.History.CompressionChart> compressionCharts)
        {
            compressionCharts = new List<CompressionChart>();
            try
            {
                // Compression chart data is materialised inside the try, as in the other chart
                // methods.
                compressionCharts = this.providerFactory.ChartsProvider.QueryCompressionChart(chartQuery).ToList();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_444", ex));
            }
        }

        public ServiceReturn PlotDeduplicationRatio(string sessionToken, Lannoto.Contracts.Data.History.ChartQuery chartQuery, out List<Lannoto.Contracts.Data.History.DeduplicationRatioChart> deduplicationRatioCharts)
        {
            deduplicationRatioCharts = new List<DeduplicationRatioChart>();
            try
            {
                // Deduplication ratio data is materialised inside the try; its failure code is
                // ALTERR_AGENTSERVICE_550.
                deduplicationRatioCharts = this.providerFactory.ChartsProvider.QueryDeduplicationRatioChart(chartQuery).ToList();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_550", ex));
            }
        }

        /// <summary>ConfigGetHostsBase</summary>
        /// <param name="includeRestoreHost">Whether the restore host is included</param>
        /// <returns>ServiceReturn Object</returns>
        public ServiceReturn<IEnumerable<HostBase>> ConfigGetHostsBase(bool includeRestoreHost = false)
        {
            // Initialised to an empty list, but the error path below returns a result without this
            // value.
            IEnumerable<HostBase> hosts = new List<HostBase>();

            try
            {
                // The config unit of work is disposed before the result is built, so the host list
                // must already be loaded by then.
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // The hosts of every type are read here (the callers filter by platform);
                    // includeRestoreHost decides whether the restore host is added to them.
                    hosts = uow.Hosts.GetHostDetailsOnly(HostType.Unknown, false, includeRestoreHost);
                }

                // MapSuccess wraps the hosts in a successful ServiceReturn.
                return Response.MapSuccess(hosts);
            }
            catch (Exception ex)
            {
                return Response.Map<IEnumerable<HostBase>>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_003", ex));
            }

        }
        
        /// <summary>ConfigGetHosts</summary>
        /// <param name="hosts">An out parameter </param>
        /// <param name="includeRestoreHost">Whether the restore host is included</param>
        /// <returns>ServiceReturn Object</returns>
        public ServiceReturn ConfigGetHosts(out IEnumerable<Host> hosts, bool loadClusterDetails = false, bool checkConnectedLocations = false, bool includeRestoreHost = false, bool includeVirtualMachines = true)
        {
            // Initalize the out parameter
            hosts = null;

            // Builds full Host objects; each flag adds one optional piece (virtual machines,
            // cluster details, connected-location flags) on top of the base host read.
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // Filled only when checkConnectedLocations is set; otherwise it stays empty
                    // and is not read.
                    var localBackupLocations = new List<LocalBackupLocation>();

                    if (checkConnectedLocations)
                    {
                        // Every backup location is loaded, then only those of type Local are kept;
                        // Cast assumes each of them is a LocalBackupLocation, and an
                        // InvalidCastException would be caught below as error 003.
                        localBackupLocations
                            .AddRange(uow.BackupLocations.Get().ToList()
                                .Where(x => x.LocationType == LocationType.Local)
                                .Cast<LocalBackupLocation>());
                    }
                    
                    // HostType.Unknown is the same value ConfigGetHostsBase uses to read the
                    // hosts; includeRestoreHost decides whether the restore host is added.
                    hosts = uow.Hosts.GetHostOnly(HostType.Unknown, false, includeRestoreHost);
                    
                    if (includeVirtualMachines)
                    {
                        // All virtual machines are read in one query, then matched to hosts in
                        // memory, so no query runs per host.
                        var allVmsBase = uow.VirtualMachines.GetVirtualMachinesBase(string.Empty, includeRestoreHost);
                        foreach (var host in hosts)
                        {
                            // Worked case: 3 hosts and 10 VMs give one VM query; each host gets
                            // new VirtualMachine copies of the VMs whose HostId equals its ID, and
                            // a host with no match gets an empty list.
                            host.VirtualMachines = allVmsBase
                                .Where(w => w.HostId.Equals(host.ID))
                                .Select(s => new VirtualMachine
                                {
                                    ID = s.ID,
                                    HostId = s.HostId,
                                    LicenseId = s.LicenseId,
                                    VirtualMachineSystemId = s.VirtualMachineSystemId,
                                    VirtualMachineName = s.VirtualMachineName,
                                    LicenseLastUpdateDate = s.LicenseLastUpdateDate,
                                    HostLabel = s.HostLabel,
                                    VirtualMachineType = s.VirtualMachineType,
                                    LastKnowNodeCache = s.LastKnowNodeCache,
                                    EncryptionKeyOverride = s.EncryptionKeyOverride,
                                    BackupSettings = s.BackupSettings,
                                    PrimaryBackupLocationId = s.PrimaryBackupLocationId,
                                    SecondaryBackupLocationsIds = s.SecondaryBackupLocationsIds
                                })
                                .ToList();
                        }
                    }

                    // Only hosts with a non-empty ClusterId are visited, and each one issues its
                    // own cluster read.
                    if (loadClusterDetails)
                    {
                        //Clusterhosts
                        foreach (var host in hosts.Where(host => !string.IsNullOrEmpty(host.ClusterId)))
                        {
                            var cluster = uow.Clusters.Get(host.ClusterId, false);
                            // The cluster's address, name, type, ports, SSO address and
                            // credentials are copied into a new HostCluster attached to the host.
                            host.Cluster = new HostCluster
                            {
                                ID = cluster.ID,
                                ClusterAddress = cluster.ClusterAddress,
                                ClusterName = cluster.ClusterName,
                                ClusterType = cluster.ClusterType,
                                ClusterPorts = cluster.ClusterPorts,
                                SsoAddress = cluster.SsoAddress,
                                Credentials = cluster.Credentials
                            };
                        }
                    }

                    if (checkConnectedLocations)
                    {
                        foreach (var host in hosts)
                        {
                            // True when any local location names this host as its ConnectedToHost;
                            // locations with a null ConnectedToHost are skipped. For example, one
                            // location connected to host A marks A true and every other host
                            // false.
                            host.HasConnectedLocations = localBackupLocations.Any(x => x.ConnectedToHost != null && x.ConnectedToHost.ID == host.ID);
                        }
                    }
                }
                // By this point the hosts have already been returned through the out parameter, so
                // the result itself carries only the success status.
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {

                // Shares code ALTERR_AGENTSERVICE_003 with ConfigGetHostsBase; hosts may be null
                // or partly filled depending on where the failure happened.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_003", ex));
            }

        }


    }
}
