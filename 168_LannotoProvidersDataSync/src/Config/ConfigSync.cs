/*
 * Builds a configuration cache for each backup agent from the configuration database and pushes it
 * to that agent as JSON. GetBackupAgentConfigSyncMap assigns host ids to each agent. For each
 * agent, GetConfigCacheDatabaseFromConfigDatabase reads a file copy of the main database made by
 * CopyDb and gathers globals, pools, hosts, VMs, clusters, licenses and schedules, and the private
 * SyncSpecificConfiguration serializes and sends the result. Each full sync stamps a new
 * SyncVersionGuid, and CheckAndSyncConfiguration later resends only to agents that do not report
 * that stamp. Store service details are cached in memory and refetched at most every ten minutes,
 * and a change forces a full sync.
 */
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.BackupLocation;
using Lannoto.Contracts.Mappers.BackupSchedule;
using Lannoto.Contracts.Mappers.Cluster;
using Lannoto.Contracts.Mappers.Credential;
using Lannoto.Contracts.Mappers.Dedup;
using Lannoto.Contracts.Mappers.Global;
using Lannoto.Contracts.Mappers.Host;
using Lannoto.Contracts.Mappers.License;
using Lannoto.Contracts.Mappers.SandboxRestore;
using Lannoto.Contracts.Mappers.VirtualMachine;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using System.IO;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using VirtualMachine = Lannoto.Contracts.Data.ConfigCache.VirtualMachine;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;

namespace Lannoto.Providers.Data.Sync.Config
{
    public class ConfigSync : IConfigSync
    {
        /// <summary>
        /// Version stamp of the last full sync, sent inside every cache. It is Empty until the
        /// first sync, and CheckAndSyncConfiguration assigns one if it is still Empty.
        /// </summary>
        private Guid SyncVersionGuid = Guid.Empty;
        /// <summary>
        /// Static, so this lock is shared by every ConfigSync instance. Monitor locks are
        /// reentrant, which lets CopyDb take it again while SyncConfiguration already holds it.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Main configuration database. CopyDb copies its file over the sync database file, and the
        /// agent map and reset flags are read from it directly.
        /// </summary>
        private readonly IConfig ConfigProvider;
        /// <summary>
        /// Points at the copied database file, and cache building reads only through this provider.
        /// Unlike the other dependencies it is not null-checked.
        /// </summary>
        private readonly IConfig configProviderSync;
        private readonly IProxyHelper<IBackupAgentService> BackupAgentProxyHelper;
        private readonly IConnectionManager connectionManager;
        private readonly IStoreServiceProvider storeServiceProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Last store service details seen. It is null until the first successful
        /// DedupConfigChanged, and a change is detected by comparing installation id, address and
        /// port.
        /// </summary>
        private SblStoreServiceDetails currentStoreService;
        private object _dedupServiceCheckLock = new object();
        /// <summary>
        /// Starts at DateTime.MinValue, which forces a fetch on the first check.
        /// </summary>
        private DateTime _lastDedupServiceDetailsCheck;

        /// <summary>
        /// Proxy settings attached to caches in proxy-only syncs and in the by-id lookup.
        /// SyncProxyData sets them.
        /// </summary>
        public ProxyData ProxyConfig { get; set; }

        /// <summary>
        /// Every dependency except configProviderSync must be non-null. The store service starts
        /// unloaded, so the first dedup check always fetches it.
        /// </summary>
        public ConfigSync(IConfig configProvider,
            IConfig configProviderSync,
            IProxyHelper<IBackupAgentService> backupAgentProxyHelper,
            IConnectionManager connectionManager,
            IStoreServiceProvider storeServiceProvider,
            IProfileFolderProvider profileFolderProvider)
        {
            this.ConfigProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
            this.BackupAgentProxyHelper = backupAgentProxyHelper ?? throw new ArgumentNullException(nameof(backupAgentProxyHelper));
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            this.storeServiceProvider = storeServiceProvider ?? throw new ArgumentNullException(nameof(storeServiceProvider));
            this.profileFolderProvider = profileFolderProvider ?? throw new ArgumentNullException(nameof(profileFolderProvider));
            this.configProviderSync = configProviderSync;
            this.currentStoreService = null;
        }

        /// <summary>
        /// Refreshes the cached store service details and reports whether they changed. A fetch
        /// happens when nothing is cached, when no check has run yet, or when more than ten minutes
        /// have passed since the last fetch. Otherwise the cached object is reused, compares equal
        /// to itself, and the result is false. Example: with the last check at 12:00, a call at
        /// 12:05 returns false without fetching, and a call at 12:11 fetches and returns true only
        /// if installation id, address or port differ. A failed fetch is logged and returns false,
        /// keeping the old value.
        /// </summary>
        private bool DedupConfigChanged()
        {
            SblStoreServiceDetails dedupStoreService = null;
            try
            {
                var currentTime = DateTime.UtcNow;
                if (currentStoreService == null // First time
                    || _lastDedupServiceDetailsCheck == DateTime.MinValue // App was restarted
                    || currentTime > _lastDedupServiceDetailsCheck.AddMinutes(10)) // Desired amount of time has passed to re-check store service dependency
                {
                    dedupStoreService = storeServiceProvider.GetStoreServiceDetails();
                    lock (_dedupServiceCheckLock)
                    {
                        // The timestamp is recorded only after a successful fetch, so a failure
                        // leaves the next call free to retry.
                        _lastDedupServiceDetailsCheck = currentTime;
                    }
                }
                else
                {
                    dedupStoreService = currentStoreService;
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to Load Dedup Configuration. Keeping current Value that is in memory", e, this);
                return false;
            }

            // A first load counts as a change, so the first CheckAndSyncConfiguration triggers a
            // full sync.
            if (currentStoreService == null)
            {
                // Was previously "null" - "new" configuration received.
                currentStoreService = dedupStoreService;
                return true;
            }
            else if (currentStoreService.InstallationId != dedupStoreService.InstallationId || currentStoreService.Address != dedupStoreService.Address || currentStoreService.Port != dedupStoreService.Port)
            {
                // Was replaced
                currentStoreService = dedupStoreService;
                return true;
            }
            else
                return false;
        }

        //Splitting this method out to make it easier to noit copy db and test if needed
        public IConfigCacheDatabase GetConfigCacheDatabaseFromConfigDatabase(List<string> hostIds)
        {
            // Builds the cache for the given host ids from the copied database. CopyDb(true)
            // copies only when no copy exists. Inside SyncConfiguration the existing copy is
            // therefore reused and left in place, while a standalone call makes its own copy and
            // deletes it in the finally. currentStoreService must already be loaded, because it is
            // dereferenced here.
            var configCacheDatabase = new ConfigCacheDatabase();
            configCacheDatabase.SyncVersionGuid = SyncVersionGuid;
            configCacheDatabase.StoreService = currentStoreService.ToStoreServiceConfig();

            var copiedDb = CopyDb(true);

            // Reads go through the sync provider, that is the copied file, so they see the
            // snapshot taken when the file was copied.
            using (var uow = configProviderSync.GetConfigUow(readonlyMode: true))
            {
                configCacheDatabase.Globals = uow.Globals.Get().Select(s => s.ToGlobal()).ToList();

                configCacheDatabase.MasterEncryptionKey.Add(uow.MasterEncryptionKeys.Get().ToSecureMasterEncryptionKey());
                // Create Sets for easy checks
                HashSet<string> virtualMachines = new HashSet<string>();
                // These sets track which VMs, hosts and clusters are already in the cache, so
                // later passes add each one at most once.
                HashSet<string> hosts = new HashSet<string>();
                HashSet<string> clusters = new HashSet<string>();

                var blps = new Dictionary<string, BackupLocationPool>(); // id, blp
                // Pools are loaded first. The raw pools are kept in blps for GetByHostId, and
                // hosts reached through network locations go into the cache and into hosts. The
                // loop below then does not add those hosts a second time but still collects their
                // VMs.
                AddBackupLocationPools(configCacheDatabase, uow, hosts, blps);


                foreach (var hostId in hostIds)
                {
                    var host = uow.Hosts.GetBase(hostId);
                    if (host.HostOperatingSystemType == HostOperatingSystemType.Unknown)
                    {
                        Tracer.Warn($"{hostId} has unknown host operating system", this);
                    }

                    // A host is skipped only when it is not a proxy and its license key starts
                    // with the trial prefix checked here. A proxy, a host with no key, or any
                    // other key passes. Example: a hypervisor whose key has that prefix is
                    // skipped, while the same key on a PROXY host is kept.
                    if (host.HostType == HostType.PROXY || host.LicenseKeyId == null || !host.LicenseKeyId.StartsWith("TRIALProxmox"))
                    {
                        if (!hosts.Contains(hostId))
                        {
                            configCacheDatabase.Host.Add(host.ToHost());
                        }
                        hosts.Add(hostId);

                        // Every VM of the host is added even when the host was already present,
                        // because hosts may have been seeded by AddBackupLocationPools without
                        // their VMs.
                        foreach (var vm in uow.VirtualMachines.GetByHostId(hostId, blps))
                        {
                            virtualMachines.Add(vm.ID);
                            if (host.HostType == HostType.VCENTER) //  it is a vcenter vm get the credentials
                            {
                                configCacheDatabase.VmwareGuestCredential.Add(uow.VmwareGuestCredentials.Get(vm.VirtualMachineSystemId));

                                // The list is refiltered after each add, dropping credential
                                // entries whose ID is null, so VMs without stored credentials
                                // leave nothing behind.
                                configCacheDatabase.VmwareGuestCredential = configCacheDatabase.VmwareGuestCredential
                                    .Where(x => x.ID != null)
                                    .ToList();
                            }

                            // Reset flags are looked up with a cluster-scoped VM identifier built
                            // from the host's cluster id.
                            configCacheDatabase.ResetFlag
                                .AddRange(uow.ResetFlags.Get(vm.ToClusterVmIdentifier(host.ClusterId)));
                            var virtualMachine = vm.ToVirtualMachine();

                            // Only the cached copy is changed: CDP and replication are switched
                            // off for VMs on Ubuntu hosts before the cache reaches the agent.
                            if (host.HostOperatingSystemType == HostOperatingSystemType.Ubuntu)
                            {
                                virtualMachine.BackupSettings.CdpEnabled = false;
                                virtualMachine.BackupSettings.ReplicationEnabled = false;
                                virtualMachine.BackupSettings.ReplicationActive = false;
                            }

                            configCacheDatabase.VirtualMachine.Add(virtualMachine);
                        }

                        // Each cluster is fetched once per cache, however many hosts share it.
                        if (!clusters.Contains(host.ClusterId))
                        {
                            var cluser = uow.Clusters.Get(host.ClusterId);
                            configCacheDatabase.Cluster.Add(cluser.ToCluster());
                            clusters.Add(host.ClusterId);
                        }
                    }
                }
                foreach (var license in uow.Licenses.Get())
                {
                    configCacheDatabase.License.Add(license.ToLicense());
                }

                // Each schedule returned with its subscription data is mapped and added to the
                // cache below, whatever its job type.
                var details = uow.BackupSchedules.Get(true).ToList();
                foreach (var backupSchedule in uow.BackupSchedules.GetBackupScheduleSubscriptions(details))
                {
                    var backupScheduleCachedVersion = backupSchedule.Key.ToBackupSchedule(backupSchedule.Value);
                    backupScheduleCachedVersion.SandboxRestoreSetting = uow.SandboxRestoreSettings.GetByBackupScheduleId(backupSchedule.Key.ID).ToSandboxRestoreSetting();
                    // for cdp on vms they may not have cdp enabled at the vm level thus they would not have been put down to the host manager
                    if (backupScheduleCachedVersion.PrimaryJobType.OperationType == JobOperationType.BACKUP)
                    {
                        // VMs referenced by a backup schedule but not yet cached are pulled in
                        // here, together with their host and cluster. A VM with no primary pool is
                        // skipped.
                        foreach (string vmID in backupScheduleCachedVersion.VirtualMachineDbIds.Distinct())
                        {
                            if (!virtualMachines.Contains(vmID))
                            {
                                var virtualMachine = uow.VirtualMachines.Get(vmID).ToVirtualMachine();
                                if (!string.IsNullOrWhiteSpace(virtualMachine.PrimaryBackupLocationPoolFk)) // no point if we are note backing up to something
                                {
                                    configCacheDatabase.VirtualMachine.Add(virtualMachine);
                                    virtualMachines.Add(vmID);
                                    //Check if Host Has been Added, if not add it
                                    if (!hosts.Contains(virtualMachine.HostId))
                                    {
                                        // GetHostDetailsOnly adds the host record without walking
                                        // its other VMs, and the license filter used above is not
                                        // applied here.
                                        var hostFk = uow.Hosts.GetHostDetailsOnly(virtualMachine.HostId).ToHost();
                                        configCacheDatabase.Host.Add(hostFk);
                                        if (!clusters.Contains(hostFk.ClusterFk))
                                        {
                                            var clusterFk = uow.Clusters.Get(hostFk.ClusterFk);
                                            configCacheDatabase.Cluster.Add(clusterFk.ToCluster());
                                            clusters.Add(clusterFk.ID);
                                        }
                                        hosts.Add(virtualMachine.HostId);
                                    }
                                }
                            }
                        }
                    }

                    configCacheDatabase.BackupSchedule.Add(backupScheduleCachedVersion);
                }
                // now get the HyperV and VMware Hosts which were not included because no jobs assigned to them
                foreach (var hostDetails in uow.Hosts.GetBase(false, true))
                {
                    // Remaining hosts are added bare, with no VMs or clusters, and must pass the
                    // same license filter as the host loop.
                    if (!hosts.Contains(hostDetails.ID))
                    {
                        if (hostDetails.HostType == HostType.PROXY || hostDetails.LicenseKeyId == null || !hostDetails.LicenseKeyId.StartsWith("TRIALProxmox"))
                        {
                            var hostFk = hostDetails.ToHost();
                            configCacheDatabase.Host.Add(hostFk);
                            hosts.Add(hostDetails.ID);
                        }
                    }
                }
            }

            try
            {
                // Resolves VMs that appear more than once with the same system id. Any error in
                // this step is logged and the cache is still returned.
                var duplicates = configCacheDatabase.VirtualMachine.GroupBy(x => x.VirtualMachineSystemId).Where(g => g.Count() > 1).Select(y => y).ToList();
                foreach (var duplicationGroup in duplicates)
                {
                    var vmRecords = duplicationGroup.ToList();
                    var vmHosts = vmRecords.Select(s => s.HostId).Distinct().ToList();
                    // Groups a VM's records by the cluster of each host. It is filled only when
                    // the records span more than one host; otherwise every record stays a
                    // candidate.
                    var hostWithClusters = new Dictionary<string, List<VirtualMachine>>();
                    if (vmHosts.Count != 1) //Dont want to waste time checking if they are both on the same host, just hyper v is deleted in that case
                    {
                        foreach (var hostId in vmHosts)
                        {
                            var vmHost = configCacheDatabase.Host.FirstOrDefault(f => f.Id.Equals(hostId));
                            foreach (var matchingTargetVM in vmRecords.Where(w => w.HostId.Equals(hostId)))
                            {
                                if (!hostWithClusters.ContainsKey(vmHost.ClusterFk))
                                {
                                    hostWithClusters.Add(vmHost.ClusterFk, new List<VirtualMachine>());
                                }

                                hostWithClusters[vmHost.ClusterFk].Add(matchingTargetVM);
                            }
                        }
                    }

                    // When the records fall in more than one cluster, a record alone in its
                    // cluster is dropped from the candidate list only, not from the cache.
                    // Example: system id X on host A in C1 and on host B in C2 gives two
                    // single-record buckets. Both leave the candidates, so both stay cached.
                    if (hostWithClusters.Count > 1) //They are on the same cluster but different hosts then its a hyper v move no point checking cluster
                    {
                        foreach (var clusterIndiv in hostWithClusters)
                        {
                            if (clusterIndiv.Value.Count == 1) //this cluster has only 1 host in it that matters thus removed
                            {
                                vmRecords.Remove(clusterIndiv.Value[0]);
                            }
                        }
                    }
                    //Lets go through the VMS and check to see if one of them has a backup job somewhere if not delete both because we have no clue and also vmotion does not trigger this!
                    if (vmRecords.Count > 1)
                    {
                        // With two or more candidates left, each candidate lacking a primary pool
                        // is removed from the cache. Example: two records on one host, one with a
                        // pool and one without, leaves only the pooled record; if neither has a
                        // pool, both are removed.
                        foreach (var vmRecord in vmRecords)
                        {
                            if (string.IsNullOrEmpty(vmRecord.PrimaryBackupLocationPoolFk))
                            {
                                configCacheDatabase.VirtualMachine.Remove(vmRecord);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to get config cache from db", ex, this);
            }
            finally
            {
                // Only a copy this call made is deleted. A copy made by SyncConfiguration is left
                // for the next agent and removed there.
                if (copiedDb)
                {
                    if (File.Exists(configProviderSync.DatabasePath))
                        File.Delete(configProviderSync.DatabasePath);
                }
            }
            return configCacheDatabase;
        }

        /// <summary>
        /// Adds every pool to the cache and keeps the raw pool by id in poolsCache for the VM
        /// queries; a repeated pool id would make Dictionary.Add throw. Primary pools get their
        /// CdpEnabledInPast flag. Each network location connected to a host not yet recorded adds
        /// that host once.
        /// </summary>
        private static void AddBackupLocationPools(ConfigCacheDatabase configCache, IConfigUow uow, HashSet<string> addedHostIds, Dictionary<string, BackupLocationPool> poolsCache)
        {
            foreach (var blp in uow.BackupLocationPools.Get())
            {
                poolsCache.Add(blp.ID, blp); // cache so i dont have to get it again later

                var blpMapped = blp.ToBackupLocationPool();
                configCache.BackupLocationPool.Add(blpMapped);
                if (blpMapped.IsPrimary)
                {
                    blpMapped.CdpEnabledInPast =
                        uow.BackupLocationPools.CdpEnabledOnBackupLoactionInPast(blpMapped.BackupLocationPoolId);
                }

                foreach (var location in blpMapped.BackupLocation.Where(location => location.LocationType == LocationType.NETWORK &&
                                                                        !string.IsNullOrWhiteSpace(location.ConnectedToHostFk) && 
                                                                        !addedHostIds.Contains(location.ConnectedToHostFk))
                    )
                {
                    configCache.Host.Add(uow.Hosts.GetBase(location.ConnectedToHostFk).ToHost());
                    addedHostIds.Add(location.ConnectedToHostFk);
                }
            }
        }

        /// <summary>
        /// Builds the cache for one agent on demand, regardless of its connection status. It loads
        /// the store service first if none is cached, since cache building dereferences it, then
        /// fills in the agent's address and the proxy settings. Returns null when the agent is not
        /// in the map or anything throws; in both cases the no-match warning is logged.
        /// </summary>
        public IConfigCacheDatabase GetConfigCacheDatabaseFromConfigDatabaseById(string backupAgentId)
        {
            try
            {
                if (currentStoreService == null)
                {
                    DedupConfigChanged();
                }
                var backupAgentConfigSyncMap = GetBackupAgentConfigSyncMap(true);
                if (backupAgentConfigSyncMap.ContainsKey(backupAgentId))
                {
                    var backupAgentAddress = connectionManager.GetConnectionByManagedByBackupAgentId(backupAgentId).ServerAddress;
                    var res = GetConfigCacheDatabaseFromConfigDatabase(backupAgentConfigSyncMap[backupAgentId]);
                    res.BackupAgentAddress = backupAgentAddress;
                    res.ProxyConfig = ProxyConfig;
                    return res;
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to get config cache", e, this);
            }

            Tracer.Warn($"No matching Backup Agent {backupAgentId} found returning empty database", this);

            return null;
        }

        /// <summary>
        /// Returns every reset flag in the main database; backupAgentId is not used to filter them.
        /// Returns null on failure.
        /// </summary>
        public List<ResetFlag> GetConfigResetFlagFromConfigDatabaseById(string backupAgentId)
        {
            try
            {
                using (var uow = ConfigProvider.GetConfigUow(true))
                {
                    return uow.ResetFlags.Get();
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to get config reset flag", e, this);
            }

            return null;
        }

        /// <summary>
        /// Asks the agent whether its cache carries the current SyncVersionGuid. The result is true
        /// only when the call ran, succeeded and returned true, so a failed or skipped call counts
        /// as a mismatch and leads to a resend.
        /// </summary>
        private bool BackupAgentVersionGuidMatches(IServiceConnectionDetails connectionDetails)
        {
            ServiceReturn<bool> SyncVersionGuidMatch = null;
            BackupAgentProxyHelper.OpenConnection(connectionDetails, (backupAgent) =>
            {
                SyncVersionGuidMatch = backupAgent.SyncVersionGuidMatches(this.SyncVersionGuid);
            });

            return SyncVersionGuidMatch != null && SyncVersionGuidMatch.ReturnResult == ServiceReturnResult.Success && SyncVersionGuidMatch.ReturnData; ;
        }

        /// <summary>
        /// Stamps the agent's address into the cache, serializes the whole cache with Json.NET and
        /// sends the string through LoadConfigCache.
        /// </summary>
        private void SyncSpecificConfiguration(IServiceConnectionDetails connectionDetails, IConfigCacheDatabase configCacheDatabase)
        {
            configCacheDatabase.BackupAgentAddress = connectionDetails.ServerAddress;
            var definition = JsonConvert.SerializeObject(configCacheDatabase);
            BackupAgentProxyHelper.OpenConnection(connectionDetails, (backupAgent) =>
            {
                backupAgent.LoadConfigCache(definition);
            });
        }

        /// <summary>
        /// Maps each backup agent id to the host ids it manages. Every qualifying agent gets an
        /// entry even with no hosts, so it still receives proxy data. With the default argument
        /// only Connected agents qualify, and hosts whose managing agent is unknown or not
        /// qualifying are left out. Example: agent A is Connected and agent B is Disconnected, with
        /// hosts h1 and h2 on A and h3 on B. This gives {A: [h1, h2]}, or {A: [h1, h2], B: [h3]}
        /// when status is ignored.
        /// </summary>
        private Dictionary<string, List<string>> GetBackupAgentConfigSyncMap(bool ignoreBackAgentConnectionStatus = false)
        {
            var backupAgentToHostIdMap = new Dictionary<string, List<string>>();
            using (var uow = ConfigProvider.GetConfigUow(true))
            {
                var hosts = uow.Hosts.GetHostDetailsOnly(default(HostType), false, true).ToList();

                // Find Hosts which have no jobs associated with them but were not filtered out
                var backupAgents = uow.BackupAgents.Get();
                foreach (var backupAgent in backupAgents.Where(w =>
                        ignoreBackAgentConnectionStatus || w.ConnectionStatus == BackupAgentConnectionStatus.Connected))
                {
                    backupAgentToHostIdMap.Add(backupAgent.Id, new List<string>());// This is so we can add it to the host manager proxy data
                }
                foreach (var host in hosts)
                {
                    var backupAgent =
                        backupAgents.FirstOrDefault(x => x.Id.Equals(host.ManagedByBackupAgentId));
                    if (backupAgent != null)
                    {
                        if (ignoreBackAgentConnectionStatus || backupAgent.ConnectionStatus == BackupAgentConnectionStatus.Connected)
                        {
                            if (host.HostType == HostType.PROXY)
                            {
                                if (backupAgentToHostIdMap.ContainsKey(host.ManagedByBackupAgentId))
                                {
                                    backupAgentToHostIdMap[host.ManagedByBackupAgentId].Add(host.ID);
                                }
                                else
                                {
                                    backupAgentToHostIdMap.Add(host.ManagedByBackupAgentId, new List<string>() { host.ID });
                                }
                            }
                            else
                            {
                                if (backupAgentToHostIdMap.ContainsKey(host.ManagedByBackupAgentId))
                                {
                                    backupAgentToHostIdMap[host.ManagedByBackupAgentId].Add(host.ID);
                                }
                                else
                                {
                                    backupAgentToHostIdMap.Add(host.ManagedByBackupAgentId, new List<string>() { host.ID });
                                }
                            }
                        }
                    }
                }
            }

            return backupAgentToHostIdMap;
        }

        /// <summary>
        /// Syncs specific configuration for the backup agents given
        /// </summary>
        /// <param name="backupAgentIds">IDs of the backup agents to sync the configuration to</param>
        public void SyncSpecificConfiguration(List<string> backupAgentIds)
        {
            // The map ignores connection status, so disconnected agents are attempted too. Ids
            // missing from the map are skipped inside the helper.
            var backupAgentConfigSyncMap = GetBackupAgentConfigSyncMap(true);
            foreach (var backupAgent in backupAgentIds)
            {
                SyncSpecificConfiguration(
                        backupAgent, backupAgentConfigSyncMap
                    );
            }
        }

        /// <summary>
        /// Returns without a word for a blank id, an id not in the map or an agent with no
        /// connection; other failures are logged. Unlike SyncConfiguration, it does not take
        /// SyncLock or refresh the store service.
        /// </summary>
        private void SyncSpecificConfiguration(string backupAgentId, Dictionary<string, List<string>> configSyncMap)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(backupAgentId))
                {
                    return;
                }
                if (!configSyncMap.ContainsKey(backupAgentId))
                {
                    return;
                }

                var hostIds = configSyncMap[backupAgentId];
                var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(backupAgentId);
                if (connectionDetails == null)
                {
                    return;
                }
                var hostList = hostIds;
                // Called outside SyncConfiguration, this makes and deletes its own database copy.
                var configCacheDatabase = GetConfigCacheDatabaseFromConfigDatabase(hostList);
                Tracer.Info("Updating Host Manager: ", hostIds, this);
                SyncSpecificConfiguration(connectionDetails, configCacheDatabase);
            }
            catch (Exception e)
            {
                Tracer.Error("Failed to sync specific configuration", e, this);
            }
        }

        //Split this out to make it easier to test
        private bool CopyDb(bool copyIfDoesntExist)
        {
            // With copyIfDoesntExist true, an existing copy is reused and false is returned,
            // telling the caller not to delete it. Otherwise the main database file overwrites the
            // copy and true is returned.
            lock (SyncLock)
            {
                if (copyIfDoesntExist && File.Exists(configProviderSync.DatabasePath))
                    return false;

                Tracer.Info("Doing DB Copy before Sync", this);
                File.Copy(ConfigProvider.DatabasePath, configProviderSync.DatabasePath, overwrite: true);
                Tracer.Info("DB Copied before Sync", this);
            }

            return true;
        }

        /// <summary>
        /// Set by a waiting non-proxy SyncConfiguration call. While it is set, further non-proxy
        /// calls return true immediately, because the queued call will sync once it gets the lock.
        /// </summary>
        private bool syncQueued = false;

        /// <summary>
        /// Runs a full sync to every connected agent. Example: call 1 holds the lock, call 2 sets
        /// syncQueued and waits, and call 3 returns true at once; when call 2 enters, it clears the
        /// flag and syncs the latest data. Proxy-data calls bypass the queue. The success variable
        /// is set when anything fails, so the method returns false if any agent or the whole run
        /// failed.
        /// </summary>
        public bool SyncConfiguration(bool populateProxyData = false)
        {
            if (syncQueued && !populateProxyData)
                return true;

            if (!populateProxyData)
                syncQueued = true;
            lock (SyncLock)
            {
                syncQueued = false;
                DedupConfigChanged();
                var success = false;
                // A new stamp per full sync makes every agent's earlier cache mismatch in
                // CheckAndSyncConfiguration until this sync reaches it.
                SyncVersionGuid = Guid.NewGuid();

                try
                {
                    Tracer.Info("Configuration Sync Started", this);

                    var backupAgentConfigSyncMap = GetBackupAgentConfigSyncMap();

                    // DB copy needs to happen after Dedup changes are loaded. DB copy needs to happen every time after DB is modified i.e after Job Done
                    CopyDb(copyIfDoesntExist: false);

                    foreach (var backupAgentAndHostMap in backupAgentConfigSyncMap)
                    {
                        try
                        {
                            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(backupAgentAndHostMap.Key);
                            if (connectionDetails == null)
                            {
                                continue;
                            }                            
                            var hostIds = backupAgentAndHostMap.Value;
                            // The copy already exists at this point, so this call reuses it and
                            // leaves it in place.
                            var configCacheDatabase = GetConfigCacheDatabaseFromConfigDatabase(hostIds);
                            if (populateProxyData)
                            {
                                // Proxy-only runs mark the cache and attach the current proxy
                                // settings.
                                configCacheDatabase.OnlyProxyData = true;
                                configCacheDatabase.ProxyConfig = ProxyConfig;
                            }

                            Tracer.Info($"Updating Host Manager: {backupAgentAndHostMap.Key}", this);
                            SyncSpecificConfiguration(connectionDetails, configCacheDatabase);
                        }
                        catch (Exception ex)
                        {
                            success = true;
                            Tracer.Warn("First sync failed for Backup agent", ex, this);
                        }
                    }
                    Tracer.Info("Configuration Sync Completed", this);
                }
                catch (Exception ex)
                {
                    success = true;
                    Tracer.Warn("Sync Failed", ex, this);
                }
                finally
                {
                    // The shared copy is removed after all agents, even on failure, so the next
                    // sync copies afresh.
                    if (File.Exists(configProviderSync.DatabasePath))
                        File.Delete(configProviderSync.DatabasePath);
                }
                return !success;
            }
        }

        /// <summary>
        /// Clears an agent's cache by sending a newly constructed ConfigCacheDatabase, filled with
        /// nothing here, under SyncLock. Returns false for a blank id, a missing connection or a
        /// send failure.
        /// </summary>
        public bool ClearConfiguration(string backupAgentId)
        {
            lock (SyncLock)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(backupAgentId))
                    {
                        return false;
                    }

                    var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(backupAgentId);
                    if (connectionDetails == null)
                    {
                        return false;
                    }

                    Tracer.Info($"Clearing Configuration Data for HBA: {backupAgentId}", this);
                    var configCacheDatabase = new ConfigCacheDatabase();
                    SyncSpecificConfiguration(connectionDetails, configCacheDatabase);
                }
                catch (Exception e)
                {
                    Tracer.Error("Failed to clear configuration", e, this);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Resends configuration only where needed. A store service change triggers a full
        /// SyncConfiguration. Otherwise each connected agent whose version stamp differs gets a
        /// fresh cache, built from a per-agent database copy. Returns false if any agent lacks a
        /// connection or fails.
        /// </summary>
        public bool CheckAndSyncConfiguration()
        {
            if (DedupConfigChanged())
            {
                return SyncConfiguration();
            }

            lock (SyncLock)
            {
                var success = false;
                try
                {
                    // After a restart the stamp is Empty, and a fresh one makes every agent
                    // mismatch and receive a cache.
                    if (SyncVersionGuid == Guid.Empty)
                    {
                        SyncVersionGuid = Guid.NewGuid();
                    }

                    var backupAgentConfigSyncMap = GetBackupAgentConfigSyncMap();

                    foreach (var backupAgentAndHostMap in backupAgentConfigSyncMap)
                    {
                        try
                        {
                            var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(backupAgentAndHostMap.Key);
                            if (connectionDetails == null)
                            {
                                // A missing connection counts as a failure here, unlike in
                                // SyncConfiguration, where the agent is just skipped.
                                success = true;
                                continue;
                            }
                            if (BackupAgentVersionGuidMatches(connectionDetails))
                            {
                                continue;
                            }

                            Tracer.Info($"Sync Version Guid Mismatch - Sending Configuration for Host Manager: {backupAgentAndHostMap.Key}", this);
                            var hostIds = backupAgentAndHostMap.Value;
                            var configCacheDatabase = GetConfigCacheDatabaseFromConfigDatabase(hostIds);
                            SyncSpecificConfiguration(connectionDetails, configCacheDatabase);
                        }
                        catch (Exception ex)
                        {
                            Tracer.Info("First sync failed for CheckAndSyncConfiguration", ex, this);
                            success = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to CheckAndSyncConfiguration", ex, this);
                    success = true;

                }
                return !success;
            }
        }

        /// <summary>
        /// Syncs the proxy data with the Backup Agents
        /// </summary>
        public void SyncProxyData(ProxyData proxyConfig)
        {
            // The settings are stored first, so the proxy-only sync below and later by-id lookups
            // attach them.
            this.ProxyConfig = proxyConfig;
            SyncConfiguration(true);
        }
    }
}
