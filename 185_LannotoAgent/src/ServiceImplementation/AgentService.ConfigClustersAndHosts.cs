/*
 * Exposes the agent service's configuration operations for host clusters, hosts, virtual machines,
 * retention policies, backup schedules and sandbox restore settings. Every method follows the same
 * shape: set the out value first, check the session token, open a config DbContext and unit of
 * work, call one or more repositories, and return an AgentServiceReturn built by Response.Map.
 * Exceptions are never rethrown from inside the try; they are wrapped with an error code and
 * returned as GeneralExceptionThrown. Read methods open the unit of work with no argument, while
 * writers pass false and call SaveChanges before the using blocks dispose it. Host writes then run
 * follow-up work outside the database: VM summary updates, license activation, credential
 * serialization and connectivity handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Interface.Data.Querable;
using Lannoto.Agent.Mappers;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer.Data;
using Lannoto.Contracts.BackupServer.Data.Querable;
using Lannoto.Contracts.BackupServer.Interfaces;
using Lannoto.Contracts.Data.Backup;
using Lannoto.Contracts.Data.Backup.Core;
using Lannoto.Contracts.Data.Backup.Job;
using Lannoto.Contracts.Data.Backup.OffsiteCopy;
using Lannoto.Contracts.Backup.Data.Types;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Chart;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.EventLogger;
using Lannoto.Contracts.Data.FileExplorer;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Host;
using Lannoto.Contracts.Data.Host.Ping;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Licensing.Grid;
using Lannoto.Contracts.Data.Licensing.Grid.Request;
using Lannoto.Contracts.Data.Licensing.Stats;
using Lannoto.Contracts.Data.Location;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Maintenance.Upgrade;
using Lannoto.Contracts.Data.Maintenance.UpgradeScript;
using Lannoto.Contracts.Data.Maintenance.WindowsUpdate;
using Lannoto.Contracts.Data.Queue;
using Lannoto.Contracts.Data.Storage;
using Lannoto.Contracts.Data.Storage.Cleaner;
using Lannoto.Contracts.Data.VirtualDrives.VHD;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Extensions;
using Lannoto.Contracts.Interfaces.Backup;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Directory;
using Lannoto.Contracts.Interfaces.EventLogger;
using Lannoto.Contracts.Interfaces.Host;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.ItemLevelRestore;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Maintenance;
using Lannoto.Contracts.Interfaces.Network;
using Lannoto.Contracts.Interfaces.Plugins;
using Lannoto.Contracts.Interfaces.Queue;
using Lannoto.Contracts.Interfaces.SubAgent;
using Lannoto.Contracts.Interfaces.VirtualMachines;
using Lannoto.Contracts.Restore.Data;
using Lannoto.Contracts.Restore.Data.Querable;
using BackupKey = Lannoto.Contracts.Data.Backup.Core.BackupKey;
using BackupQueueItem = Lannoto.Contracts.Data.Queue.BackupQueueItem;
using DiskInfo = Lannoto.Contracts.Data.Host.DiskInfo;
using InstantBootMachine = Lannoto.Contracts.Data.InstantBoot.InstantBootMachine;
using ETW = Lannoto.Contracts.ETW;
using OffsiteCopyLicenseDiffData = Lannoto.Contracts.Data.Licensing.OffsiteCopyLicenseDiffData;
using IAgentService = Lannoto.Agent.Interface.IAgentService;
using Lannoto.Contracts.Data.Restore;
using Lannoto.Contracts.Exceptions;
using VersionInfo = Lannoto.Contracts.Data.Restore.VersionInfo;
using Lannoto.Contracts.Restore.Data.Enums;
using Lannoto.Contracts.Interfaces.Restore;
using Lannoto.Contracts.Restore.Data.Shared;
using Lannoto.Contracts.Restore.Data.Querable.Enums;
using Lannoto.Contracts.Data.History.Querable;
using Lannoto.Contracts.Data.VirtualDrives;
using HostDeiConnector = Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei;
using HyperVHostDei = Lannoto.Contracts.Data.Config.DatabaseMappings.HyperVHostDei;
using InstanAgentErrorStringReplacement = Lannoto.Contracts.Data.Agent.InstanAgentErrorStringReplacement;
using Lannoto.Contracts.Data.ChangeTrackingBlocks;
using Lannoto.Contracts.Data.InstantRecover;
using Lannoto.Contracts.Data.Config.BackupBuddies;
using Lannoto.Contracts.Interfaces.Provisioning;
using Newtonsoft.Json;
using VirtualMachine = Lannoto.Contracts.Data.Config.VirtualMachine;
using Lannoto.Agent.Proxy;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Backup.Data.Shared;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.MSP;
using Lannoto.Agent.Interface.Servers;
using Lannoto.Contracts.Data.Hypervisor;
using Lannoto.Agent.Interface.Exceptions;
using WelleRix.Contracts.Dto.API;
using WelleRix.Contracts.Dto.API.Enums;
using WelleRix.Contracts.Dto.API.Response;
using WelleRix.Contracts.Dto.API.Response.Enums;

namespace Lannoto.Agent.ServiceImplementation {
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Contracts.Interfaces.Mapping;
	using Lannoto.Contracts.Interfaces.Tasking;
	using Lannoto.Contracts.Interfaces.Vss;
	using Core;
	using Data;

	[ServiceBehavior(
		InstanceContextMode = InstanceContextMode.Single,
		ConcurrencyMode = ConcurrencyMode.Multiple,
		MaxItemsInObjectGraph = 656360)]
	public partial class AgentService : IAgentService {

		#region IAgentConfiguration

		/// <summary>
		/// Loads one cluster by id and, when getHosts is true, asks the repository to include its
		/// hosts as well. The out value stays null whenever the result is not Success.
		/// </summary>
		public AgentServiceReturn ConfigGetCluster(string sessionToken, string clusterId, out HostCluster hostCluster, bool getHosts = false) {

			// The out parameter is assigned before the try so that every early return and the
			// catch path leave the caller with a defined null.
			hostCluster = null;

			try {

				// The token check comes before any database access, so a denied caller never opens
				// a context.
				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_205"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork()) {
					hostCluster = uow.Clusters.Get(clusterId, getHosts);
				}

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				// The same error code is used by ConfigGetClustersByType and ConfigUpdateCluster,
				// so the code alone does not tell which of them failed; the original exception is
				// kept as the inner exception.
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_020", exception));
			}

		}

		/// <summary>
		/// Saves changes to a cluster. The out flag is true only when SaveChanges has returned
		/// without throwing.
		/// </summary>
		public AgentServiceReturn ConfigUpdateCluster(string sessionToken, HostClusterDei hostCluster, out bool success) {

			success = false;

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_207"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork(false)) {
					uow.Clusters.Update(hostCluster); 
					uow.SaveChanges();
				}

				// Set after the using blocks have disposed the unit of work, so a failure during
				// disposal also leaves success false.
				success = true;

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_020", exception));
			}

		}


		/// <summary>
		/// Returns the clusters of one type, using the repository's details-only query; with no
		/// type given, Hypervisor clusters are returned.
		/// </summary>
		public AgentServiceReturn ConfigGetClustersByType(string sessionToken, out IEnumerable<HostCluster> hostClusters, ClusterType clusterType = ClusterType.Hypervisor) {

			hostClusters = null;

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_205"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork()) {
					hostClusters = uow.Clusters.GetDetailsOnly(clusterType);
				}

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_020", exception));
			}

		}

		/// <summary>
		/// Creates hosts, optionally inside a new or given cluster, then activates licenses, stores
		/// protected credentials and refreshes host connectivity. createdHosts starts as an empty
		/// list rather than null, so denied or failed calls return an empty sequence.
		/// </summary>
		public AgentServiceReturn ConfigCreateHosts(string sessionToken, IEnumerable<HostDei> hosts, bool isStandAlone, bool isNewCluster, out IEnumerable<HostDei> createdHosts, HostClusterDei hostClusterDei = null) {

			createdHosts = new List<HostDei>();

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_206"));

				// The input is materialized once so the HardwareId values set below stay on the
				// same objects that are later passed to Create, license activation and credential
				// serialization.
				var hostsList = hosts.ToList();

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork(false)) {

					hostsList.ForEach(x => {
						// A host without a hardware id gets a new GUID string, so every host sent
						// to Create carries a non-empty HardwareId.
						if (string.IsNullOrEmpty(x.HardwareId))
							x.HardwareId = Guid.NewGuid().ToString();
					});

					createdHosts = uow.Hosts.Create(hostsList, isStandAlone, isNewCluster, hostClusterDei);

					// The hosts are committed here, before licensing and credential work; if a
					// later step throws, the method reports GeneralExceptionThrown even though the
					// hosts are already saved.
					uow.SaveChanges();
				}

				//activate licenses
				hostsList.ForEach(host => {
					// One activation request per submitted host, passing the host type as an int,
					// the service's downloadId, agentProductVersion and agent-level hardwareId
					// fields, and the host's own hardware id as the last argument, with empty only
					// when that id is null or empty.
					providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(
						ProductPollingActionType.HostConfigured,
						downloadId,
						(int)host.HostType,
						agentProductVersion,
						string.Empty,
						hardwareId,
						string.IsNullOrEmpty(host.HardwareId) ? string.Empty : host.HardwareId);
				});

				// The created hosts go in the first argument and null in the second;
				// ConfigDeleteHosts uses the opposite pairing with host ids to remove.
				providerFactory.SubAgentInstallerProvider.SerializeAndProtectHostCredentials(hostsList, null);

				// Runs only after the database commit and credential step, so it sees the new
				// hosts.
				HandleHostsConnectivity();

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_021", exception));
			}

		}

		/// <summary>
		/// Applies host edits, moves VM summary data off removed hosts, and refreshes host details
		/// for VMs on the remaining hosts. The hosts sequence is enumerated several times, for
		/// Update, the split loop and the final credential call.
		/// </summary>
		public AgentServiceReturn ConfigUpdateHosts(string sessionToken, IEnumerable<HostDei> hosts, out bool success) {

			success = false;

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_207"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork(false)) {

					uow.Hosts.Update(hosts);

					// Every host is placed in exactly one list by its Removed flag; newHostIds
					// holds all hosts that are not removed, not only newly added ones.
					var removedHosts = new List<string>();
					var newHostIds = new List<string>();

					foreach (var host in hosts) {
						if (host.Removed) {
							removedHosts.Add(host.Id);
						}
						else {
							newHostIds.Add(host.Id);
						}
					}

					// Summary data for removed hosts is deleted and unconfigured VMs on the
					// remaining hosts get their host label updated, both before the database save
					// below.
					VirtualMachineSummaryProvider.DeleteAllHostVmsFromConfigured(removedHosts.ToList(), false);
					VirtualMachineSummaryProvider.UpdateHostLabelForUnconfiguredVms(newHostIds.ToList(), true);

					// Pairs each remaining host with the VMs the configuration records under that
					// host id, so the summary provider can update host details and VM names after
					// the save.
					var hostInfoVirtualMachinesMap = new Dictionary<Host, List<VirtualMachine>>();
					//select current virtual machines on host to update in history if a VM moved to a new host
					foreach (var hostId in newHostIds) {
						// Both reads use the same unit of work that already holds the pending host
						// updates from Update above.
						var host = uow.Hosts.GetHostDetailsOnly(hostId, false);
						var virtualMachinesInHistory = uow.VirtualMachines.GetByHostId(hostId, false);
						hostInfoVirtualMachinesMap.Add(host, virtualMachinesInHistory.ToList());
					}

					// Saves the host updates; the summary update on the next line runs after this
					// while the unit of work is still open.
					uow.SaveChanges();

					VirtualMachineSummaryProvider.UpdateHostDetailsAndVirtualMachineName(hostInfoVirtualMachinesMap, true);
				}

				// All submitted hosts, removed ones included, are passed for credential
				// serialization.
				providerFactory.SubAgentInstallerProvider.SerializeAndProtectHostCredentials(hosts.ToList(), null);

				HandleHostsConnectivity();

				success = true;

				return Response.Map(AgentServiceReturnResult.Success, null);

			} catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_022", exception));
			}

		}

		/// <summary>
		/// Deletes the given hosts and clusters, adding every host flagged Removed within the given
		/// clusters, then cleans VM summaries, credentials and the SPLA license state.
		/// </summary>
		public AgentServiceReturn ConfigDeleteHosts(string sessionToken, IEnumerable<string> hostIds, IEnumerable<string> clusterIds, out bool success) {

			success = false;
			// Both sequences are materialized before the try, so a null argument makes ToList
			// throw ArgumentNullException out of the method instead of returning a mapped error.
			var completeHostIds = hostIds.ToList();
			var completeClusterIds = clusterIds.ToList();

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_208"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork(false)) {

					// For each cluster id, hosts already flagged Removed are appended to the
					// delete list; an id that the caller also passed explicitly appears twice in
					// completeHostIds.
					foreach (var cluster in completeClusterIds) {

						var hostsInCluster = uow.Hosts.GetByClusterId(cluster, true);
						var hostsToRemove = hostsInCluster.ToList();

						if (hostsToRemove.Any(x => x.Removed)) {

							var removedHostIds = hostsToRemove.Where(x => x.Removed);
							foreach (var host in removedHostIds) {
								completeHostIds.Add(host.ID);
							}

						}
					}

					// Hosts are deleted before clusters within one unit of work and committed
					// together by the single SaveChanges.
					uow.Hosts.Delete(completeHostIds);
					uow.Clusters.Delete(completeClusterIds);

					uow.SaveChanges();

					// Summary cleanup uses the full host list, including the ids collected from
					// the clusters, and runs only after the commit has succeeded.
					VirtualMachineSummaryProvider.DeleteAllHostVmsFromConfigured(completeHostIds, false);
					VirtualMachineSummaryProvider.DeleteInfrastructureByCluster(completeClusterIds, true);

				}

				// Null first argument with the deleted ids second, the removal counterpart of the
				// calls in the create and update methods.
				providerFactory.SubAgentInstallerProvider.SerializeAndProtectHostCredentials(null, completeHostIds);

				// Runs after all deletions so the license handling sees the reduced host set.
				providerFactory.MspProvider.HandleSplaLicense(true);

				success = true;

				return Response.Map(AgentServiceReturnResult.Success, null);

			} catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_023", exception));
			}

		}

		/// <summary>
		/// Stores an authentication token for one host. There is no out value; the caller only
		/// learns the outcome from the returned result.
		/// </summary>
		public AgentServiceReturn ConfigSetHostAuthenticationToken(string sessionToken, string hostId, string authenticationToken) {

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_209"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork(false)) {
					uow.Hosts.SetAuthenticationToken(hostId, authenticationToken);
					uow.SaveChanges();
				}

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_024", exception));
			}

		}

		/// <summary>
		/// Looks up VMs by database id. ToList runs the query inside the using block, before the
		/// context and unit of work are disposed.
		/// </summary>
		public AgentServiceReturn ConfigGetVirtualMachine(string sessionToken, List<string> virtualMachineDbIds, out List<VirtualMachine> virtualMachines) {

			virtualMachines = null;

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_210"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork()) {
					virtualMachines = uow.VirtualMachines.Get(virtualMachineDbIds, false).ToList();
				}

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_025", exception));
			}

		}

		/// <summary>
		/// Returns all configured VMs, passing false to the repository query as
		/// ConfigGetVirtualMachine does.
		/// </summary>
		public AgentServiceReturn ConfigGetVirtualMachines(string sessionToken, out IEnumerable<VirtualMachine> virtualMachines) {

			virtualMachines = null;

			try {
				if (!VerifySessionToken(sessionToken)) {
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_211"));
				}

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork()) {
					virtualMachines = uow.VirtualMachines.Get(false);
				}

				return Response.Map(AgentServiceReturnResult.Success, null);
			} catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_026", exception));
			}

		}

		/// <summary>
		/// Returns the retention day values currently in use; secondary chooses the secondary list
		/// instead of the primary one.
		/// </summary>
		public AgentServiceReturn ConfigGetAvailableBackupRetentionPolicies(string sessionToken, out IEnumerable<int> policies, bool secondary = false) {

			policies = null;

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_213"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork()) {
					policies = uow.VirtualMachines.GetAvailableRetentionPolicies(secondary);
				}

				return Response.Map(AgentServiceReturnResult.Success, null);

			} catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_028", exception));
			}

		}

		/// <summary>
		/// Combines both retention lists into one, tagging each entry with IsPrimary. The list
		/// starts empty, so a denied call returns an empty list rather than null.
		/// </summary>
		public AgentServiceReturn ConfigGetAllAvailableRetentionPolicies(string sessionToken, out List<RetentionPolicy> policies) {

			policies = new List<RetentionPolicy>();

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_214"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork()) {

					var primaryPolicies = uow.VirtualMachines.GetAvailableRetentionPolicies(false);
					var secondaryPolicies = uow.VirtualMachines.GetAvailableRetentionPolicies(true);

					// Primary entries are added first, then secondary; for example primary values
					// 7 and 30 with secondary 90 give three entries: 7 and 30 marked primary, then
					// 90 marked secondary.
					policies.AddRange(primaryPolicies.Select(primaryPolicy => new RetentionPolicy {
						IsPrimary = true,
						RetentionDays = primaryPolicy
					}));

					policies.AddRange(secondaryPolicies.Select(secondaryPolicy => new RetentionPolicy {
						IsPrimary = false,
						RetentionDays = secondaryPolicy
					}));

				}

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_029", exception));
			}

		}

		/// <summary>
		/// Applies each update's primary and secondary retention days to its set of VMs through an
		/// upsert.
		/// </summary>
		public AgentServiceReturn ConfigUpdateRetentionPolicies(string sessionToken, List<RetentionPolicyUpdate> retentionPolicyUpdates, out bool success) {

			success = false;

			try {
				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_215"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork(false)) {

					foreach (var retentionPolicyUpdate in retentionPolicyUpdates) {
						uow.VirtualMachines.UpsertBackupRetentionSettings(retentionPolicyUpdate.VirtualMachineDbIds, retentionPolicyUpdate.RetentionDays,
							retentionPolicyUpdate.SecondaryRetentionDays);
					}

					// One SaveChanges after the loop; an exception inside the loop skips it and
					// leaves success false. An empty update list still saves and reports success.
					uow.SaveChanges();

				}

				success = true;

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_030", exception));
			}

		}

		/// <summary>
		/// Returns the backup schedules stored for a single VM database id.
		/// </summary>
		public AgentServiceReturn ConfigGetVirtualMachineSchedules(string sessionToken, string virtualMachineDbId, out IEnumerable<BackupSchedule> backupSchedules) {

			backupSchedules = null;

			try {

				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_216"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork()) {
					backupSchedules = uow.BackupSchedules.GetVirtualMachineSchedules(virtualMachineDbId);
				}

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_031", exception));
			}

		}

		/// <summary>
		/// Returns the sandbox restore settings stored for one VM database id, read through the
		/// sandbox settings repository; the out value stays null on denial or failure.
		/// </summary>
		public AgentServiceReturn ConfigGetVirtualMachineSandboxRestoreSettings(string sessionToken, string virtualMachineDbId,
			out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings) {

			sandboxRestoreSettings = null;

			try {
				if (!VerifySessionToken(sessionToken))
					return Response.Map(AgentServiceReturnResult.PermissionDenied, new Exception("ALTERR_AGENTSERVICE_447"));

				using (var configDbContext = configProvider.DbContext)
				using (var uow = configDbContext.CreateUnitOfWork()) {
					sandboxRestoreSettings = uow.SandboxRestoreSettings.GetByVirtualMachineDbId(virtualMachineDbId,false);
				}

				return Response.Map(AgentServiceReturnResult.Success, null);

			}
			catch (Exception exception) {
				return Response.Map(AgentServiceReturnResult.GeneralExceptionThrown, new Exception("ALTERR_AGENTSERVICE_448", exception));
			}
		}

		#endregion
	}
}
