/*
 * Configuration requests for hosts, backup agents, virtual machines, retention policies, backup
 * schedules and sandbox restore settings are handled here as part of AgentService. Each public
 * method opens a configuration unit of work from providerFactory.Config and reads or writes
 * through its repositories. Writes end with SaveChanges, and every outcome is mapped to a
 * ServiceReturn; an exception becomes an Error result wrapping a coded exception. Host deletion
 * and retention updates go further: after the database commit they clean up VM summaries, remote
 * backup agents, stored host credentials, licensing and offsite servers, and raise the
 * configuration update trigger. No method here reads sessionToken.
 */
#region Header

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Providers.SblStore;
using AdpRetentionPolicy = Lannoto.Contracts.Data.Config.RetentionPolicy;

#endregion Header

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Contracts.Data.Security;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Contracts.Mappers.Service;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Data.Installers;
    using MasterEncryptionKey = Lannoto.Contracts.Data.Config.MasterEncryptionKey;
    using RetentionPolicyUpdate = Lannoto.Contracts.Data.Config.RetentionPolicyUpdate;
    using SandboxRestoreSetting = Lannoto.Contracts.Data.Config.SandboxRestoreSetting;

    public partial class AgentService
    {
        #region Configuration

            /// <summary>
            /// Removes a host in stages. First the host row, and its cluster if the cluster is now
            /// empty, are deleted and committed. Then VM summary data is cleaned. Next the backup
            /// agent on a remote host of type Host is cleared and uninstalled. After that, backup
            /// agents no longer referenced by any host are pruned and the host's stored credentials
            /// are dropped. Finally licensing is refreshed, the update trigger is raised and
            /// connections are reloaded.
            /// </summary>
            public ServiceReturn ConfigDeleteHost(string sessionToken, string hostId, out bool success)
            {
                // success is set to true only at the end. Failures while loading credentials or
                // uninstalling an agent are only logged and do not reset it.
                success = false;
                // Holds hosts whose remote backup agent must be handled after the commit. Since
                // only hostId is looked up, it holds at most one host.
                List<HostBase> hostsToDelete = new List<HostBase>();
                // Captured inside the unit of work so the cluster's infrastructure can still be
                // removed from the VM summary after the unit of work is disposed.
                string clusterId = String.Empty;

                try
                {
                    Tracer.Info("Deleting host id: " + hostId, this, "ConfigDeleteHost");

                    // Set only when the deleted host was the last host left in its cluster.
                    bool shouldDeleteCluster = false;
                    // Write paths in this file open the unit of work with false, while read-only
                    // methods use the parameterless overload.
                    using (var c = providerFactory.Config.GetConfigUow(false))
                    {
                        var host = c.Hosts.GetBase(hostId);

                        clusterId = host.ClusterId;

                        if (host != null)
                        {
                            if (host.HostType == Vmb.SharedContracts.Data.Config.HostType.Host &&
                                !host.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) &&
                                !host.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                            {
                                hostsToDelete.Add(host);
                            }
                            else if (host.HostType == HostType.ProxmoxHost)
                            {
                                // A Proxmox host gets its plugin uninstalled right away, while the
                                // unit of work is still open, using the block store id read from
                                // it.
                                Guid blockStoreId = SblCommonHelper.GetSblInstallationStoreId(c);
                                UninstallProxmoxPlugin(host, blockStoreId);
                            }
                        }

                        // The second argument is the negation of the host's
                        // UseManagementServerConnection flag.
                        c.Hosts.Delete(new List<string> { hostId }, !host.UseManagementServerConnection);

                        // The cluster is checked after the host delete. Example: in a cluster with
                        // hosts A and B, removing A keeps the cluster, and removing B later
                        // deletes it.
                        if (!c.Hosts.GetHostDetailsOnlyByClusterId(host.ClusterId).Any())
                        {
                            c.Clusters.Delete(host.ClusterId);

                            shouldDeleteCluster = true;
                        }
                        // Host and cluster deletions are committed together, before any summary or
                        // agent cleanup runs.
                        c.SaveChanges();
                    }

                    // Summary cleanup runs only after the commit has succeeded, keyed by the same
                    // host id.
                    providerFactory.VirtualMachineSummaryProvider.DeleteAllHostVmsFromConfigured(new List<string> { hostId });
                    providerFactory.VirtualMachineSummaryProvider.DeleteInfrastructureByHost(new List<string> { hostId });

                    if (shouldDeleteCluster)
                    {
                        providerFactory.VirtualMachineSummaryProvider.DeleteInfrastructureByCluster(new List<string> { clusterId });
                    }

                    // Starts empty, so if the stored credentials cannot be read, the loop still
                    // runs and each queued host takes the missing-credentials branch.
                    List<HostCredentials> hostCredentials = new List<HostCredentials>();
                    try
                    {
                        hostCredentials = providerFactory.BackupAgentInstallerProvider.UnprotectAndDeserializeHostCredentials();
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Unable to get host credentials with error {e}.");
                    }

                    foreach (HostBase hostToDelete in hostsToDelete)
                    {
                        try
                        {
                            // A false result is logged, but the uninstall is still attempted
                            // afterwards.
                            if (!configSync.ClearConfiguration(hostToDelete.ManagedByBackupAgentId))
                            {
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Unable to clear configuration for Backup Agent installed on " +
                                                                                      $"{hostToDelete.HostAddress}. Please log in to the host and stop Vellarel services.");
                            }

                            // Stored credentials are matched to the host by ID, ignoring case.
                            HostCredentials credentials = hostCredentials.FirstOrDefault(x => x.Id.Equals(hostToDelete.ID, StringComparison.OrdinalIgnoreCase));
                            if (credentials != null)
                            {
                                // Uses the stored address, domain, username and password. A new
                                // GUID string is passed on each call, and both out values are
                                // discarded.
                                ServiceReturn uninstallResult = UninstallBackupAgent(
                                    credentials.HostAddress,
                                    credentials.Domain,
                                    credentials.Username,
                                    credentials.Password,
                                    out _,
                                    Guid.NewGuid().ToString(),
                                    credentials.Id,
                                    out _
                                );

                                // A non-success result is logged, not thrown, so the deletion
                                // still completes and reports success.
                                if (uninstallResult.ReturnResult != ServiceReturnResult.Success)
                                {
                                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Unable to uninstall Backup Agent installed on " +
                                                                                          $"{hostToDelete.HostAddress} due to failed communication {uninstallResult.ReturnResult}. Please log in to the host and stop Vellarel services.");
                                }
                            }
                            else
                            {
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name,
                                    $"Unable to uninstall Backup Agent installed on {hostToDelete.HostAddress} " +
                                    $"due to missing credentials. Please log in to the host and stop Vellarel services.");
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception for a host is caught here, so agent cleanup never
                            // aborts the deletion as a whole.
                            logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Failed to uninstall Backup Agent or Clear Configuration for Backup Agent installed on " +
                                                                                  $"{hostToDelete.HostAddress} due to Error: {e}. Please log in to the host and stop Vellarel services.");
                        }
                    }

                    // A second unit of work runs after the agent cleanup. It deletes every
                    // non-loopback backup agent that no remaining host references through
                    // ManagedByBackupAgentId. Example: an agent that managed only the deleted host
                    // is removed, while loopback agents are kept even when unreferenced.
                    using (var c = providerFactory.Config.GetConfigUow(false))
                    {
                        // The host list is loaded once before the loop, so each agent is checked
                        // against the same snapshot.
                        List<HostBase> hosts = c.Hosts.GetBase(false, true).ToList();
                        foreach (Lannoto.Contracts.Data.Config.BackupAgent backupAgent in c.BackupAgents.Get())
                        {
                            if (!backupAgent.Address.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) &&
                                !backupAgent.Address.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                                !hosts.Any(x => string.Equals(x.ManagedByBackupAgentId, backupAgent.Id, StringComparison.OrdinalIgnoreCase)))
                            {
                                c.BackupAgents.Delete(backupAgent.Id);
                            }
                        }
                        c.SaveChanges();
                    }

                    // The deleted host id goes to the credential store with null as the first
                    // argument. This runs only after the uninstall loop has read the credentials
                    // it needed.
                    providerFactory.BackupAgentInstallerProvider.SerializeAndProtectHostCredentials(null, new List<string> { hostId });

                    // Licensing is refreshed after the host and agent changes have been committed.
                    providerFactory.MspProvider.HandleSubscriptionLicense(true);

                    OnConfigurationUpdateTrigger();

                    // Connections are reloaded last, after the configuration trigger has fired.
                    connectionManager.Load();

                    success = true;

                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    // success remains false here, and the original exception is wrapped under code
                    // 023.
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_023", e));
                }
            }

            /// <summary>
            /// Stores the token for the host in a single write and commit.
            /// </summary>
            public ServiceReturn ConfigSetHostAuthenticationToken(string sessionToken, string hostId, string authenticationToken)
            {
                try
                {
                    using (var c = providerFactory.Config.GetConfigUow(false))
                    {
                        c.Hosts.SetAuthenticationToken(hostId, authenticationToken);
                        c.SaveChanges();
                    }

                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_024", e));
                }
            }

            /// <summary>
            /// Looks up the backup agent linked to the host through GetByHost. The out value stays
            /// null on error. Code 024 is shared with both token setters.
            /// </summary>
            public ServiceReturn ConfigGetBackupAgentByHost(string sessionToken, string hostId, out Lannoto.Contracts.Data.Config.BackupAgent backupAgent)
            {
                backupAgent = null;

                try
                {
                    using (var c = providerFactory.Config.GetConfigUow())
                    {
                        backupAgent = c.BackupAgents.GetByHost(hostId);
                    }

                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_024", e));
                }
            }

            public ServiceReturn ConfigSetBackupAgentAuthenticationToken(string sessionToken, string backupAgentId, string authenticationToken)
            {
                try
                {
                    using (var c = providerFactory.Config.GetConfigUow(false))
                    {
                        c.BackupAgents.SetAuthenticationToken(backupAgentId, authenticationToken);
                        c.SaveChanges();
                    }

                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_024", e));
                }
            }

            /// <summary>
            /// ToList runs inside the using block, so the list is fully built before the unit of
            /// work is disposed.
            /// </summary>
            public ServiceReturn ConfigGetVirtualMachine(string sessionToken, List<string> virtualMachineDbIds, out List<VirtualMachine> virtualMachines)
            {
                virtualMachines = null;

                try
                {
                    using (var c = providerFactory.Config.GetConfigUow())
                    {
                        virtualMachines = c.VirtualMachines.Get(virtualMachineDbIds).ToList();
                    }

                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_025", e));
                }
            }

            /// <summary>
            /// A VM counts as existing when its identifier lookup returns non-null. The result is
            /// mapped while the unit of work is still open.
            /// </summary>
            public ServiceReturn<bool> ConfigVirtualMachineExists(string sessionToken, string virtualMachineDbId)
            {
                try
                {
                    using(var c = providerFactory.Config.GetConfigUow())
                    {
                        return Response.MapSuccess(c.VirtualMachines.GetVMIdentifier(virtualMachineDbId) != null);
                    }
                }
                catch(Exception e)
                {
                    return Response.Map<bool>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_025", e));
                }
            }

            /// <summary>
            /// Returns the base records of all VMs. The out value stays null if an exception
            /// occurs.
            /// </summary>
            public ServiceReturn ConfigGetVirtualMachines(string sessionToken, out IEnumerable<VirtualMachineBase> virtualMachines)
            {
                virtualMachines = null;

                try
                {
                    using (var c = providerFactory.Config.GetConfigUow())
                    {
                        virtualMachines = c.VirtualMachines.GetVmsBase();
                    }

                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_026", e));
                }
            }

            public ServiceReturn ConfigGetAllAvailableRetentionPolicies(string sessionToken, out List<AdpRetentionPolicy> policies)
            {
                // Retain original behavior of not null return value when exception is raised
                policies = new List<AdpRetentionPolicy>();

                try
                {
                    using (var c = providerFactory.Config.GetConfigUow())
                    {
                        // The empty list set before the try is replaced only when the repository
                        // call succeeds.
                        policies = c.RetentionPolicies.GetRetentionPolicies();
                    }

                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_029", e));
                }
            }

            /// <summary>
            /// Yields the ID of each VM whose RetentionDays and SecondaryRetentionDays are
            /// unchanged but whose GfsArchivalPolicy changed. VMs are matched by ID, ignoring case.
            /// Example: 30/90/policy A becomes 30/90/policy B, so the ID is yielded; 30/90/A
            /// becomes 14/90/B, so it is not. A VM missing from the after list is skipped.
            /// </summary>
            private IEnumerable<string> PopulateOverriddenByUserExcludeList(List<VirtualMachineBase> virtualMachinesBeforeChange, List<VirtualMachineBase> virtualMachinesAfterChange)
            {
                foreach (var virtualMachine in virtualMachinesBeforeChange)
                {
                    // SingleOrDefault throws if two after-change entries share an ID. The
                    // exception surfaces in the caller's catch once the iterator is enumerated.
                    var vmAfterChange = virtualMachinesAfterChange
                        .SingleOrDefault(x => x.ID.Equals(virtualMachine.ID, StringComparison.OrdinalIgnoreCase));

                    if (vmAfterChange != null &&
                        virtualMachine.BackupSettings.RetentionDays == vmAfterChange.BackupSettings.RetentionDays &&
                        virtualMachine.BackupSettings.SecondaryRetentionDays == vmAfterChange.BackupSettings.SecondaryRetentionDays &&
                        virtualMachine.BackupSettings.GfsArchivalPolicy != vmAfterChange.BackupSettings.GfsArchivalPolicy)
                    {
                        yield return virtualMachine.ID;
                    }
                }
            }

            /// <summary>
            /// Applies one retention update. It snapshots the VMs, upserts retention days,
            /// secondary days and GFS policy, snapshots again, and passes the after list and the
            /// exclude list to the MSP configuration provider. It then commits and sends the update
            /// to offsite servers. Returns true on success, or false with code 030.
            /// </summary>
            private ServiceReturn<bool> SetVirtualMachineRetentionPolicy(RetentionPolicyUpdate retentionPolicyUpdate)
            {
                try
                {
                    bool configurationChanged;

                    using (var c = providerFactory.Config.GetConfigUow(false))
                    {
                        // A single copy of the ids is used for both snapshots, so the before and
                        // after lists cover the same VMs.
                        List<string> vmIds = new List<string>(retentionPolicyUpdate.VirtualMachineDbIds);
                        List<VirtualMachineBase> vmListBeforeChange = c.VirtualMachines.GetBase(vmIds);

                        // This overload receives no weekly, monthly or yearly GFS values, unlike
                        // the call in ConfigUpdateRetentionPolicies.
                        c.VirtualMachines.UpsertBackupRetentionSettings(
                            retentionPolicyUpdate.VirtualMachineDbIds, retentionPolicyUpdate.RetentionDays,
                            retentionPolicyUpdate.SecondaryRetentionDays, retentionPolicyUpdate.GfsArchivalPolicy);

                        List<VirtualMachineBase> vmListAfterChange = c.VirtualMachines.GetBase(vmIds);
                        List<string> overriddenByUserExcludeList =
                            PopulateOverriddenByUserExcludeList(vmListBeforeChange, vmListAfterChange).ToList();

                        providerFactory.MspConfigurationProvider.HandleVmsOverridenByUiChanges(c, vmListAfterChange,
                            out configurationChanged, overriddenByUserExcludeList);

                        c.SaveChanges();
                    }

                    RetentionPolicyUpdate[] retentionUpdateList = new RetentionPolicyUpdate[]
                    {
                        retentionPolicyUpdate
                    };

                    // The offsite push happens only after the commit, and takes a one-element
                    // list.
                    var offsiteHelper = new OffsiteServerConfigProxyHelper(providerFactory.ProfileFolderProvider,
                        providerFactory.Config, logProvider);

                    offsiteHelper.SendRetentionPolciesToOffsiteServersAsync(retentionUpdateList.ToList());

                    return Response.MapSuccess(true);
                }
                catch (Exception e)
                {
                    return Response.Map(false, ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_030", e));
                }
            }

            /// <summary>
            /// Runs the steps in this order. First comes an optional security challenge. Then
            /// policy definitions are upserted and deleted, per-VM settings are applied, the
            /// override exclude list is computed and MSP handling runs, all in one commit. After
            /// the commit, it forces an MSP update if needed, raises the trigger and pushes the
            /// updates to offsite servers.
            /// </summary>
            public ServiceReturn ConfigUpdateRetentionPolicies(string sessionToken, List<RetentionPolicyUpdate> retentionPolicyUpdates, List<AdpRetentionPolicy> policiesToUpsert,
                List<AdpRetentionPolicy> policiesToDelete, SecurityChallengeCredentials securityChallengeCredentials, out bool success, bool validateKeyAutoConfig = false,
                bool skipValidation = false)
            {
                // Set value that assumes the request failed to process.
                success = false;

                try
                {
                    bool configurationChanged;

                    // Verify any configuration changes that require knowledge of the protection password, but ONLY if the MSK key exists
                    if (!skipValidation)
                    {
                        // Reads the master encryption key. Whether its Key is non-empty is passed
                        // to the challenge validator.
                        ConfigGetMasterEncryptionKey(out MasterEncryptionKey mskKey);
                    // The challenge is checked only when both skipValidation and
                    // validateKeyAutoConfig are false, and both default to false.
                    if (!validateKeyAutoConfig && !securityChallengeProvider.ValidateChallenge(
                        securityChallengeCredentials,
                        !string.IsNullOrEmpty(mskKey.Key)))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Verification of the security challenge failed");
                        // A failed challenge returns SecurityChallengeFailed before any policy is
                        // touched. success stays false.
                        return Response.Map(ServiceReturnResult.SecurityChallengeFailed, new Exception("ALTERR_AGENTSERVICE_579"));
                    }
                }

                    using (var c = providerFactory.Config.GetConfigUow(false))
                    {
                        // Each policy is updated when its Id already exists and inserted
                        // otherwise.
                        if (policiesToUpsert.Any())
                        {
                            foreach (AdpRetentionPolicy policy in policiesToUpsert)
                            {
                                if (c.RetentionPolicies.PolicyExists(policy.Id))
                                {
                                    c.RetentionPolicies.UpdateRetentionPolicy(policy);
                                }
                                else
                                {
                                    c.RetentionPolicies.InsertRetentionPolicy(policy);
                                }
                            }
                        }

                        // Deletes are issued after the upserts, within the same unit of work.
                        if (policiesToDelete.Any())
                        {
                            c.RetentionPolicies.DeleteRetentionPolicies(policiesToDelete);
                        }

                        // IDs from every update are gathered, so one before snapshot and one after
                        // snapshot cover all updates together.
                        List<string> vmIds = new List<string>();
                    foreach (RetentionPolicyUpdate retentionPolicyUpdate in retentionPolicyUpdates)
                    {
                        vmIds.AddRange(retentionPolicyUpdate.VirtualMachineDbIds);
                    }

                    List<VirtualMachineBase> vmListBeforeChange = c.VirtualMachines.GetBase(vmIds);
                    // Updates are applied in list order. A VM listed in two updates receives both,
                    // one after the other.
                    foreach (RetentionPolicyUpdate retentionPolicyUpdate in retentionPolicyUpdates)
                    {
                        // This overload also carries the weekly, monthly and yearly GFS archive
                        // values.
                        c.VirtualMachines.UpsertBackupRetentionSettings(
                            retentionPolicyUpdate.VirtualMachineDbIds, retentionPolicyUpdate.RetentionDays,
                            retentionPolicyUpdate.SecondaryRetentionDays, retentionPolicyUpdate.GfsArchivalPolicy,
                            retentionPolicyUpdate.GfsArchiveWeekly, retentionPolicyUpdate.GfsArchiveMonthly,
                            retentionPolicyUpdate.GfsArchiveYearly);
                    }

                    List<VirtualMachineBase> vmListAfterChange = c.VirtualMachines.GetBase(vmIds).ToList();
                    List<string> overriddenByUserExcludeList = PopulateOverriddenByUserExcludeList(vmListBeforeChange.ToList(), vmListAfterChange).ToList();

                    // The MSP provider works in the same unit of work, so its changes are
                    // committed with the retention changes. It reports whether the configuration
                    // changed.
                    providerFactory.MspConfigurationProvider.HandleVmsOverridenByUiChanges(c, vmListAfterChange, out configurationChanged, overriddenByUserExcludeList);

                    c.SaveChanges();
                    }

                    // ForceMspUpdate runs only after a successful commit, and only if the MSP
                    // provider reported a change.
                    if (configurationChanged)
                    {
                        providerFactory.VirtualMachineSummaryProvider.ForceMspUpdate();
                    }

                    OnConfigurationUpdateTrigger();

                    OffsiteServerConfigProxyHelper offsiteHelper =
                        new OffsiteServerConfigProxyHelper(providerFactory.ProfileFolderProvider, providerFactory.Config,
                            logProvider);
                    // The full update list goes to offsite servers, and this happens only after
                    // the commit and the trigger.
                    offsiteHelper.SendRetentionPolciesToOffsiteServersAsync(retentionPolicyUpdates);

                    success = true;
                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    // success remains false, and the exception is wrapped under code 030.
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_030", e));
                }
            }

            /// <summary>
            /// Returns the backup schedules of one VM. The out value stays null on error.
            /// </summary>
            public ServiceReturn ConfigGetVirtualMachineSchedules(string sessionToken, string virtualMachineDbId, out IEnumerable<BackupSchedule> backupSchedules)
            {
                backupSchedules = null;

                try
                {
                    using (var c = providerFactory.Config.GetConfigUow())
                    {
                        backupSchedules = c.BackupSchedules.GetVirtualMachineSchedules(virtualMachineDbId);
                    }

                    return Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception e)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_031", e));
                }
            }

        /// <summary>
        /// Returns the sandbox restore settings for one VM, looked up by its database id, with code
        /// 448 on error.
        /// </summary>
        public ServiceReturn ConfigGetVirtualMachineSandboxRestoreSettings(string sessionToken, string virtualMachineDbId,
            out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings)
        {
            sandboxRestoreSettings = null;

            try
            {
                using (var c = providerFactory.Config.GetConfigUow())
                {
                    sandboxRestoreSettings = c.SandboxRestoreSettings.GetByVirtualMachineDbId(virtualMachineDbId);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_448", e));
            }
        }


        #endregion Configuration
    }
}
