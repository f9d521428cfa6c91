/*
 * Runs live discovery of virtual machines and infrastructure across configured hosts, with one
 * background worker per cluster. DiscoverLiveVirtualMachines reserves host IDs in the shared
 * hostBeingDiscovered set and widens the request to whole clusters. It then starts
 * DiscoverLiveVirtualMachinesAsync for each cluster through an asynchronous delegate and polls
 * inProgressDiscoveries until DiscoveryDelegateCallback has marked every cluster complete. Each
 * worker takes a slot from discoveryPool, discovers infrastructure once per cluster, processes the
 * configured hosts, removes stale unconfigured VMs and fixes duplicates. Per-host failures are
 * gathered as ErrorMessage entries keyed by host ID and merged into the caller's hostErrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.History.Summary.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Renci.SshNet;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;

namespace Lannoto.Providers.History.Summary
{
    public partial class VirtualMachineSummaryProvider : VirtualMachineSummaryProviderBase, IVirtualMachineSummaryProvider
    {
        /// <summary>
        /// Writes every given unconfigured VM as an insert-or-replace row, so a VM already in the
        /// table is overwritten rather than duplicated. All rows go through one context with a
        /// single Commit after the loop, so an exception part way through skips the commit.
        /// </summary>
        private void UpsertUnconfigured(IEnumerable<UnconfiguredVirtualMachine> unconfiguredVirtualMachine)
        {
            using (IDatabaseContext context = this.database.GetContext(connectionStringDetails, false))
            {
                foreach (UnconfiguredVirtualMachine uvm in unconfiguredVirtualMachine)
                {
                    // A new builder per VM keeps each statement's inserts separate; reusing one
                    // would carry the previous VM's values.
                    IQueryBuilder builder = this.database.GetQueryBuilder();
                    builder.QueryType = Lannoto.Contracts.Data.Database.Enums.QueryType.InsertOrReplace;
                    builder.SelectFromTable(Schema.UnconfiguredVirtualMachine.TableName);
                    builder.Inserts = Map.UnconfiguredVirtualMachineValues(uvm, false, false);

                    context.ExecuteNonQuery(builder.BuildQuery("UpsertUnconfigured"));
                }

                context.Commit();
            }
        }

        /// <summary>
        /// Runs when a cluster worker started by DiscoverLiveVirtualMachines finishes. The async
        /// state is the cluster ID, which links this completion to its DiscoveryResult entry.
        /// </summary>
        private void DiscoveryDelegateCallback(IAsyncResult ar)
        {
            // Casting to the remoting AsyncResult is the standard way to recover the delegate that
            // BeginInvoke was called on, so EndInvoke can be paired with it.
            DiscoveryDelegate d = (DiscoveryDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;
            string clusterId = (string)ar.AsyncState;

            // EndInvoke collects the worker's out hostErrors and would rethrow any exception that
            // escaped the worker.
            d.EndInvoke(out SortedList<string, ErrorMessage> hostErrors, ar);

            lock (this.inProgressDiscoveries)
            {
                DiscoveryResult discoveryData = this.inProgressDiscoveries.FirstOrDefault(x => x.ClusterId == clusterId);
                if (discoveryData != null)
                {
                    // Setting Completed is the only signal the polling loop in
                    // DiscoverLiveVirtualMachines waits for. Until it is set, that loop keeps
                    // sleeping.
                    discoveryData.Completed = true;

                    // An empty or null result keeps the empty SortedList created when the entry
                    // was added, so the merge loop never meets a null list from here.
                    if (hostErrors != null && hostErrors.Any())
                    {
                        discoveryData.HostErrors = hostErrors;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true after every cluster worker has completed, and false when every requested
        /// host is already being discovered. It throws DiscoveryAlreadyInProgressException on an
        /// overlapping request. hostErrors receives the per-host failures from all workers.
        /// </summary>
        public bool DiscoverLiveVirtualMachines(List<string> hostIds, out SortedList<string, ErrorMessage> hostErrors, bool updateVmNamesInConfig = true, bool updateMsp = true)
        {
            // This check runs outside hostBeingDiscoveredLock. A null hostIds means "all hosts", so it
            // conflicts with any discovery already running, while a list conflicts only when it
            // shares an ID with the hosts being discovered.
            if ((hostIds != null && hostIds.Count > 0 && hostIds.Intersect(this.hostBeingDiscovered).Any()) || ((hostIds == null) && (hostBeingDiscovered.Count > 0)))
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Skipping Discovery, discovery is already running for Host ids: " + string.Join(",", this.hostBeingDiscovered));
                throw new DiscoveryAlreadyInProgressException(); // Some hosts being discovered match the hosts we're about to discover 
            }
            hostErrors = new SortedList<string, ErrorMessage>();
            lock (this.hostBeingDiscoveredLock)
            {
                // Make sure the hosts we're about to discover are not already being discovered
                if (hostIds != null && hostIds.Count > 0)
                {
                    // A requested ID is dropped when any ID already in hostBeingDiscovered is a
                    // substring of it. Only the remaining IDs are reserved. Example: with "h1" in
                    // progress, a request for "h1" and "h2" reserves only "h2".
                    string[] remainingHostsForDiscovery = hostIds.Where(i => !this.hostBeingDiscovered.Any(e => i.Contains(e))).ToArray();
                    if (remainingHostsForDiscovery.Length > 0)
                    {
                        foreach (string hostId in remainingHostsForDiscovery)
                        {
                            this.hostBeingDiscovered.Add(hostId);
                        }
                    }
                    else
                    {
                        // all the hosts we were about to discover are already being discovered, no need to go on
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Skipping Discovery for Host Ids: " + string.Join(",", hostIds));
                        return false;
                    }
                }
            }
            try
            {
                // discoveryLock lets only one discovery run through this block at a time. A second
                // caller whose hosts did not overlap has still reserved them above and waits here.
                lock (this.discoveryLock)
                {
                    Dictionary<string, List<HostBase>> remainingHostsForDiscoveryGroupedByCluster;
                    lock (this.hostBeingDiscoveredLock)
                    {
                        using (IConfigUow uow = this.config.GetConfigUow(true))
                        {
                            // A non-empty list is widened to every host in the clusters those IDs
                            // belong to, so hosts the caller did not name are discovered as well.
                            // A null or empty list loads all hosts.
                            if (hostIds != null && hostIds.Count > 0)
                            {
                                IEnumerable<string> hostClusterIds = uow.Hosts.GetHostClusterIds(hostIds);
                                remainingHostsForDiscoveryGroupedByCluster = uow.Hosts.GetHostDetailsGroupedByCluster(hostClusterIds, false);
                            }
                            else
                            {
                                remainingHostsForDiscoveryGroupedByCluster = uow.Hosts.GetHostDetailsGroupedByCluster(false);
                            }
                        }

                        // Every host that will be discovered is reserved, including the cluster
                        // members added above. DiscoveryInProgress and later callers then see the
                        // full set.
                        foreach (
                            KeyValuePair<string, List<HostBase>> clusteredHosts in
                            remainingHostsForDiscoveryGroupedByCluster)
                        {
                            foreach (HostBase host in clusteredHosts.Value)
                            {
                                this.hostBeingDiscovered.Add(host.ID);
                            }
                        }
                    }

                    foreach (
                        KeyValuePair<string, List<HostBase>> clusteredHosts in
                        remainingHostsForDiscoveryGroupedByCluster)
                    {
                        List<HostBase> hostsToDiscover = clusteredHosts.Value;
                        // Each cluster runs on its own worker started through the delegate's
                        // BeginInvoke. The cluster key is passed as async state so the callback
                        // can find the matching DiscoveryResult.
                        DiscoveryDelegate discoveryDelegate = DiscoverLiveVirtualMachinesAsync;
                        discoveryDelegate.BeginInvoke(hostsToDiscover, out hostErrors, updateVmNamesInConfig, DiscoveryDelegateCallback, clusteredHosts.Key);
                        this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Worker Thread for Discovery of ClusterID: {0} started", clusteredHosts.Key));

                        // Record that the Discovery is now in Progress for this Cluster
                        lock (this.inProgressDiscoveries)
                        {
                            // The entry starts with Completed false. The polling loop below keeps
                            // waiting until the callback for this cluster flips it.
                            this.inProgressDiscoveries.Add(new DiscoveryResult()
                            {
                                ClusterId = clusteredHosts.Key,
                                HostErrors = new SortedList<string, ErrorMessage>()
                            });
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Added of ClusterID: {0} to InProgress Discovery list", clusteredHosts));
                        }
                    }
                    // Polls once a second until every cluster entry has been removed. A completed
                    // entry's errors are merged into hostErrors and the entry is dropped.
                    // SortedList.Add throws if the same host ID is already present.
                    while (this.inProgressDiscoveries.Any())
                    {
                        lock (this.inProgressDiscoveries)
                        {
                            foreach (DiscoveryResult completedDiscovery in this.inProgressDiscoveries.Where(x => x.Completed).ToList())
                            {
                                if (completedDiscovery.HostErrors != null && completedDiscovery.HostErrors.Any())
                                {
                                    foreach (KeyValuePair<string, ErrorMessage> item in completedDiscovery.HostErrors)
                                    {
                                        hostErrors.Add(item.Key, item.Value);
                                    }
                                }
                                this.inProgressDiscoveries.Remove(completedDiscovery);
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Removed Completed ClusterID: {0} from InProgress Discovery list", completedDiscovery));
                            }
                        }
                        System.Threading.Thread.Sleep(1000);
                    }

                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Discoveries complete");
                    // The MSP update is raised once, after all clusters have finished, and only
                    // when a handler is attached and updateMsp is true.
                    if (this.UpdateMspEventHandler != null & updateMsp)
                    {
                        this.UpdateMspEventHandler.Invoke(this, new EventArgs());
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure all pending entries are cleared so a later call does not wait on
                // stale clusters, and the exception is rethrown to the caller.
                lock (this.inProgressDiscoveries)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Discovery Failure - {0} discoveries will be removed from InProgress list", inProgressDiscoveries.Count), ex);
                    inProgressDiscoveries.Clear();
                }
                throw;
            }
            finally
            {
                // The whole reservation set is cleared, not just this call's IDs, so
                // DiscoveryInProgress turns false once this run ends.
                lock (this.hostBeingDiscoveredLock)
                {
                    this.hostBeingDiscovered.Clear();
                }
            }
            return true;
        }

        /// <summary>
        /// Does the per-cluster work on a background thread. Every exception is caught and traced
        /// here, so EndInvoke in the callback gets hostErrors rather than an exception. Errors
        /// recorded before a failure are still returned.
        /// </summary>
        private void DiscoverLiveVirtualMachinesAsync(List<HostBase> hosts, out SortedList<string, ErrorMessage> hostErrors, bool updateVmNamesInConfig)
        {
            hostErrors = new SortedList<string, ErrorMessage>();
            bool releaseRequired = false;
            try
            {

                // discoveryPool caps how many cluster workers run at once. releaseRequired is set
                // only after the wait succeeds, so the finally block never releases a slot that
                // was not taken.
                this.discoveryPool.WaitOne();
                releaseRequired = true;

                Dictionary<string, HashSet<string>> discoveredVmIdsGroupedByCluster = new Dictionary<string, HashSet<string>>();
                Dictionary<string, HostBase> allHostsInvolvedInDiscovery = new Dictionary<string, HostBase>();
                Dictionary<string, HostBase> allInfraScsiHostsInvolvedInDiscovery = new Dictionary<string, HostBase>();
                Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> hypervisorVmsWithErrors = new Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>>();

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Preliminary Checks to get all hosts in clusters even if they were not passed to this method Hosts Count: {0}", hosts.Count));
                foreach (HostBase host in hosts)
                {
                    try
                    {
                        // Batch up all infrastructure hosts and all hosts involved in discovery
                        if (!allInfraScsiHostsInvolvedInDiscovery.ContainsKey(host.ID) && host.HostType != HostType.Unknown && !allInfraScsiHostsInvolvedInDiscovery.Values.Any(x => x.ClusterId.Equals(host.ClusterId, StringComparison.OrdinalIgnoreCase)))
                        {
                            allInfraScsiHostsInvolvedInDiscovery.Add(host.ID, host);
                        }
                        // Duplicate host IDs in the input are collapsed so each host is processed
                        // once.
                        if (!allHostsInvolvedInDiscovery.ContainsKey(host.ID))
                        {
                            allHostsInvolvedInDiscovery.Add(host.ID, host);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while grouping one host is recorded against its ID and the
                        // loop continues with the next host.
                        ErrorMessage hostError = new ErrorMessage();
                        hostError.BuildFromException(DateTime.Now, ex, "");
                        hostErrors.Add(host.ID, hostError);
                    }
                }
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Host with errors: {0}", StringUtilities.Join(",", hostErrors.Keys)));

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("About tot process the following hosts: {0}", StringUtilities.Join(",", allHostsInvolvedInDiscovery.Keys)));
                // Infrastructure is discovered before the configured host list is processed.
                DiscoverInfrastructure(hosts, hostErrors, allInfraScsiHostsInvolvedInDiscovery);
                ConfiguredHostList(hosts, hostErrors, updateVmNamesInConfig, discoveredVmIdsGroupedByCluster, allHostsInvolvedInDiscovery, hypervisorVmsWithErrors);

                // discoveredVmIdsGroupedByCluster is filled by ConfiguredHostList. Stale
                // unconfigured VMs are deleted only for clusters where at least one VM ID was
                // found, so an empty result never triggers a cluster-wide delete.
                foreach (KeyValuePair<string, HashSet<string>> item in discoveredVmIdsGroupedByCluster)
                {
                    if (item.Value.Count > 0)
                    {
                        DeleteStaleUnconfiguredVirtualMachines(item.Key, item.Value.ToList());
                    }
                }

                FixDuplicateVirtualMachines();
                return;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Async Discovery Failure", ex);
            }
            finally
            {
                if (releaseRequired)
                {
                    this.discoveryPool.Release();
                }
            }
        }

        /// <summary>
        /// True while any host ID is reserved. It is read under the same lock that guards every
        /// change to the set.
        /// </summary>
        public bool DiscoveryInProgress
        {
            get
            {
                lock (this.hostBeingDiscoveredLock)
                {
                    return this.hostBeingDiscovered.Count > 0;
                }
            }
        }

        /// <summary>
        /// For each selected infrastructure host, this fetches the current infrastructure for its
        /// cluster from the matching hypervisor provider and upserts each entry. It then deletes
        /// stored entries that no longer appear. Failures are caught per host, so one bad host does
        /// not stop the rest.
        /// </summary>
        private void DiscoverInfrastructure(List<HostBase> hosts, SortedList<string, ErrorMessage> hostErrors, Dictionary<string, HostBase> infrastructureHosts)
        {
            foreach (HostBase infrastructureHost in infrastructureHosts.Values)
            {
                try
                {
                    bool infrastructureIsAddable = true;

                    IHostEnvironmentProvider environmentProvider;
                    List<InfrastructureSummary> infrastructureSummaries = new List<InfrastructureSummary>();
                    // The stored infrastructure for the cluster is loaded first; it is both passed
                    // to the providers and used to find entries to delete.
                    List<InfrastructureSummary> allExistingInfrastructure = GetInfrastructure(infrastructureHost.ClusterId);
                    List<HostBase> hostsInCluster = null;
                    using (IConfigUow uow = this.config.GetConfigUow(true))
                    {
                        HostCluster cluster = uow.Clusters.Get(infrastructureHost.ClusterId, false);
                        // hostsInCluster stays null when the cluster is missing or its type is
                        // ClusterType.Cluster. For any other cluster type, the worker's full host
                        // list is handed to the provider.
                        if (cluster != null && cluster.ClusterType != ClusterType.Cluster)
                        {
                            hostsInCluster = hosts;
                        }
                    }
                    switch (infrastructureHost.HostType)
                    {
                        case HostType.VmWare:
                            environmentProvider = this.vmwareEnvironmentProvider;
                            Tracer.Trace($"Connect to: {infrastructureHost.HostAddress} to get infrastructure information", this, "DiscoverInfrastructure");
                            infrastructureSummaries = environmentProvider.GetInfrastructure(infrastructureHost, hostsInCluster, allExistingInfrastructure);
                            break;
                        case HostType.HyperV:
                            environmentProvider = this.hyperVEnvironmentProvider;
                            Tracer.Trace($"Connect to: {infrastructureHost.HostAddress} to get infrastructure information", this, "DiscoverInfrastructure");
                            // When this Hyper-V host's stored infrastructure is marked Removed,
                            // nothing is fetched and infrastructureIsAddable turns off, so the
                            // delete step below is skipped too.
                            if (allExistingInfrastructure.Any(x => x.HostId == infrastructureHost.ID && x.Status == InfrastructureStatus.Removed))
                            {
                                infrastructureIsAddable = false;
                            }
                            else
                            {
                                infrastructureSummaries = environmentProvider.GetInfrastructure(infrastructureHost, hostsInCluster, allExistingInfrastructure);
                            }
                            break;
                        case HostType.Proxmox:
                            // Proxmox is reached over SSH with password authentication using the
                            // host's first configured port; FirstOrDefault gives 0 when HostPorts
                            // is empty. The connection is disposed as soon as the query returns.
                            UserAccountCredential credentials = (UserAccountCredential)infrastructureHost.Credentials;                            
                            using (EnvironmentOpera env = new EnvironmentOpera(new PasswordConnectionInfo(infrastructureHost.HostAddress, infrastructureHost.HostPorts.FirstOrDefault(), credentials.Username, credentials.Password), OperaHelper.ProxmoxOptions))
                            {
                                infrastructureSummaries = env.GetInfrastructure(infrastructureHost, hostsInCluster, allExistingInfrastructure);
                            }
                            break;
                    }
                    foreach(InfrastructureSummary item in infrastructureSummaries)
                    {
                        this.UpsertInfrastructure(item);
                    }
                    // Cleanup runs only when a fetch was attempted. Any stored entry whose Id is
                    // missing from the fresh results is queued once for deletion. Example: stored
                    // ids {a, b}, fetched {a} deletes b.
                    if (infrastructureIsAddable)
                    {
                        // Cleanup Deleted Entries
                        List<string> infrastructureSummariesToDelete = new List<string>();
                        foreach (InfrastructureSummary existingInfrastructure in allExistingInfrastructure)
                        {
                            if (infrastructureSummaries.All(x => x.Id != existingInfrastructure.Id) && !infrastructureSummariesToDelete.Contains(existingInfrastructure.Id))
                            {
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Infrastructure {0} has been altered or deleted - Adding to delete list", existingInfrastructure.Label));
                                infrastructureSummariesToDelete.Add(existingInfrastructure.Id);
                            }
                        }

                        if (infrastructureSummariesToDelete.Count > 0)
                        {
                            DeleteInfrastructureNoLock(infrastructureSummariesToDelete);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Failed to process Infrastructure Host: {0}", infrastructureHost.HostName), ex);
                    // Only the first error for a host is kept; an earlier error recorded for the
                    // same ID is not overwritten, and SortedList.Add would throw on a duplicate
                    // key.
                    if (!hostErrors.ContainsKey(infrastructureHost.ID))
                    {
                        ErrorMessage hostError = new ErrorMessage();
                        hostError.BuildFromException(DateTime.Now, ex, "");
                        hostErrors.Add(infrastructureHost.ID, hostError);
                    }
                }
            }
        }
    }
}
