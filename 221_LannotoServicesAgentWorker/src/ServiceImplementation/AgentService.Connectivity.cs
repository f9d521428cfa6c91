/*
 * Runs the periodic host connectivity check for the agent service and turns repeated failures into
 * disconnection errors. HandleHostsConnectivity uses a lock-protected flag to stop runs from
 * overlapping, then tests backup agents and loads hosts and clusters from config. Each host is
 * passed to a handler for its hypervisor type, which records its accessibility and any field
 * changes; the loop also refreshes external identifiers and the host OS type. Pending updates are
 * then written together, the portal is notified, and the accessibility results feed the
 * hostDisconnectionThrottle counters, keyed by host ID, from which error jobs are raised. Hyper-V
 * cluster coordination runs last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Http;
using Lannoto.Base;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Constants.BackupAgent;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Enums;
using Lannoto.Contracts.Mappers;
using static Lannoto.Providers.Config.Helpers.Schema;
using Lannoto.Providers.SblStore;
using Lannoto.Services.Agent.Interface;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using Schema = Lannoto.Providers.Config.Helpers.Schema;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
	public partial class AgentService : IAgentConnectivity
	{
		/// <summary>
		/// Removes the throttle entry for every host reported Connected or LegacyFallbackOnline, so
		/// its next failure starts counting again from zero.
		/// </summary>
		private void ClearHostsFromThrottle(Dictionary<HostBase, HostAccessibilityStatus> hostAccessibilityPairs)
		{
			foreach (var host in hostAccessibilityPairs.Where(x => x.Value == HostAccessibilityStatus.Connected || x.Value == HostAccessibilityStatus.LegacyFallbackOnline).Select(x => x.Key).ToList())
			{
				if (hostDisconnectionThrottle.ContainsKey(host.ID))
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host: " + host.ID + " - Re-connected");
					hostDisconnectionThrottle.Remove(host.ID);
				}
			}
		}

		/// <summary>
		/// Counts consecutive failed checks per host. The first failure stores 0 and each later one
		/// adds 1, and an error is due once the stored value reaches
		/// Connection.MaximumDisconnections. With a limit of 3, checks one to three store 0, 1 and
		/// 2, and check four stores 3, raises the error and is logged as "4 Times". The entry is
		/// then removed, so counting starts over.
		/// </summary>
		private List<HostBase> GetHostsForError(Dictionary<HostBase, HostAccessibilityStatus> hostAccessibilityPairs)
		{
			var hostsToProcess = hostAccessibilityPairs.Where(x => x.Value != HostAccessibilityStatus.Connected && x.Value != HostAccessibilityStatus.LegacyFallbackOnline).ToDictionary(x => x.Key, x => x.Value);
			// Hosts whose IDs are in this list are skipped completely: they are neither counted
			// nor given an error, and any throttle entry they have stays as it is.
			var hostIdsToOmit = providerFactory.ArchivedJobProvider.GetLatestDisconnectedHostIds();
			var hostsOfInterest = hostsToProcess.Keys.Where(x => !hostIdsToOmit.Contains(x.ID)).ToList();

			var hostsRequiringErrors = new List<HostBase>();

			foreach (var host in hostsOfInterest)
			{
				if (!hostDisconnectionThrottle.ContainsKey(host.ID))
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host: " + host.ID + " - Disconnected 1 Time");
					hostDisconnectionThrottle.Add(host.ID, 0);
				}
				else
				{
					hostDisconnectionThrottle[host.ID]++;

					if (hostDisconnectionThrottle[host.ID] >= Connection.MaximumDisconnections)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host: " + host.ID + " - Disconnected " + (hostDisconnectionThrottle[host.ID] + 1) + " Times - Triggering Error");

						hostDisconnectionThrottle.Remove(host.ID);

						hostsRequiringErrors.Add(host);
					}
					else
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host: " + host.ID + " - Disconnected " + (hostDisconnectionThrottle[host.ID] + 1) + " Times");
					}
				}
			}

			return hostsRequiringErrors;
		}

		/// <summary>
		/// Records the disconnection as a completed archived job with an Error result, then stores
		/// an error message linked to that job ID and pushes both to the UI, notifications and the
		/// CMC update. Any exception is logged and swallowed, so a failure for one host does not
		/// stop errors for the others.
		/// </summary>
		private void GenerateHostDisconnectionError(HostBase host)
		{
			try
			{
				var jobId = Guid.NewGuid().ToString();

				var job = new Job
				{
					ID = jobId,
					HostId = host.ID,
					HostName = host.HostName,
					HostLabel = host.HostLabel,
					HostType = host.HostType,
					JobType = new JobType { OperationType = JobOperationType.HostDisconnected },
					OperationTime = DateTime.Now,
					OperationResult = new BaseOperationResult { JobResult = BaseResult.Error }
				};

				providerFactory.ArchivedJobProvider.InsertComplete(job);

				var errorMessage = new ErrorMessage
				{
					Guid = Guid.NewGuid().ToString(),
					JobId = jobId,
					HostGuid = host.ID,
					HostName = host.HostLabel,
					OperationType = ErrorMessageOperationType.HostDisconnectedError
				};

				errorMessage.AddTopLevelItem("ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001", ErrorMessageOperationType.HostDisconnectedError);

				providerFactory.ErrorRepositoryProvider.InsertErrorMessage(errorMessage);

				jobHouseKeeping.ReadyJobUiCallback(jobId);

				jobHouseKeeping.SendErrorMessageToUi(errorMessage);

				jobHouseKeeping.SendNotifications(job);

				jobHouseKeeping.UpdateCmc(jobId, "");
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to Generate Host Disconnection Error for Host: " + host.ID, ex);
			}
		}

		/// <summary>
		/// Resets the counters of reconnected hosts, then raises errors for hosts that reached the
		/// limit. Any failure is logged and does not reach the connectivity run.
		/// </summary>
		private void HandleHostDisconnections(Dictionary<HostBase, HostAccessibilityStatus> hostAccessibilityPairs)
		{
			try
			{
				ClearHostsFromThrottle(hostAccessibilityPairs);

				var hostsRequiringErrors = GetHostsForError(hostAccessibilityPairs);

				foreach (var host in hostsRequiringErrors)
				{
					GenerateHostDisconnectionError(host);
				}
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not process host disconnections.", ex);
			}
		}

		private void HandleHostsConnectivity()
		{
			// Checking and setting the flag under the lock means a second caller returns at once
			// instead of running a parallel test. The flag is cleared in the finally block below.
			lock (ConnectivityTestLock)
			{
				if (connectivityTestInProgress)
				{
					return;
				}

				connectivityTestInProgress = true;
			}

			Dictionary<string, BackupAgentTestConnectionResult> backupAgentConnectivityResults = HandleBackupAgentConnectivity();
			List<String> hypervClusterIdsRequiringCoordination = new List<String>();

			try
			{
				// sblWriteOperationsPending decides whether saving and the portal update happen at
				// all. atLeastOneHostAttempted decides whether the 24-hour identifier timestamp is
				// renewed.
				bool sblWriteOperationsPending = false, atLeastOneHostAttempted = false;

				Dictionary<HostBase, HostAccessibilityStatus> hostAccessibilityPairs = new Dictionary<HostBase, HostAccessibilityStatus>();

				IEnumerable<HostBase> hosts;
				IEnumerable<HostCluster> clusters;
				bool hostOsTypeUpdated = false;
				Guid ownBackupAgentId;
				using (var unitOfWork = providerFactory.Config.GetConfigUow())
				{
					hosts = unitOfWork.Hosts.GetHostDetailsOnly();
					clusters = unitOfWork.Clusters.GetDetailsOnly();
					ownBackupAgentId = SblCommonHelper.GetSblInstallationStoreId(unitOfWork);
				}
				// Maps a host ID to field names and new values. The handlers and the steps below
				// fill it, and it is written in one unit of work after the loop.
				var hostUpdates = new Dictionary<string, Dictionary<string, object>>();

				foreach (var host in hosts)
				{
					try
					{
						if (host.HostType == HostType.VMware)
						{
							// Each handler receives the pending flag and returns it, possibly set,
							// and may add entries to hostAccessibilityPairs and hostUpdates.
							sblWriteOperationsPending = HandleVmwareHostsConnectivity(backupAgentConnectivityResults, sblWriteOperationsPending, hostAccessibilityPairs, hostUpdates, host);
						}
						else if (host.HostType == HostType.HyperV)
						{
							sblWriteOperationsPending = HandleHyperVHostsConnectivity(backupAgentConnectivityResults, hypervClusterIdsRequiringCoordination, sblWriteOperationsPending, hostAccessibilityPairs, clusters, hostUpdates, host);
						}
						else if (host.HostType == HostType.Proxmox)
						{
							sblWriteOperationsPending = HandleProxmoxHostsConnectivity(backupAgentConnectivityResults, ownBackupAgentId, sblWriteOperationsPending, hostAccessibilityPairs, hostUpdates, host);
						}

						// Update External Host/Cluster Identifiers, cached for up to 24 hours
						if (!lastQueriedHostExternalIdentifier.HasValue || (DateTime.UtcNow - lastQueriedHostExternalIdentifier.Value).TotalHours >= 24)
						{
							logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Attempting to retrieve external host identifiers for host " + host.HostName);
							GetHostExternalIdentifier(host, out HostExternalIdentifier hostExternalIdentifier);

							var hostExternalIdentifierSerialized = hostExternalIdentifier != null
								? new JsonSerializer().Serialize(hostExternalIdentifier)
								: string.Empty;

							// A null identifier is never stored. Otherwise the serialized JSON is
							// compared with the stored value, ignoring case, and written only when
							// it differs.
							if (hostExternalIdentifier != null
								&& !string.Equals(host.ExternalIdentifier, hostExternalIdentifierSerialized, StringComparison.OrdinalIgnoreCase))
							{
								logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Setting external host identifiers for host " + host.HostName + " to value " + hostExternalIdentifierSerialized);

								if (!hostUpdates.ContainsKey(host.ID))
									hostUpdates.Add(host.ID, new Dictionary<string, object>());

								hostUpdates[host.ID].Add(Schema.Host.ExternalIdentifier.Name, hostExternalIdentifierSerialized);

								sblWriteOperationsPending = true;
							}
							else
							{
								logProvider.Trace(MethodBase.GetCurrentMethod().Name, "External host identifiers for host " + host.HostName + " is null. Ignoring.");
							}

							// The timestamp is renewed only after the loop, so every host in this
							// run is queried once the 24 hours have passed, not just the first
							// host.
							atLeastOneHostAttempted = true;
						}

						// Update Host OS if it changed
						var hostOsType = GetHostOsVersion(host);
						if (hostOsType != host.HostOperatingSystemType)
						{
							using (var configUow = providerFactory.Config.GetConfigUow(false))
							{
								var originalAgent = configUow.BackupAgents.Get(host.ManagedByBackupAgentId);
								if (originalAgent != null)
								{

									// If a host no longer supports the original agent OS type, managed by value is changed to the local agent (service was pushed to the remote host correctly so we can infer it has the proper OS)
									if ((host.IsLocalHost() || host.HostType == HostType.VMware) && originalAgent.HostOsTypes.All(x => x != hostOsType))
									{
										// Only a local agent that supports the new OS type is
										// chosen. If there is none, the managed-by agent is left
										// as it is, but the new OS type below is still saved.
										var hostOsBackupAgent = configUow.BackupAgents.GetByHostOperatingSystemType(hostOsType).FirstOrDefault(x => x.IsLocalHost());
										if (hostOsBackupAgent != null)
										{
                                            configUow.Hosts.SetManagedByBackupAgentId(host.ID, hostOsBackupAgent.Id);
										}
									}
								}
								logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("{0} changed OS type from {1} to {2}", host.ID, host.HostOperatingSystemType, hostOsType));
								configUow.Hosts.SetHostOperatingSystemType(host.ID, hostOsType);
								// OS type changes are saved right away in their own unit of work,
								// separate from the batched hostUpdates. hostOsTypeUpdated later
								// triggers a configuration sync.
								configUow.SaveChanges();
							}
							sblWriteOperationsPending = true;
							hostOsTypeUpdated = true;
						}
					}
					catch (Exception ex)
					{
						// A failure for one host marks it Disconnected, unless it already is, and
						// the loop moves on. The catch adds nothing to hostAccessibilityPairs, so
						// the throttle only sees the host if its handler added it before the
						// failure.
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occurred while testing connection for Host ID: " + host.HostAddress, ex);
						if (host.HostAccessibiltyStatus != HostAccessibilityStatus.Disconnected)
						{
							if (!hostUpdates.ContainsKey(host.ID)) hostUpdates.Add(host.ID, new Dictionary<string, object>());
							hostUpdates[host.ID].Add(Schema.Host.AccessibilityStatus.Name, HostAccessibilityStatus.Disconnected);
						}
						sblWriteOperationsPending = true;
					}
				}

				if (atLeastOneHostAttempted) lastQueriedHostExternalIdentifier = DateTime.UtcNow;

				if (sblWriteOperationsPending)
				{
					// The pending flag can be set with no field updates, for example after an OS
					// type change alone, so the portal update below still runs in that case.
					if (hostUpdates.Count > 0)
                    {
						using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
						{
							foreach (var host in hostUpdates)
							{
								unitOfWork.Hosts.Update(host.Key, host.Value);
								// When a host's name changes, the host label in the virtual
								// machine summaries is updated to match.
								if (host.Value.ContainsKey(Schema.Host.HostName.Name))
								{
									providerFactory.VirtualMachineSummaryProvider.UpdateHostLabel(host.Key, host.Value[Schema.Host.HostName.Name].ToString());
								}
							}
							unitOfWork.SaveChanges();
						}
					}

					// Call to update statistics on Portal
					providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

					if (hostOsTypeUpdated)
					{
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Triggering configuration sync as changes in host OS type are done.");
						OnConfigurationUpdateTrigger(); //To sync the host OS data to ah server
					}
				}

				// The status callback and disconnection handling run only when at least one
				// handler reported an accessibility status.
				if (hostAccessibilityPairs.Any())
				{
					providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.BackupAgentConnectionStatusCallback, new BackupAgentConnectionStatusCallback
					{
						HostAccessibilityPairs = hostAccessibilityPairs
					}));

					HandleHostDisconnections(hostAccessibilityPairs);
				}
			}
			catch (Exception ex)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occurred in Handle Hosts Connectivity", ex);
			}
			finally
			{
				connectivityTestInProgress = false;
			}

			// This runs after the in-progress flag has been cleared, so a new connectivity run can
			// start while coordination for the Hyper-V cluster IDs collected above is still going.
			SyncHyperVClusterCoordination(hypervClusterIdsRequiringCoordination);
		}
	}
}
