/*
 * Checks whether Hyper-V, VMware and Proxmox hosts are reachable and collects any changed host
 * fields. It then queues catch-up jobs for virtual machines on Hyper-V clusters whose hosts
 * changed state. Each Handle method takes one host and writes into accumulators the caller shares
 * across hosts: hostStatusPairs holds the first status seen per host ID, and hostUpdates maps a
 * host ID to field names and their new values. Each returns the incoming changesFound, turned to
 * true if it recorded an update. Hyper-V cluster IDs gathered along the way feed
 * SyncHyperVClusterCoordination, which refreshes those clusters and builds jobs through
 * CheckOffsiteBackup and CheckBackup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Lannoto.Base;
using Lannoto.Base.Utilities.Comparers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Constants;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Activity;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers.Host;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System.Reflection;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Resources.Strings;
using static Lannoto.Providers.Config.Helpers.Schema;
using Lannoto.Providers.Proxmox;
using Lannoto.Store.Contracts;
using Castle.Core.Internal;
using Lannoto.Services.Agent.Interface;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HostManagement;
using Renci.SshNet;
using Host = Lannoto.Providers.Config.Helpers.Schema.Host;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        /// <summary>
        /// Follows one of two paths. A host whose backup agent appears in backupAgentResult takes
        /// its status from that agent's result. A remote host without an agent result is probed
        /// directly over the Windows connection provider. A local host without an agent result
        /// records nothing and returns changesFound unchanged.
        /// </summary>
        private bool HandleHyperVHostsConnectivity(Dictionary<string,BackupAgentTestConnectionResult> backupAgentResult, List<string> clusterIdsThatHasAHostStatusChange, bool changesFound, Dictionary<HostBase, HostAccessibilityStatus> hostStatusPairs,
            IEnumerable<HostCluster> allHyperVClusters, Dictionary<string, Dictionary<string, object>> hostUpdates, HostBase host)
        {
            if (!string.IsNullOrWhiteSpace(host.ManagedByBackupAgentId) && backupAgentResult.ContainsKey(host.ManagedByBackupAgentId))
            {
                var backupAgentConnectionStatus = backupAgentResult[host.ManagedByBackupAgentId];
                // The status comes from both the agent's connection status and the result of
                // comparing agentProductVersion with the protocol version the agent reported, so a
                // version mismatch can yield a non-connected status.
                var hostAccessibilityStatus = HostConnectionMapper.ToHostConnectionReason(backupAgentConnectionStatus.BackupAgentConnectionStatus, VersionComparing.CompareTwoClientVersions(agentProductVersion, backupAgentConnectionStatus.ProtocolVersion));
                // The local host collapses every non-Connected result to Disconnected, so the
                // finer statuses from the mapper only ever apply to remote hosts.
                if (host.IsLocalHost() && hostAccessibilityStatus != HostAccessibilityStatus.Connected)
                    hostAccessibilityStatus = HostAccessibilityStatus.Disconnected;
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodBase.GetCurrentMethod().Name), $"Host {host.ID} setting his status to {hostAccessibilityStatus}. Backup Agent {backupAgentConnectionStatus.BackupAgentConnectionStatus}. Version: {backupAgentConnectionStatus.ProtocolVersion}");
                // The dictionary is keyed by HostBase instances, so the existence check is done by
                // ID, case-insensitively. This keeps the first status recorded for a host ID even
                // if another object with the same ID arrives later.
                if (!hostStatusPairs.Any(x => x.Key.ID.Equals(host.ID, StringComparison.OrdinalIgnoreCase))) hostStatusPairs.Add(host, hostAccessibilityStatus);
                    
                // An empty name means no rename is recorded further down.
                var machineName = "";
                if (host.IsLocalHost())
                {
                    // The local host's name is read on every pass, so a renamed local machine is
                    // picked up even when its status is unchanged.
                    machineName = providerFactory.GetHyperVLocalHostEnvironmentProvider().GetHostName(host);
                }
                    
                if (host.HostAccessibiltyStatus != hostAccessibilityStatus)
                {
                    // A remote host's name is fetched only when its status has just changed to
                    // Connected; otherwise machineName stays empty and the rename check is
                    // skipped.
                    if (hostAccessibilityStatus == HostAccessibilityStatus.Connected && !host.IsLocalHost())
                    {
                        machineName = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetHostName(host);
                    }

                    if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());
                    // Dictionary.Add throws if the key already exists, so each host may be handled
                    // only once per hostUpdates instance.
                    hostUpdates[host.ID].Add(Host.AccessibilityStatus.Name, hostAccessibilityStatus);
                    changesFound = true;
                    // The cluster ID is collected only when it matches a known Hyper-V cluster.
                    // The same ID can be added once per changed host, and
                    // SyncHyperVClusterCoordination removes the repeats with Distinct.
                    if (allHyperVClusters.FirstOrDefault(f => f.ID.Equals(host.ClusterId, StringComparison.InvariantCultureIgnoreCase)) != null) clusterIdsThatHasAHostStatusChange.Add(host.ClusterId);
                }

                // string.Equals here is ordinal and case-sensitive, so a name differing only in
                // case still counts as a change. Both HostName and HostLabel are overwritten with
                // the machine name.
                if (!string.IsNullOrEmpty(machineName) && !string.Equals(machineName, host.HostName))
                {
                    if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());
                    hostUpdates[host.ID].Add(Host.HostName.Name, machineName);
                    hostUpdates[host.ID].Add(Host.HostLabel.Name, machineName);
                    changesFound = true;
                }

                // The version comparison ignores case, and host.Version must not be null or the
                // call throws. The stored version becomes the agent's protocol version.
                if (!host.Version.Equals(backupAgentConnectionStatus.ProtocolVersion, StringComparison.OrdinalIgnoreCase))
                {
                    if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());
                    hostUpdates[host.ID].Add(Host.Version.Name, backupAgentConnectionStatus.ProtocolVersion);
                    changesFound = true;
                }

            }
            else if (!host.IsLocalHost())
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodBase.GetCurrentMethod().Name), "Host " + host.ID + " doing normal Test Connection");
                var hostConnectionResponse = providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(host);
                // The provider's failure reason is first converted to the shared contract enum,
                // and only then mapped to an accessibility status.
                var hostAccessibilityStatus = Lannoto.Vmb.SharedContracts.Data.Config.Host.MapFailedHostConnectionReasonToAccessibilityStatus(Lannoto.Services.Agent.Worker.Mappers.FailedHostConnectionReasonMapper.ToVmb(hostConnectionResponse.FailedHostConnectionReason));
                if (!hostStatusPairs.Any(x => x.Key.ID.Equals(host.ID, StringComparison.OrdinalIgnoreCase))) hostStatusPairs.Add(host, hostAccessibilityStatus);
                // Unlike the agent path, a rename is taken from the direct probe only when it
                // reports Connected and returns a non-blank machine name.
                if (hostAccessibilityStatus == HostAccessibilityStatus.Connected && !string.IsNullOrWhiteSpace(hostConnectionResponse.MachineName) && !string.Equals(hostConnectionResponse.MachineName, host.HostName))
                {
                    if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());
                    hostUpdates[host.ID].Add(Host.HostName.Name, hostConnectionResponse.MachineName);
                    hostUpdates[host.ID].Add(Host.HostLabel.Name, hostConnectionResponse.MachineName);
                    changesFound = true;
                }
                
                if (host.HostAccessibiltyStatus != hostAccessibilityStatus)
                {
                    if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());
                                            
                    hostUpdates[host.ID].Add(Host.AccessibilityStatus.Name, hostAccessibilityStatus);
                    changesFound = true;
                    if (allHyperVClusters.FirstOrDefault(f => f.ID.Equals(host.ClusterId, StringComparison.InvariantCultureIgnoreCase)) != null) clusterIdsThatHasAHostStatusChange.Add(host.ClusterId);
      
                }

                // The version reported by the direct probe replaces the stored one whenever they
                // differ, ignoring case.
                if (!host.Version.Equals(hostConnectionResponse.Version, StringComparison.OrdinalIgnoreCase))
                {
                    if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());
                    hostUpdates[host.ID].Add(Host.Version.Name, hostConnectionResponse.Version);
                    changesFound = true;
                }
            }

            return changesFound;
        }

        /// <summary>
        /// VMware hosts are only evaluated through their backup agent; a host with no agent ID, or
        /// with no result for it, returns changesFound unchanged. An agent that reports NotCovered
        /// yields NotManagedByUserAgent without any host test; any other agent status starts as
        /// Connected and is then checked directly.
        /// </summary>
        private bool HandleVmwareHostsConnectivity(Dictionary<string, BackupAgentTestConnectionResult> backupAgentResult, bool changesFound, Dictionary<HostBase, HostAccessibilityStatus> hostStatusPairs,
            Dictionary<string, Dictionary<string, object>> hostUpdates, HostBase host)
        {
            if (string.IsNullOrWhiteSpace(host.ManagedByBackupAgentId) || !backupAgentResult.ContainsKey(host.ManagedByBackupAgentId)) return changesFound;
            
            var hostAccessibilityStatus = backupAgentResult[host.ManagedByBackupAgentId].BackupAgentConnectionStatus == BackupAgentConnectionStatus.NotCovered
                ? HostAccessibilityStatus.NotManagedByUserAgent
                : HostAccessibilityStatus.Connected;

            if (hostAccessibilityStatus == HostAccessibilityStatus.Connected) 
            {
                var typeOfConnectionToTest = ConnectionsToTest.None;
                // The management server connection is tested only for hosts configured to use it;
                // otherwise None is passed.
                if (host.UseManagementServerConnection) typeOfConnectionToTest = ConnectionsToTest.ManagementServer;

                providerFactory.GetVmwareHostEnvironmentProvider(logProvider).TestHostConnection(host, typeOfConnectionToTest
                    , out bool hasHostAccessConnection, out bool hasManagementServerMachineAccessConnection
                    , out var failedHostConnectionReason, out string machineName);

                // Only the listed failure reasons downgrade the status. Any other reason,
                // including none, leaves it Connected.
                switch (failedHostConnectionReason)
                {
                    case FailedHostConnectionReason.FailedHostConnection:
                    case FailedHostConnectionReason.DomainInvalid:
                    case FailedHostConnectionReason.ManagementServerHostAccessibilityStatusCodeNotFound:
                        hostAccessibilityStatus = HostAccessibilityStatus.Disconnected;
                        break;
                    case FailedHostConnectionReason.FailedManagementConnection:
                        hostAccessibilityStatus = HostAccessibilityStatus.ManagementServerUnreachable;
                        break;
                }
            }

            if (!hostStatusPairs.Any(x => x.Key.ID.Equals(host.ID, StringComparison.OrdinalIgnoreCase))) 
                hostStatusPairs.Add(host, hostAccessibilityStatus);

            if (host.HostAccessibiltyStatus != hostAccessibilityStatus)
            {
                if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());

                hostUpdates[host.ID].Add(Host.AccessibilityStatus.Name, hostAccessibilityStatus);
                changesFound = true;

            }

            return changesFound;
        }
      
        /// <summary>
        /// Follows the same skeleton as the VMware check, but tests the host itself over SSH with
        /// the host's password credentials. It maps every failure reason to a status, so an
        /// unlisted one becomes Unknown rather than staying Connected.
        /// </summary>
        private bool HandleProxmoxHostsConnectivity(
            Dictionary<string, BackupAgentTestConnectionResult> backupAgentResult, 
            Guid sblInstallationStoreId,
            bool changesFound, 
            Dictionary<HostBase, HostAccessibilityStatus> hostStatusPairs,
            Dictionary<string, Dictionary<string, object>> hostUpdates, 
            HostBase host)
        {
            if (string.IsNullOrWhiteSpace(host.ManagedByBackupAgentId) || !backupAgentResult.ContainsKey(host.ManagedByBackupAgentId)) 
                return changesFound;
            
            var hostAccessibilityStatus = backupAgentResult[host.ManagedByBackupAgentId].BackupAgentConnectionStatus == BackupAgentConnectionStatus.NotCovered
                ? HostAccessibilityStatus.NotManagedByUserAgent
                : HostAccessibilityStatus.Connected;

            if (hostAccessibilityStatus == HostAccessibilityStatus.Connected) 
            {
                var typeOfConnectionToTest = ConnectionsToTest.None;
                if (host.UseManagementServerConnection) typeOfConnectionToTest = ConnectionsToTest.ManagementServer;

                // host.Credentials must be a UserAccountCredential, or the cast throws. The SSH
                // port is the first entry of HostPorts.
                var passwordConnectionInfo = new PasswordConnectionInfo(
                    host.HostAddress,
                    host.HostPorts.FirstOrDefault(),
                    ((UserAccountCredential)host.Credentials).Username,
                    ((UserAccountCredential)host.Credentials).Password);

                var proxmoxHostEnvironmentProvider = new EnvironmentOpera(
                    passwordConnectionInfo,
                    OperaHelper.ProxmoxOptions
                );
                
                // The first flag is true exactly when no management server connection is
                // requested. The install store ID is handed through to the provider.
                proxmoxHostEnvironmentProvider.TestHostConnection(
                    host, 
                    sblInstallationStoreId,
                    typeOfConnectionToTest == ConnectionsToTest.None,
                    true,
                    out bool hasHostAccessConnection, 
                    out bool hasManagementServerMachineAccessConnection,
                    out var failedHostConnectionReason,
                    out string machineName,
                    Lannoto.Providers.Ssh.SshCommandProfile.ReasonableSync);

                switch (failedHostConnectionReason)
                {
                    // soft fails
                    case FailedHostConnectionReason.FailedHostConnection:
                    case FailedHostConnectionReason.DomainInvalid:
                    case FailedHostConnectionReason.FailedManagementConnection:
                    case FailedHostConnectionReason.ManagementServerHostAccessibilityStatusCodeNotFound:
                    case FailedHostConnectionReason.UnsupportedCharset:
                    case FailedHostConnectionReason.UnsupportedOperatingSystem:
                        hostAccessibilityStatus = HostAccessibilityStatus.Disconnected;
                        break;
                    // semi fail
                    case FailedHostConnectionReason.FailedWmiConnection:
                        // A failed WMI connection is reported as a credentials error rather than a
                        // plain disconnect.
                        hostAccessibilityStatus = HostAccessibilityStatus.ErrorCredentials;
                        break;
                    case FailedHostConnectionReason.None:
                        hostAccessibilityStatus = HostAccessibilityStatus.Connected;
                        break;
                    default:
                        hostAccessibilityStatus = HostAccessibilityStatus.Unknown;
                        break;
                }
            }

            // As in the other handlers, the status is recorded even when it matches the stored
            // one; hostUpdates only gets an entry when it differs.
            if (!hostStatusPairs.Any(x => x.Key.ID.Equals(host.ID, StringComparison.OrdinalIgnoreCase))) 
                hostStatusPairs.Add(host, hostAccessibilityStatus);

            if (host.HostAccessibiltyStatus != hostAccessibilityStatus)
            {
                if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());

                hostUpdates[host.ID].Add(Host.AccessibilityStatus.Name, hostAccessibilityStatus);
                changesFound = true;
            }

            return changesFound;
        }

        /// <summary>
        /// Refreshes the VM list on each cluster and gathers summaries of updated VMs that missed a
        /// scheduled run. It then syncs configuration once and queues backup and offsite catch-up
        /// jobs for them. Nothing is synced or queued when no cluster reports updated VMs.
        /// </summary>
        private void SyncHyperVClusterCoordination(List<string> clusterIds)
        {
            bool orderJobs = false;
            var allSummaries = new List<VirtualMachineSummary>();
            // Distinct uses the default case-sensitive string comparison, so IDs differing only in
            // case are each processed.
            foreach (var item in clusterIds.Distinct())
            {
                // A failure on one cluster is logged and skipped so the remaining clusters are
                // still refreshed.
                try
                {
                    var idsThatWereUpdated = providerFactory.VirtualMachineLocatorProvider.UpdateVmsOnCluster(item);
                    // Only clusters where UpdateVmsOnCluster returned at least one ID contribute
                    // summaries and trigger job ordering.
                    if (idsThatWereUpdated != null && idsThatWereUpdated.Any())
                    {
                        var virtualMachineSummaryWithSkippedSchedule = providerFactory.VirtualMachineSummaryProvider.GetVirtualMachineSummaryWithSkippedSchedule(item, idsThatWereUpdated);
                        if (virtualMachineSummaryWithSkippedSchedule != null) allSummaries.AddRange(virtualMachineSummaryWithSkippedSchedule);
                        orderJobs = true;
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodBase.GetCurrentMethod().Name), ex);
                }
            }

            if (orderJobs)
            {
                // Configuration is synced once, after all clusters are refreshed and before any
                // job is built from the summaries.
                configSync.SyncConfiguration(false);
                var jobsCreated = new List<TaggedJob<int>>();
                foreach (var summary in allSummaries)
                {
                    // Offsite jobs are gathered before backup jobs for each summary, which matters
                    // for the ordering below.
                    jobsCreated.AddRange(CheckOffsiteBackup(summary));
                    jobsCreated.AddRange(CheckBackup(summary));
                }

                // OrderBy is a stable sort, so jobs with equal tags keep insertion order. For
                // example, if summaries A and B each yield one offsite job and one backup job, all
                // tagged 0, the queue is A-offsite, A-backup, B-offsite, B-backup.
                AddJobs(jobsCreated.OrderBy(x => x.Tag).Select(x => x.Job).ToList());
            }
        }

        /// <summary>
        /// Returns at most one catch-up backup job, and only when NextBackupTime is set and already
        /// in the past. Any exception is logged and the empty list is returned.
        /// </summary>
        private List<TaggedJob<int>> CheckBackup(VirtualMachineSummary virtualMachineSummaryWithSkippedSchedule)
        {
            var tagJobs = new List<TaggedJob<int>>();
            try
            {
                if (virtualMachineSummaryWithSkippedSchedule.NextBackupTime.HasValue)
                {
                    // ToLocalTime treats an Unspecified Kind as UTC. For example, 02:00 UTC on a
                    // machine at UTC+2 becomes 04:00 local; at 05:00 local that is past, so a job
                    // is created.
                    if (virtualMachineSummaryWithSkippedSchedule.NextBackupTime.Value.ToLocalTime() < DateTime.Now)
                    {
                        var jobType = new JobType()
                        {
                            OperationType = JobOperationType.Backup,
                            SubOperationType = JobSubOperationType.None,
                        };

                        // ScheduledTime keeps the missed slot while OperationTime is now, and the
                        // tag is 0 for the sort in SyncHyperVClusterCoordination.
                        tagJobs.Add(new TaggedJob<int>(new Job()
                        {
                            ID = Guid.NewGuid().ToString(),
                            HostId = virtualMachineSummaryWithSkippedSchedule.HostId,
                            HostName = virtualMachineSummaryWithSkippedSchedule.HostName,
                            HostLabel = virtualMachineSummaryWithSkippedSchedule.HostLabel,
                            ClusterId = virtualMachineSummaryWithSkippedSchedule.ClusterId,
                            VirtualMachineSystemId = virtualMachineSummaryWithSkippedSchedule.VirtualMachineSystemId,
                            VirtualMachineDbId = virtualMachineSummaryWithSkippedSchedule.VirtualMachineId,
                            JobType = jobType,
                            HostType = virtualMachineSummaryWithSkippedSchedule.HostType,
                            TriggerType = TriggerType.ScheduledCatchUp,
                            ScheduledTime = virtualMachineSummaryWithSkippedSchedule.NextBackupTime,
                            OperationTime = DateTime.Now,
                            OperationParameters = new BackupParameters()
                            {
                                CdpBackupTriggerType = default
                            }
                        }, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodBase.GetCurrentMethod().Name), ex);
            }

            return tagJobs;
        }

        /// <summary>
        /// Returns one offsite copy job per backup location pool the VM uses, when its offsite copy
        /// time has already passed in local time. Errors are logged and whatever was collected so
        /// far is returned.
        /// </summary>
        private List<TaggedJob<int>> CheckOffsiteBackup(VirtualMachineSummary virtualMachineSummaryWithSkippedSchedule)
        {
            var tagJobs = new List<TaggedJob<int>>();
            try
            {
                if (virtualMachineSummaryWithSkippedSchedule.NextOffsiteCopyTime.HasValue)
                {
                    if (virtualMachineSummaryWithSkippedSchedule.NextOffsiteCopyTime.Value.ToLocalTime() < DateTime.Now)
                    {
                        // Up to two pool IDs are collected; a null or empty ID is skipped, and
                        // with no IDs the method returns an empty list without opening the
                        // configuration store.
                        var poolIds = new List<string>();
                        if (!string.IsNullOrEmpty(virtualMachineSummaryWithSkippedSchedule.FirstOffsiteBackupLocationPoolId))
                        {
                            poolIds.Add(virtualMachineSummaryWithSkippedSchedule.FirstOffsiteBackupLocationPoolId);
                        }

                        if (!string.IsNullOrEmpty(virtualMachineSummaryWithSkippedSchedule.SecondOffsiteBackupLocationPoolId))
                        {
                            poolIds.Add(virtualMachineSummaryWithSkippedSchedule.SecondOffsiteBackupLocationPoolId);
                        }

                        if (poolIds.Any())
                        {
                            using (var configUow = providerFactory.Config.GetConfigUow(true))
                            {
                                // Jobs are built from the pools that Get returns, so a pool ID it
                                // does not return produces no job.
                                var pools = configUow.BackupLocationPools.Get(poolIds);                                
                                tagJobs.AddRange(pools.Select(p => OffsiteCloudCopyFactory.CreateTaggedJob(p, virtualMachineSummaryWithSkippedSchedule)));                                   
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodBase.GetCurrentMethod().Name), ex);
            }

            return tagJobs;
        }
   }
}
