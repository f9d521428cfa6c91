/*
 * Creates, lists, updates, re-addresses and deletes hosts in the configuration store, along with
 * the backup agents tied to them. Each write opens a configuration unit of work, changes hosts and
 * agents, and saves once. Work that follows the save runs outside that unit: syncing virtual
 * machine summaries, re-protecting stored host credentials, testing agent connections and raising
 * the configuration-update trigger. The public methods turn any exception from their try blocks
 * into an error ServiceReturn with a fixed code, so writes saved before the failure are kept.
 * Deleting also clears and uninstalls remote backup agents and removes agents that no host
 * manages.
 */
using Owin;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Resources;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Vmb.SharedContracts.Constants;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.TracingLogProvider;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
  public partial class AgentService
  {
        /// <summary>
        /// Gives each host without a hardware id a new GUID, then creates the hosts and records
        /// each one's operating system type. A Hyper-V host gets a new backup agent record, while
        /// an ARI or Proxmox host is attached to an existing local agent. After the save it
        /// requests license activation, protects the credentials, tests the new agents two-way and
        /// stores their connection statuses.
        /// </summary>
        public ServiceReturn ConfigCreateHosts(string sessionToken, IEnumerable<Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei> hosts, bool isStandAlone, bool isNewCluster, out IEnumerable<Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei> createdHosts, Lannoto.Contracts.Data.Config.DatabaseMappings.HostClusterDei hostClusterDei = null)
        {

            // The out parameter must be set before any return, so a failure before the hosts are
            // created leaves the caller an empty sequence.
            createdHosts = new List<Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei>();

            try
            {
                // The sequence is materialized so the generated HardwareId values stay on the same
                // objects later passed to Create, licensing and credential protection.
                var hostDeis = hosts.ToList();
                foreach (var host in hostDeis)
                {
                    if (string.IsNullOrEmpty(host.HardwareId))
                    {
                        host.HardwareId = Guid.NewGuid().ToString();
                    }
                }

                List<Lannoto.Contracts.Data.Config.BackupAgent> newAgents;
                // The write operations here pass false, while the read-only listing passes true.
                using (var uow = this.providerFactory.Config.GetConfigUow(false))
                {
                    createdHosts = uow.Hosts.Create(hostDeis, isStandAlone, isNewCluster, hostClusterDei);

                    List<Lannoto.Contracts.Data.Config.BackupAgent> agentsToCreate = new List<Lannoto.Contracts.Data.Config.BackupAgent>();
                    foreach (var createdHost in createdHosts)
                    {
                        // The host is read back from the store so that GetHostOsVersion works on
                        // the saved record.
                        var host = uow.Hosts.GetHostDetailsOnly(createdHost.Id);
                        host.HostOperatingSystemType = this.GetHostOsVersion(host);
                        // The type is copied onto createdHost because the ARI and Proxmox branch
                        // below looks up agents by createdHost.HostOperatingSystem.
                        createdHost.HostOperatingSystem = host.HostOperatingSystemType;

                        // An Unknown type is only traced; the host is still saved with Unknown.
                        if (host.HostOperatingSystemType == HostOperatingSystemType.Unknown)
                        {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), host.ID + " has unknown host operating system");
                        }

                        uow.Hosts.SetHostOperatingSystemType(host.ID, host.HostOperatingSystemType);

                        // A Hyper-V host gets a new agent at its own address on the default port,
                        // node N1, sharing the host's authentication token. ARI and Proxmox hosts
                        // reuse a local agent of the same operating system type. Other host types
                        // get no agent.
                        switch (createdHost.HostType)
                        {
                            case HostType.HyperV:
                                agentsToCreate.Add(new Lannoto.Contracts.Data.Config.BackupAgent()
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    Address = createdHost.HostAddress,
                                    Port = Ports.BackupAgent.V9DefaultPort,
                                    RunsOnHostId = createdHost.Id,
                                    AuthenticationToken = createdHost.AuthenticationToken,
                                    Node = Lannoto.Contracts.Data.BackupAgents.BackupAgentNodes.N1
                                });
                                break;
                            case HostType.ARI:
                            case HostType.Proxmox:
                                // The first local agent with a matching OS type is used. If there
                                // is none, the host is left with no managing agent and no error is
                                // raised.
                                var baToAssign = uow.BackupAgents.GetByHostOperatingSystemType(createdHost.HostOperatingSystem).FirstOrDefault(x => x.IsLocalHost());
                                if (baToAssign != null)
                                {
                                    uow.Hosts.SetManagedByBackupAgentId(createdHost.Id, baToAssign.Id);
                                    createdHost.ManagedByBackupAgentId = baToAssign.Id;
                                }
                                break;
                            default:
                                // Nothing follows the switch inside the loop, so continue has the
                                // same effect as break here.
                                continue;
                        }
                    }

                    // Create returns the stored agents with their ids. The list is materialized so
                    // it can still be used for connection tests after this unit of work is
                    // disposed.
                    newAgents = uow.BackupAgents.Create(agentsToCreate).ToList();
                    foreach (var newAgent in newAgents)
                    {
                        // RunsOnHostId links each new agent back to its host, which completes the
                        // host-to-agent link for Hyper-V hosts.
                        uow.Hosts.SetManagedByBackupAgentId(newAgent.RunsOnHostId, newAgent.Id);
                    }

                    // A single save commits the hosts, OS types, new agents and management links
                    // together.
                    uow.SaveChanges();
                }

                foreach (var dei in hostDeis)
                {
                    // One activation runs for each submitted host, passing the host type as an
                    // integer. Because empty hardware ids were replaced above, the last argument
                    // is the host's generated or supplied id.
                    this.providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(
                        ProductPollingActionType.Activation,
                        this.downloadId,
                        (int)dei.HostType,
                        this.agentProductVersion,
                        "",
                        this.hardwareId,
                        string.IsNullOrEmpty(dei.HardwareId) ? "" : dei.HardwareId);
                }

                //Serialize and protect host credentials
                this.providerFactory.BackupAgentInstallerProvider.SerializeAndProtectHostCredentials(hostDeis);

                // Statuses are keyed by agent id, so if an id repeats, the first status is kept.
                var connectionStatuses = new Dictionary<string, BackupAgentConnectionStatus>();
                // One token is fetched and reused for every agent test.
                var token = this.RetrieveTwoWayAuthenticationToken();
                foreach (var backupAgent in newAgents)
                {
                    var status = this.TestBackupAgentConnectionTwoWay(this.backupAgentProxyHelper, backupAgent, token);
                    if (!connectionStatuses.ContainsKey(backupAgent.Id))
                    {
                        connectionStatuses.Add(backupAgent.Id, status);
                    }
                }

                // When no Hyper-V hosts were added there are no statuses, and the second unit of
                // work is skipped.
                if (connectionStatuses.Any())
                {
                    using (var uow = this.providerFactory.Config.GetConfigUow(false))
                    {
                        foreach (var connectionStatus in connectionStatuses)
                        {
                            uow.BackupAgents.SetConnectionStatus(connectionStatus.Key, connectionStatus.Value);
                        }

                        uow.SaveChanges();
                    }
                }

                this.OnConfigurationUpdateTrigger();
                // The allowed OS versions are checked after the update trigger, by which point the
                // new hosts and their OS types are saved.
                this.CheckAllowedOsVersions();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_021", ex));
            }
        }

        /// <summary>
        /// Reads every host's details through a read-only unit of work. On failure it returns an
        /// error carrying code 020.
        /// </summary>
        public ServiceReturn<List<Lannoto.Vmb.SharedContracts.Data.Config.HostBase>> ConfigGetHostDetailsOnly(string sessionToken)
        {
            List<Lannoto.Vmb.SharedContracts.Data.Config.HostBase> hosts = new List<Lannoto.Vmb.SharedContracts.Data.Config.HostBase>();
            try
            {
                using (var uow = this.providerFactory.Config.GetConfigUow(true))
                {
                    // ToList runs the query before the unit of work is disposed.
                    hosts = uow.Hosts.GetHostDetailsOnly().ToList();
                }

                return Response.MapSuccess(hosts);
            }
            catch (Exception ex)
            {
                return Response.Map<List<Lannoto.Vmb.SharedContracts.Data.Config.HostBase>>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_020", ex));
            }
        }

        /// <summary>
        /// Applies a batch of host changes and splits the hosts by their Removed flag. Removed
        /// hosts lose their VMs from the configured summary, and the rest get refreshed labels and
        /// VM names. success stays false unless every step completes.
        /// </summary>
        public ServiceReturn ConfigUpdateHosts(string sessionToken, IEnumerable<Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei> hosts, out bool success)
        {
            success = false;

            try
            {
                Dictionary<Lannoto.Vmb.SharedContracts.Data.Config.IHost, List<Lannoto.Vmb.SharedContracts.Data.Config.IVirtualMachineDiscoveryIdentifier>> hostVms = new Dictionary<Lannoto.Vmb.SharedContracts.Data.Config.IHost, List<Lannoto.Vmb.SharedContracts.Data.Config.IVirtualMachineDiscoveryIdentifier>>();
                using (var uow = this.providerFactory.Config.GetConfigUow(false))
                {
                    // The whole batch is passed to Update; the loop below only sorts ids for the
                    // summary calls.
                    uow.Hosts.Update(hosts);

                    List<string> removedHostIds = new List<string>();
                    List<string> updatedHostIds = new List<string>();
                    foreach (var host in hosts)
                    {
                        if (host.Removed)
                        {
                            removedHostIds.Add(host.Id);
                        }
                        else
                        {
                            updatedHostIds.Add(host.Id);
                        }
                    }

                    // These summary calls go through the provider rather than the unit of work, so
                    // they are not part of the SaveChanges below.
                    this.providerFactory.VirtualMachineSummaryProvider.DeleteAllHostVmsFromConfigured(removedHostIds.ToList());
                    this.providerFactory.VirtualMachineSummaryProvider.UpdateHostLabelForUnconfiguredVms(updatedHostIds.ToList());

                    // Each updated host is read back after Update, so the summary receives the new
                    // details together with its current VM list.
                    foreach (var updatedHostId in updatedHostIds)
                    {
                        var host = uow.Hosts.GetHostDetailsOnly(updatedHostId);
                        var vms = uow.VirtualMachines.GetBaseByHostId(updatedHostId).ToList();
                        hostVms.Add(host, vms);
                    }

                    uow.SaveChanges();
                }

                // The summary is updated from the collected map only after the save succeeds.
                providerFactory.VirtualMachineSummaryProvider.UpdateHostDetailsAndVirtualMachineName(hostVms);

                //Serialize and protect host credentials
                this.providerFactory.BackupAgentInstallerProvider.SerializeAndProtectHostCredentials(hosts.ToList());

                // Connectivity is rechecked before the configuration-update trigger fires.
                this.HandleHostsConnectivity();
                this.OnConfigurationUpdateTrigger();
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_022", ex));
            }
        }

        /// <summary>
        /// Changes one host's address. For a Hyper-V host, it first moves every backup agent
        /// registered at the old address to the new address and token. It then refreshes the VM
        /// summary, protects the credentials and reloads connections before rechecking
        /// connectivity.
        /// </summary>
        public ServiceReturn ConfigUpdateHostAddress(string sessionToken, Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei host, out bool success)
        {
            success = false;

            try
            {
                Dictionary<Lannoto.Vmb.SharedContracts.Data.Config.IHost, List<Lannoto.Vmb.SharedContracts.Data.Config.IVirtualMachineDiscoveryIdentifier>> hostVms = new Dictionary<Lannoto.Vmb.SharedContracts.Data.Config.IHost, List<Lannoto.Vmb.SharedContracts.Data.Config.IVirtualMachineDiscoveryIdentifier>>();
                using (var uow = this.providerFactory.Config.GetConfigUow(false))
                {

                    //if host type is hyperv - support for old backup agents
                    if (host.HostType == HostType.HyperV)
                    {
                        //update relevant backup agents if any
                        var oldHost = uow.Hosts.GetHostDetailsOnly(host.Id);
                        // The old address must be read before Update(host) below overwrites it, or
                        // the agents at the old address would no longer be found.
                        var backupAgents = uow.BackupAgents.GetByAddress(oldHost.HostAddress);
                        foreach (var backupAgent in backupAgents)
                        {
                            backupAgent.Address = host.HostAddress;
                            backupAgent.AuthenticationToken = host.AuthenticationToken;
                            uow.BackupAgents.Update(backupAgent);
                        }
                    }

                    uow.Hosts.Update(host);
                    this.providerFactory.VirtualMachineSummaryProvider.UpdateHostLabelForUnconfiguredVms(new List<string> { host.Id });

                    // The host is read again after the update so the summary gets the new address.
                    var hostDetails = uow.Hosts.GetHostDetailsOnly(host.Id);
                    var vms = uow.VirtualMachines.GetBaseByHostId(host.Id);
                    hostVms.Add(hostDetails, vms.ToList());

                    uow.SaveChanges();
                }

                providerFactory.VirtualMachineSummaryProvider.UpdateHostDetailsAndVirtualMachineName(hostVms);

                //Serialize and protect host credentials
                this.providerFactory.BackupAgentInstallerProvider.SerializeAndProtectHostCredentials(new List<Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei> { host });
                // Connections are reloaded before HandleHostsConnectivity runs.
                this.connectionManager.Load();
                this.HandleHostsConnectivity();
                this.OnConfigurationUpdateTrigger();
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // This uses the same error code, 022, as ConfigUpdateHosts.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_022", ex));
            }
        }

        /// <summary>
        /// Deletes the given hosts and clusters, adding each cluster's removed hosts to the delete
        /// list. It uninstalls the Proxmox plugin before deleting, and after committing it clears
        /// and uninstalls backup agents on remote Hyper-V hosts. It then deletes agents that no
        /// host manages, updates credentials and licensing, and reloads connections.
        /// </summary>
        public ServiceReturn ConfigDeleteHosts(string sessionToken, IEnumerable<string> hostIds, IEnumerable<string> clusterIds, out bool success)
        {
            success = false;
            // The ids are copied so cluster hosts can be appended without touching the caller's
            // sequence. These copies are made outside the try block.
            var hostsToDelete = hostIds.ToList();
            var clustersToDelete = clusterIds.ToList();
            List<Lannoto.Vmb.SharedContracts.Data.Config.HostBase> removedBackupAgentHosts = new List<Lannoto.Vmb.SharedContracts.Data.Config.HostBase>();
            try
            {
                // The trace lists only the caller's host ids, not the ones added from clusters.
                Tracer.Info("Deleting hosts ids: " + string.Join(",", hostIds));

                using (var uow = this.providerFactory.Config.GetConfigUow(false))
                {
                    foreach (var clusterId in clustersToDelete)
                    {
                        // Passing true includes removed hosts, and only those flagged Removed are
                        // queued. If the caller also named such a host, it is queued twice.
                        var clusterHosts = uow.Hosts.GetByClusterId(clusterId, true).ToList();
                        if (clusterHosts.Any(x => x.Removed))
                        {
                            foreach (var host in clusterHosts.Where(x => x.Removed))
                            {
                                hostsToDelete.Add(host.ID);
                            }
                        }
                    }

                    foreach (var hostId in hostsToDelete)
                    {
                        var hostToDelete = uow.Hosts.GetBase(hostId);
                        if (hostToDelete != null && hostToDelete.HostType == HostType.HyperV &&
                            !hostToDelete.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) && !hostToDelete.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                        {
                            removedBackupAgentHosts.Add(hostToDelete);
                        }
                        else if (hostToDelete != null && hostToDelete.HostType == HostType.Proxmox)
                        {
                            // The store id is looked up again for each Proxmox host.
                            var sblInstallationStoreId = Lannoto.Providers.SblStore.SblCommonHelper.GetSblInstallationStoreId(uow);
                            // The plugin uninstall starts while the host record still exists, and
                            // any failure to start it is swallowed.
                            UninstallProxmoxPlugin(hostToDelete, sblInstallationStoreId);
                        }
                    }

                    // Hosts and clusters are deleted and saved together before any remote agent
                    // work begins.
                    uow.Hosts.Delete(hostsToDelete);
                    uow.Clusters.Delete(clustersToDelete);
                    uow.SaveChanges();
                }

                this.providerFactory.VirtualMachineSummaryProvider.DeleteAllHostVmsFromConfigured(hostsToDelete);
                this.providerFactory.VirtualMachineSummaryProvider.DeleteInfrastructureByCluster(clustersToDelete);

                // Find host credentials to be able to uninstall Backup Agent before deleting metadata
                List<HostCredentials> hostCredentialsList = new List<HostCredentials>();
                // If the credentials cannot be read, the list stays empty and every remote agent
                // takes the missing-credentials branch below.
                try
                {
                    hostCredentialsList = this.providerFactory.BackupAgentInstallerProvider.UnprotectAndDeserializeHostCredentials();
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    string.Format("Unable to get host credentials with error {0}.", ex));
                }

                // Each host has its own try block, so one failed clear or uninstall is only logged
                // and does not fail the delete.
                foreach (var hostToDelete in removedBackupAgentHosts)
                {
                    try
                    {
                        // Clear Backup Agent metadata
                        if (!configSync.ClearConfiguration(hostToDelete.ManagedByBackupAgentId))
                        {
                            // A failed clear is logged and the uninstall is still attempted.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Unable to clear configuration for Backup Agent installed on " + hostToDelete.HostAddress + ". Please log in to the host and stop Vellarel services.");
                        }

                        // Uninstall Backup Agent
                        var hostCredentials = hostCredentialsList.FirstOrDefault(x => x.Id.Equals(hostToDelete.ID, StringComparison.OrdinalIgnoreCase));
                        // Credentials are matched to the host by id, ignoring case.
                        if (hostCredentials != null)
                        {

                            // A new GUID identifies this uninstall operation. The cancellation
                            // outputs are not inspected.
                            var uninstallBackupAgentResult = this.UninstallBackupAgent(hostCredentials.HostAddress, hostCredentials.Domain, hostCredentials.Username, hostCredentials.Password,
                                out bool operationCancelled, Guid.NewGuid().ToString(), hostCredentials.Id, out var cancellationReason);
                            if (uninstallBackupAgentResult.ReturnResult != ServiceReturnResult.Success)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    string.Format("Unable to uninstall Backup Agent installed on {0} due to failed communication {1}. Please log in to the host and stop Vellarel services.", hostToDelete.HostAddress, uninstallBackupAgentResult.ReturnResult));
                            }
                        }
                        else
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Unable to uninstall Backup Agent installed on " + hostToDelete.HostAddress + " due to missing credentials. Please log in to the host and stop Vellarel services.");
                        }

                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Failed to uninstall Backup Agent or Clear Configuration for Backup Agent installed on {0} due to Error: {1}. Please log in to the host and stop Vellarel services.",
                            hostToDelete.HostAddress, ex));
                    }
                }

                //look for any orphan backup agents
                using (var uow = this.providerFactory.Config.GetConfigUow(false))
                {
                    // Removed hosts are included so they still keep their managing agent from
                    // being deleted.
                    var hosts = uow.Hosts.GetBase(includeRemoved: true).ToList();
                    var agents = uow.BackupAgents.Get();
                    foreach (var backupAgent in agents)
                    {
                        // The local agent is always kept. Any other agent that no host manages is
                        // deleted, which also covers agents left by older deletes.
                        // Hosts without ManagedByBackupAgentId match no agent here.
                        if (!backupAgent.Address.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) && !backupAgent.Address.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) && !hosts.Any(x => string.Equals(x.ManagedByBackupAgentId, backupAgent.Id, StringComparison.OrdinalIgnoreCase)))
                        {
                            uow.BackupAgents.Delete(backupAgent.Id);
                        }
                    }

                    // The agent deletions are committed here, separately from the host deletion
                    // saved earlier.
                    uow.SaveChanges();
                }

                //Serialize and protect host credentials
                this.providerFactory.BackupAgentInstallerProvider.SerializeAndProtectHostCredentials(null, hostsToDelete);

                //Check if hosts loaded into memory are licensed
                this.providerFactory.MspProvider.HandleSubscriptionLicense(false);
                // success is set only after licensing, the update trigger and the connection
                // reload have all run.
                this.OnConfigurationUpdateTrigger();
                this.connectionManager.Load();
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Any failure, including one after the first save, returns code 023, while the
                // hosts stay deleted.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_023", ex));
            }
        }

        /// <summary>
        /// Starts the asynchronous Proxmox plugin uninstall for a host and reports the outcome
        /// through BackupAgentInstallCompleted, keyed by host address and id. Success reports true
        /// with no error, while failure reports false with an ErrorMessage built from the
        /// exception. Any exception thrown while starting the uninstall is swallowed, so the
        /// caller's delete continues.
        /// </summary>
        private void UninstallProxmoxPlugin(Lannoto.Vmb.SharedContracts.Data.Config.HostBase host, Guid sblInstallationStoreId)
        {
            using (TraceManager.StartDeclassifiedTraceScope(Tracer))
            {
                try
                {
                    Lannoto.Providers.Proxmox.Installers.ProxmoxPluginInstallerAdapter.UninstallPluginAsync(host, sblInstallationStoreId,
                        () =>
                        {
                            // The sender is passed as null, and success is reported with no error
                            // message.
                            this.BackupAgentInstallCompleted(null, new InstallCompletedEventArgs(host.HostAddress, true, null, String.Empty, host.ID));
                        },
                        (ex) =>
                        {
                            var mappedError = new ErrorMessage();
                            // The error is stamped with the current UTC time.
                            mappedError.BuildFromException(DateTime.UtcNow, ex);
                            this.BackupAgentInstallCompleted(null, new InstallCompletedEventArgs(host.HostAddress, false, mappedError, String.Empty, host.ID));
                        }
                    );
                }
                catch
                {
                }
            }
        }
    }
}
