/*
 * Reports and pushes replication state for virtual machines by talking to the server of each VM's
 * configured replication repository pool. For boot status, the VMs are read from configuration and
 * grouped by pool. Each pool's server is asked over a short authenticated session, and the answers
 * are combined with per-VM Error entries and queued as a callback from a task continuation. For
 * status updates, enabled VMs are marked paused or given their status from the local replication
 * summary, then sent per pool through the same session pattern. Each run creates one proxy that it
 * shares across all pools.
 */
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Base.Errors;
using System.Reflection;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Contracts.Data.DataStructures;

namespace Lannoto.Providers.Replication.Providers.Source
{
    /// <summary>
    /// Apart from the injected services, the only mutable state is the timer flag; each run builds
    /// its own proxy and config unit of work.
    /// </summary>
    public class ReplicationClientStatusProvider: IReplicationClientStatusProvider
    {
        private readonly IConfig config;
        private readonly IReplicationSummary replicationSummary;
        private readonly ICallbackProvider callbackProvider;
        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Set while HandleRefreshAOSTimer runs its update, so a tick that arrives before the
        /// previous one finishes returns without doing anything. It is reset in a finally block so
        /// a failed run does not block later ticks.
        /// </summary>
        private bool timerRunning = false;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException naming it,
        /// before any field is assigned.
        /// </summary>
        public ReplicationClientStatusProvider(IProfileFolderProvider profileFolderProvider, IConfig config, IReplicationSummary replicationSummary, ICallbackProvider callbackProvider, ILogProvider logProvider)
        {
            if(profileFolderProvider == null)
            {
                throw new ArgumentNullException(nameof(profileFolderProvider));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (replicationSummary == null)
            {
                throw new ArgumentNullException(nameof(replicationSummary));
            }

            if (callbackProvider == null)
            {
                throw new ArgumentNullException(nameof(callbackProvider));
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            this.profileFolderProvider = profileFolderProvider;
            this.config = config;
            this.replicationSummary = replicationSummary;
            this.callbackProvider = callbackProvider;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Get Async
        /// </summary>
        public void GetReplicationVmsBootStatusAsync(List<VirtualMachineHostDei> virtualMachineIdentifiers)
        {
            // Fire-and-forget: the caller gets no task back, and the result reaches listeners only
            // through the callback queue in the continuation. LongRunning hints the scheduler to
            // use a dedicated thread, since the work makes blocking calls to each server.
            Task.Factory.StartNew(() =>
            {
                return GetReplicationVmsBootStatusDoWork(virtualMachineIdentifiers);
            }, TaskCreationOptions.LongRunning).ContinueWith(tr =>
            {
                // The continuation runs whatever state the task ended in, so the handler inspects
                // the status itself rather than assuming a result.
                GetReplicationVmsBootStatusReady(tr);
            });

        }

        /// <summary>
        /// Builds the boot status list from each pool's server answers, plus Error entries for VMs
        /// that have no replication pool in configuration. If anything throws outside the per-pool
        /// calls, such as a configuration lookup, all input VMs are returned as Error instead of a
        /// partial list.
        /// </summary>
        private List<ReplicationBootStatus> GetReplicationVmsBootStatusDoWork(List<VirtualMachineHostDei> virtualMachineIdentifiers)
        {
            try
            {
                var virtualMachineDetailsGroupedByLocation = GetGroupedVmsByLocation(virtualMachineIdentifiers);

                Proxy proxy = new Proxy(this.profileFolderProvider, logProvider);

                var retBootStates = new List<ReplicationBootStatus>();
                foreach (var location in virtualMachineDetailsGroupedByLocation)
                {
                    // Each pool is handled on its own, and GetReplicationBootStatusFromAOS catches
                    // its own failures and returns Error entries for that pool's VMs, so one
                    // unreachable server does not stop the loop.
                    var replicationBootStatusList = GetReplicationBootStatusFromAOS(proxy, location.Key, location.Value);
                    retBootStates.AddRange(replicationBootStatusList);

                }

                // VMs missing from every group get Error entries. With input A, B and C, where A
                // and B share pool P and C has no pool, the loop adds P's answers for A and B, and
                // this line adds an Error entry for C. The grouped lists hold instances taken from
                // the input list itself, which is what lets Contains find them.
                retBootStates.AddRange(GetAllAsError(virtualMachineIdentifiers.Where(v => !virtualMachineDetailsGroupedByLocation.Values.Any(l => l.Contains(v))).ToList()));

                return retBootStates;
            }
            catch (Exception exception)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to get details for replication vm boot status", exception);
                return GetAllAsError(virtualMachineIdentifiers);
            }
        }

        /// <summary>
        /// Maps each replication repository pool to the caller's identifier objects for the VMs
        /// configured in it. VMs are loaded by VirtualMachineId and grouped by pool ID. The group
        /// with a null pool is dropped, so those VMs appear in no list. Each dictionary key is the
        /// pool object of the first VM in its group.
        /// </summary>
        private Dictionary<BackupLocationPool, List<T>> GetGroupedVmsByLocation<T>(List<T> virtualMachineIdentifiers) where T : VirtualMachineDei
        {


            var vmsBackupSettings = GetVmBackupSettingsDetails(virtualMachineIdentifiers.Select(x=>x.VirtualMachineId).ToList());

            Dictionary<BackupLocationPool, List<T>> retVms = new Dictionary<BackupLocationPool, List<T>>();

            var byReplicationLocation = vmsBackupSettings.GroupBy(g => g.ReplicationRepositoryPool?.ID);
            foreach (var repLocation in byReplicationLocation)
            {
                var replicationRepositoryPool = repLocation.First().ReplicationRepositoryPool;
                if (replicationRepositoryPool is null)
                {
                    continue;
                }
                List<T> locationVms = new List<T>();
                foreach(var vm in repLocation)
                {
                    // Matches a configured VM back to the caller's identifier by system ID,
                    // ignoring case. Single throws when no identifier or more than one matches,
                    // and that exception reaches the catch in GetReplicationVmsBootStatusDoWork,
                    // which turns every VM into an Error entry.
                    var vmIdentifer = virtualMachineIdentifiers.Single(v => v.VirtualMachineSystemId.Equals(vm.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase));
                    locationVms.Add(vmIdentifer);
                }

                retVms.Add(replicationRepositoryPool, locationVms);
            }

            return retVms;
        }

        /// <summary>
        /// Loads the configured VM records for the given IDs inside a config unit of work that is
        /// disposed before the list is returned.
        /// </summary>
        private List<VirtualMachine> GetVmBackupSettingsDetails(List<string> vmDbIds)
        {
            List<VirtualMachine> retVms = null;

            using(var configUow = config.GetConfigUow(true))
            {
                retVms = configUow.VirtualMachines.Get(vmDbIds);
            }

            return retVms;
        }

        /// <summary>
        /// Loads the VM records and, for each distinct HostId among them, the host record, all
        /// within one config unit of work. ToList materialises the VMs before the unit of work is
        /// disposed. The hosts are later used to turn a VM's HostId into its ClusterId.
        /// </summary>
        private LannotoTuple<List<VirtualMachine>, List<HostBase>> GetVmsAndHosts(List<string> vmDbIds)
        {
            List<VirtualMachine> vms;
            List<HostBase> clusters;
            using (var configUow = config.GetConfigUow(true))
            {
                vms = configUow.VirtualMachines.Get(vmDbIds).ToList();
                var hostIds = vms.Select(x => x.HostId).Distinct();
                clusters = new List<HostBase>();
                foreach(var hostId in hostIds)
                {
                    var cluster =  configUow.Hosts.GetBase(hostId);
                    clusters.Add(cluster);
                }

            }

            return new LannotoTuple<List<VirtualMachine>, List<HostBase>>(vms, clusters);
        }

        /// <summary>
        /// Builds, per replication pool, the status to send for each VM, keyed by cluster and
        /// system ID. VMs without a pool are skipped with a warning. Within a pool, only VMs with
        /// replication enabled are included: inactive ones as Paused, and active ones with the
        /// status from the local replication summary. VMs whose enabled or active flag is null, or
        /// that are not enabled, are left out.
        /// </summary>
        private Dictionary<BackupLocationPool, Dictionary<ClusterVmIdentifier,ReplicationSummaryStatus>> GetBackupSettingsGroupedByReplicationLocation(List<string> vmDbIds)
        {
            var configDetails = GetVmsAndHosts(vmDbIds);
            var vmsBackupSettings = configDetails.Item1;
            var clustersConfigDetails = configDetails.Item2; 
            Dictionary<BackupLocationPool, Dictionary<ClusterVmIdentifier,ReplicationSummaryStatus>> retVms = new Dictionary<BackupLocationPool, Dictionary<ClusterVmIdentifier, ReplicationSummaryStatus>>();

            var byReplicationLocation = vmsBackupSettings.GroupBy(g => g.ReplicationRepositoryPool?.ID);
            foreach (var repLocation in byReplicationLocation)
            {
                var replicationRepositoryPool = repLocation.First().ReplicationRepositoryPool;
                if (replicationRepositoryPool is null)
                {
                    logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Empty replication location pool detected skipping send");
                    continue;
                }
                Dictionary<ClusterVmIdentifier,ReplicationSummaryStatus> locationVms = new Dictionary<ClusterVmIdentifier, ReplicationSummaryStatus>();
                // ReplicationEnabled and ReplicationActive are nullable, so both must have a
                // value; a VM with replication enabled but not active counts as paused.
                var pausedVms = repLocation.Where(s => s.BackupSettings.ReplicationEnabled.HasValue
                                                        && s.BackupSettings.ReplicationEnabled.Value
                                                        && s.BackupSettings.ReplicationActive.HasValue
                                                        && !s.BackupSettings.ReplicationActive.Value);

                var activeVms = repLocation.Where(s => s.BackupSettings.ReplicationEnabled.HasValue
                                                        && s.BackupSettings.ReplicationEnabled.Value
                                                        && s.BackupSettings.ReplicationActive.HasValue
                                                        && s.BackupSettings.ReplicationActive.Value);

                foreach(var paused in pausedVms)
                {
                    // First throws if no loaded host has this VM's HostId. That exception ends the
                    // whole update in the catch of UpdateReplicationStatusDoWork, so no pool is
                    // sent.
                    var clusterId = clustersConfigDetails.First(h => h.ID.Equals(paused.HostId, StringComparison.OrdinalIgnoreCase)).ClusterId;
                    locationVms.Add(new ClusterVmIdentifier
                    {
                        ClusterId = clusterId,
                        VirtualMachineSystemId = paused.VirtualMachineSystemId
                    }, ReplicationSummaryStatus.Paused);
                }

                // The replication summary is read only when the pool has at least one active VM,
                // and then once per such pool rather than once per VM.
                if (activeVms.Any())
                {
                    var repSummary = replicationSummary.GetReplicationBootStatus();
                    foreach (var active in activeVms)
                    {
                        var clusterId = clustersConfigDetails.First(h => h.ID.Equals(active.HostId, StringComparison.OrdinalIgnoreCase)).ClusterId;
                        // An entry must match both the system ID and the cluster ID, ignoring
                        // case, so the same system ID under another cluster is not taken. For an
                        // active VM X in cluster C1, only a summary entry for X and C1 supplies
                        // its status.
                        var repSummaryBoot = repSummary.FirstOrDefault(s =>
                            s.VirtualMachineSystemId.Equals(active.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) &&
                            s.VirtualMachineClusterId.Equals(clusterId, StringComparison.OrdinalIgnoreCase));

                        // Active VMs with no summary entry are left out of the message rather than
                        // sent with a guessed status.
                        if(repSummaryBoot is null)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Skipping cluster {clusterId} vm {active.VirtualMachineSystemId} as replication summary contains no details");
                            continue;
                        }
                        locationVms.Add(new ClusterVmIdentifier
                        {
                            ClusterId = clusterId,
                            VirtualMachineSystemId = active.VirtualMachineSystemId
                        }, repSummaryBoot.ReplicationSummaryStatus);
                    }
                }

                
                // The pool is added even when its dictionary is empty, for example when every
                // active VM lacked a summary entry, so an update is still sent for it.
                retVms.Add(replicationRepositoryPool, locationVms);
            }

            return retVms;
        }

        /// <summary>
        /// Handles the end of the boot status task. A completed result, including an all-error
        /// list, is queued as a ReplicationVmsBootStatusCallback. A faulted task is only logged
        /// with its inner exception, and any other state, such as cancellation, gets a warning;
        /// neither of those queues a callback. Exceptions while queueing are logged here so they do
        /// not escape the continuation.
        /// </summary>
        private void GetReplicationVmsBootStatusReady(Task<List<ReplicationBootStatus>> bootStatusResult)
        {
            try
            {
                if (bootStatusResult.Status == TaskStatus.RanToCompletion)
                {
                    callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.ReplicationVmsBootStatusCallback, bootStatusResult.Result));
                }
                else if (bootStatusResult.Status == TaskStatus.Faulted)
                {
                    // The work method already turns its own failures into Error entries in its
                    // catch, so only an exception that escapes that catch reaches this branch.
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Task to get vms boot status failed", bootStatusResult.Exception?.InnerException);
                }
                else
                {
                    logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Task to get vms boot status ended up in an unhandled state {bootStatusResult.Status}");
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to handle continuation of task to get booted vms status", exception);
            }
        }

        /// <summary>
        /// Asks one pool's server for the boot status of that pool's VMs. Only the first backup
        /// location in the pool is used, and it must be a ServerBackupLocation. The query runs
        /// inside a session that is started, authenticated with the returned Jwt and ended in a
        /// finally block. A null pool, a non-server location, an unsupported protocol version or
        /// any exception all yield Error entries for every VM in locationList.
        /// </summary>
        private List<ReplicationBootStatus> GetReplicationBootStatusFromAOS(Proxy proxy, BackupLocationPool locationPool, List<VirtualMachineHostDei> locationList )
        {
            try
            {
                if(locationPool is null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Empty replication location pool detected returning error");
                    return GetAllAsError(locationList);
                }

                // First throws on a pool with no locations, and the outer catch turns that into
                // Error entries.
                var location = locationPool.BackupLocations.First() as ServerBackupLocation;
                if(location is null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Replication backup location is not Server returning error");
                    return GetAllAsError(locationList);
                }

                var controlDetails =
                    new Obs.SharedContracts.Service.Data.Connection.ControlConnectionDetails
                    {
                        ServerAddress = location.ServerAddress,
                        ServerPort = location.ControlPort,
                        UserName = location.Credential.Username,
                        Password = location.Credential.Password,
                        BaseUrl = "api",
                        PasswordHash = "",
                        UseHttps = false
                    };

                var sessionDetails = new Obs.SharedContracts.Service.Data.PostArguments.SessionDetails(
                    Obs.SharedContracts.Service.Data.PostArguments.SessionType.Normal,
                    location.Credential.Username,
                    location.Credential.Password, 
                    ServiceVersions.Current.Vmb);

                var startSessionResponse =  proxy.Sessions.StartSession(controlDetails, sessionDetails);
                // An unsuccessful start throws here, before the inner try, so EndSession is not
                // called for a session that was never opened.
                startSessionResponse.ThrowIfError();

                try
                {
                    // The token must be set on the connection details before the calls below,
                    // which pass the same details object.
                    controlDetails.SetAuthenticatedDetails(startSessionResponse.Jwt);
                    // Servers whose protocol version is not supported against the Obs90 level are
                    // not queried, and their VMs are reported as Error.
                    if (ProtocolVersionsMatch(startSessionResponse))
                    {
                        var bootedStatusResponse = proxy.ReplicationControlProxy.ReplicationGetVmsReplicationBootedStatus(controlDetails, startSessionResponse.SessionId, locationList);
                        bootedStatusResponse.ThrowIfError();
                        return bootedStatusResponse.ReplicationBootStatus;

                    }
                    return GetAllAsError(locationList);
                }
                finally
                {
                    // Ending the session runs on both success and failure. If EndSession reports
                    // an error, it throws from the finally block and replaces the pending return
                    // value, so the outer catch then reports the pool's VMs as Error.
                    proxy.Sessions.EndSession(controlDetails, startSessionResponse.SessionId).ThrowIfError();
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to get boot status for account", exception);
                return GetAllAsError(locationList);
            }
        }

        /// <summary>
        /// Maps each identifier, in order, to an Error boot status carrying its cluster, VM and
        /// system IDs. One error message, built from a fixed code and the current local time, is
        /// shared by all entries. An empty list gives an empty result.
        /// </summary>
        private List<ReplicationBootStatus> GetAllAsError(List<VirtualMachineHostDei> virtualMachineIdentifiers)
        {
            var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001"));
            return virtualMachineIdentifiers.ConvertAll(e => new ReplicationBootStatus
            {
                BootStatus = BootStatus.Error,
                VirtualMachineClusterId = e.ClusterId,
                VirtualMachineId = e.VirtualMachineId,
                VirtualMachineSystemId = e.VirtualMachineSystemId,
                LastOperationError = errorMessage
            });
        }

        /// <summary>
        /// Starts the update on a long-running task and returns at once. No continuation is
        /// attached, so completion and failures show only in the log.
        /// </summary>
        public void UpdateReplicationStatusAsync(List<string> virtualMachineDbIds)
        {
            Task.Factory.StartNew(() =>
            {
                UpdateReplicationStatusDoWork(virtualMachineDbIds);
            }, TaskCreationOptions.LongRunning);
        }

        // Doing the work of get, process and send rep summary data
        private void UpdateReplicationStatusDoWork(List<string> virtualMachineDbIds)
        {
            try
            {
                // Classification and all configuration reads finish before any server is
                // contacted, so a failure here sends nothing.
                var virtualMachineReplicationStatus = GetBackupSettingsGroupedByReplicationLocation(virtualMachineDbIds);

                Proxy proxy = new Proxy(this.profileFolderProvider, logProvider);

                foreach (var location in virtualMachineReplicationStatus)
                {
                    // Each pool is sent separately, and SendUpdatedReplicationStatusToAOS catches
                    // its own failures, so one failing server does not stop the others.
                    SendUpdatedReplicationStatusToAOS(proxy, location.Key, location.Value);

                }
            }
            catch (Exception exception)
            {
                logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to get details for replication vm boot status", exception);
            }
        }

        /// <summary>
        /// Sends one pool's VM statuses to its server using the same sequence as the boot status
        /// query: start a session, authenticate, check the version, then end the session. Invalid
        /// pools or locations and any failure are logged as warnings and skipped; nothing is
        /// returned.
        /// </summary>
        private void SendUpdatedReplicationStatusToAOS(Proxy proxy, BackupLocationPool locationPool, Dictionary<ClusterVmIdentifier,ReplicationSummaryStatus> locationVmReplicationStatusList)
        {
            try
            {
                if (locationPool is null)
                {
                    logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Empty replication location pool detected skipping send");
                    return;
                }

                var location = locationPool.BackupLocations.First() as ServerBackupLocation;
                if (location is null)
                {
                    logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Replication backup location is not Server skipping send");
                    return;
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Processing {location.ServerAddress} {location.Credential.Username}");
                var controlDetails =
                    new Obs.SharedContracts.Service.Data.Connection.ControlConnectionDetails
                    {
                        ServerAddress = location.ServerAddress,
                        ServerPort = location.ControlPort,
                        UserName = location.Credential.Username,
                        Password = location.Credential.Password,
                        BaseUrl = "api",
                        PasswordHash = "",
                        UseHttps = false
                    };

                var sessionDetails = new Obs.SharedContracts.Service.Data.PostArguments.SessionDetails(
                    Obs.SharedContracts.Service.Data.PostArguments.SessionType.Normal,
                    location.Credential.Username,
                    location.Credential.Password, 
                    ServiceVersions.Current.Vmb);

                var startSessionResponse = proxy.Sessions.StartSession(controlDetails, sessionDetails);
                startSessionResponse.ThrowIfError();
                try
                {
                    controlDetails.SetAuthenticatedDetails(startSessionResponse.Jwt);
                    // When the protocol version is not supported, the update is skipped without a
                    // log entry, but the session is still ended below.
                    if (ProtocolVersionsMatch(startSessionResponse))
                    {
                        ReplicationUpdateStatus replicationUpdateStatus = new ReplicationUpdateStatus(locationVmReplicationStatusList);
                        proxy.ReplicationControlProxy.UpdateReplicationStatus(controlDetails, startSessionResponse.SessionId, replicationUpdateStatus).ThrowIfError();
                    }
                }
                finally
                {
                    proxy.Sessions.EndSession(controlDetails, startSessionResponse.SessionId).ThrowIfError();
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Processed {location.ServerAddress} {location.Credential.Username}");
                }
            }
            catch (Exception exception)
            {
                logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to update replication status for account", exception);
            }
        }

        /// <summary>
        /// Runs a refresh inline on the calling thread. All VM IDs in the replication
        /// infrastructure summary go to the update path, which pushes their current status to each
        /// pool's server. Ticks that arrive while a refresh is running return immediately.
        /// </summary>
        public void HandleRefreshAOSTimer(long count)
        {
            if(!timerRunning)
            {
                try
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting OBS Replication summary refresh timer");
                    timerRunning = true;
                    var infraSummary = replicationSummary.GetReplicationInfrastructureSummary();
                    // The ID list comes from the summary's VirtualMachineId values, so VMs absent
                    // from the infrastructure summary are not refreshed by the timer.
                    UpdateReplicationStatusDoWork(infraSummary.Select(x => x.VirtualMachineId).ToList());
                }
                catch (Exception exception)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to handle refresh OBS Replication summary timer", exception);
                }
                finally
                {
                    timerRunning = false;
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Finished OBS Replication summary refresh timer");
                }
            }
        }

        /// <summary>
        /// Returns whether ServiceVersions.IsSupported accepts the product protocol version from
        /// the session response at the Obs90 level; only the boolean result is used.
        /// </summary>
        private bool ProtocolVersionsMatch(Obs.SharedContracts.Service.Data.Responses.SessionResponse startSessionResponse)
        {
            Common.Backup.ProductProtocolVersion aosVersion;
            return ServiceVersions.IsSupported(startSessionResponse.ProductProtocolVersion, ServiceVersions.ObsVersions.Obs90, out aosVersion);
        }
    }
}
