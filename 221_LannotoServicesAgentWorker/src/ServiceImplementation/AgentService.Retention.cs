/*
 * Applies retention, reset and excluded-drive changes to the stored configuration and checks how
 * many offsite locations each virtual machine would be assigned. The main entry point turns a UI
 * request of retention policy briefs into grouped retention updates: it creates stub records for
 * machines that have no id yet, then hands policies to create or edit, policies to unassign and
 * grouped updates to ConfigUpdateRetentionPolicies. The simpler setters each open a config unit of
 * work, write, save once, then call OnConfigurationUpdateTrigger; the retention setters also push
 * the new values to offsite servers. Every public method catches exceptions and returns an error
 * ServiceReturn carrying an ALTERR code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DataSync.Config;
using Newtonsoft.Json;
using ErrorMessageSeverity = Lannoto.Services.Agent.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
	public partial class AgentService
	{
		/// <summary>
		/// The out success is false on every error path; on the success path it holds whatever
		/// ConfigUpdateRetentionPolicies reports, and validateEncKey and skipValidation are passed
		/// straight to that call.
		/// </summary>
		public Contracts.Data.Services.ServiceReturn UpsertRetentionPoliciesAutoConfig(UpdateRetentionPoliciesRequestBrief updateRetentionPoliciesRequestBrief, out bool success, bool validateEncKey = false, bool skipValidation = false)
		{
			success = false;
			// Stub records for machines that arrive without an id, created in one batch before any
			// retention update is sent.
			var virtualMachineDeis = new List<VirtualMachineDei>();

			var policiesToCreateOrEdit = new List<Contracts.Data.Config.RetentionPolicy>();
			var policiesToUnassign = new List<Contracts.Data.Config.RetentionPolicy>();
			// One entry per (VirtualMachineSystemId, HostId) pair, even when the same machine is
			// listed under several policy briefs.
			var virtualMachines = new List<SummaryVirtualMachineBrief>();
			// Each entry groups every machine that ends up with the same six retention values.
			var policyUpdates = new List<Contracts.Data.Config.RetentionPolicyUpdate>();

			try
			{
				foreach (var policyBrief in updateRetentionPoliciesRequestBrief.RetentionPolicyBriefs)
				{
					var policy = RetentionMapper.Map(policyBrief);

					// A brief marked both for edit and for unassignment is only unassigned; its
					// machines are then skipped by the continue below.
					if (policyBrief.MarkedForEdit && !policyBrief.MarkedForUnassignment)
						policiesToCreateOrEdit.Add(policy);

					if (policyBrief.MarkedForUnassignment)
					{
						policiesToUnassign.Add(policy);
						continue;
					}

					foreach (var virtualMachine in policyBrief.VirtualMachines)
					{
						string newVirtualMachineId = null;
						// A machine with no id gets a new GUID and a stub only once per system id
						// and host, so repeats of it under later briefs do not create duplicate
						// stubs.
						if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId) && !virtualMachineDeis.Any(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId))
						{
							newVirtualMachineId = Guid.NewGuid().ToString();
							VirtualMachineDei virtualMachineDei = VirtualMachineMapper.GetStub(virtualMachine);
							virtualMachineDei.VirtualMachineId = newVirtualMachineId;
							// The id is written back onto the brief object itself, because the
							// grouping loop later matches briefs to machines by this id.
							virtualMachine.VirtualMachineId = newVirtualMachineId;
							virtualMachineDeis.Add(virtualMachineDei);
						}

						// The first occurrence of a machine becomes its base entry; later
						// occurrences only adjust that base and take its id.
						if (!virtualMachines.Any(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId))
						{
							if (!string.IsNullOrEmpty(newVirtualMachineId) && string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
								virtualMachine.VirtualMachineId = newVirtualMachineId;
							virtualMachines.Add(virtualMachine);
							continue;
						}

						var virtualMachineBase = virtualMachines.First(x => x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && x.HostId == virtualMachine.HostId);

						// When a later occurrence comes from the primary policy, its GFS settings
						// overwrite the base, so the primary policy's archival values win
						// regardless of brief order.
						if (policyBrief.IsPrimary)
						{
							virtualMachineBase.GfsArchivalPolicy = policyBrief.GfsArchivalPolicy;
							virtualMachineBase.GfsArchiveWeekly = policyBrief.GfsArchiveWeekly;
							virtualMachineBase.GfsArchiveMonthly = policyBrief.GfsArchiveMonthly;
							virtualMachineBase.GfsArchiveYearly = policyBrief.GfsArchiveYearly;
						}

						// Gives repeat occurrences the base's id so the case-insensitive id match
						// below finds every brief the machine belongs to.
						if (string.IsNullOrWhiteSpace(virtualMachine.VirtualMachineId))
							virtualMachine.VirtualMachineId = virtualMachineBase.VirtualMachineId;
					}
				}

				foreach (var virtualMachine in virtualMachines)
				{
					// Collects every non-unassigned brief that lists this machine, matching ids
					// without regard to case.
					var backupSetting = updateRetentionPoliciesRequestBrief.RetentionPolicyBriefs.Where(x => !x.MarkedForUnassignment && x.VirtualMachines.Any(y => !string.IsNullOrWhiteSpace(y.VirtualMachineId) && y.VirtualMachineId.Equals(virtualMachine.VirtualMachineId, StringComparison.OrdinalIgnoreCase))).ToList();

					var primaryPolicy = backupSetting.Where(x => x.IsPrimary).FirstOrDefault();
					var secondaryPolicy = backupSetting.Where(x => !x.IsPrimary).FirstOrDefault();

					// Values missing from a policy fall back to the machine's own current
					// settings, e.g. with no secondary brief the machine's SecondaryRetentionDays
					// is kept.
					var primaryRetentionDays = primaryPolicy == null ? virtualMachine.RetentionDays : primaryPolicy.RetentionDays;
					var gfsArchivalPolicy = primaryPolicy == null ? virtualMachine.GfsArchivalPolicy : primaryPolicy.GfsArchivalPolicy;
					var gfsArchiveWeekly = primaryPolicy == null ? virtualMachine.GfsArchiveWeekly : primaryPolicy.GfsArchiveWeekly;
					var gfsArchiveMonthly = primaryPolicy == null ? virtualMachine.GfsArchiveMonthly : primaryPolicy.GfsArchiveMonthly;
					var gfsArchiveYearly = primaryPolicy == null ? virtualMachine.GfsArchiveYearly : primaryPolicy.GfsArchiveYearly;
					var secondaryRetentionDays = secondaryPolicy == null ? virtualMachine.SecondaryRetentionDays : secondaryPolicy.RetentionDays;

					// Machines with identical values share one update: A and B at 30 primary and
					// 90 secondary days with the same GFS values give one update holding both ids,
					// while C at 14 days gets a second update.
					if (!policyUpdates.Any(x => x.RetentionDays == primaryRetentionDays
						&& x.SecondaryRetentionDays == secondaryRetentionDays
						&& (int)x.GfsArchivalPolicy == gfsArchivalPolicy
						&& x.GfsArchiveWeekly == gfsArchiveWeekly
						&& x.GfsArchiveMonthly == gfsArchiveMonthly
						&& x.GfsArchiveYearly == gfsArchiveYearly))
					{
						policyUpdates.Add(new Contracts.Data.Config.RetentionPolicyUpdate
						{
							VirtualMachineDbIds = new List<string>() { virtualMachine.VirtualMachineId },
							RetentionDays = primaryRetentionDays,
							SecondaryRetentionDays = secondaryRetentionDays,
							GfsArchivalPolicy = (Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy)gfsArchivalPolicy,
							GfsArchiveWeekly = gfsArchiveWeekly,
							GfsArchiveMonthly = gfsArchiveMonthly,
							GfsArchiveYearly = gfsArchiveYearly
						});
					}
					else
					{
						// Adds the id to each update with equal values; the check above ensures at
						// least one matches.
						foreach (var policyUpdate in policyUpdates)
						{
							if (policyUpdate.RetentionDays == primaryRetentionDays
						&& policyUpdate.SecondaryRetentionDays == secondaryRetentionDays
						&& (int)policyUpdate.GfsArchivalPolicy == gfsArchivalPolicy
						&& policyUpdate.GfsArchiveWeekly == gfsArchiveWeekly
						&& policyUpdate.GfsArchiveMonthly == gfsArchiveMonthly
						&& policyUpdate.GfsArchiveYearly == gfsArchiveYearly)
							{
								policyUpdate.VirtualMachineDbIds.Add(virtualMachine.VirtualMachineId);
							}
						}
					}
				}

				// Starts as success so that when no stubs are needed the retention update still
				// runs.
				var createConfigResponse = new Contracts.Data.Services.ServiceReturn(ServiceReturnResult.Success, null, null, null);
				Contracts.Data.Services.ServiceReturn updateConfigResponse = null;
				var error = false;

				if (virtualMachineDeis.Any())
				{
					// The grouped updates already hold the new GUIDs, so the stub machines are
					// created before the retention update is sent.
					createConfigResponse = ConfigCreateVirtualMachines(virtualMachineDeis, false, out _);
					if (createConfigResponse.ReturnResult != ServiceReturnResult.Success)
					{
						// The migration error returns at once after logging its first error
						// parameter; any other failure falls through and is caught by the success
						// check below.
						if (createConfigResponse.ReturnMessage.Items.Any(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")))
						{
							success = false;
							this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, $"ALTERR_MIGRATION_001, {createConfigResponse.ReturnResult}, data: {createConfigResponse.ReturnMessage.Items.First(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")).ErrorParameters[0]}");
							return Response.Map(ServiceReturnResult.Error);
						}
					}
				}

				if (createConfigResponse.ReturnResult == ServiceReturnResult.Success)
				{
					updateConfigResponse = this.ConfigUpdateRetentionPolicies(string.Empty, policyUpdates, policiesToCreateOrEdit, policiesToUnassign, SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(updateRetentionPoliciesRequestBrief.SecurityChallengeCredentials), out success, validateEncKey, skipValidation);
				}
				else
					error = true;

				// Reached only when stub creation failed with an error other than the migration
				// code.
				if (error)
				{
					logProvider.Trace("ALTERR_USERINTERFACESERVICE_171", string.Format("{0}, {1}, {2}, {3}", createConfigResponse.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(string.Empty)));

					success = false;
					return Response.Map(ServiceReturnResult.Error);
				}

				// updateConfigResponse is always set here, because error is false only when the
				// update call ran.
				if (updateConfigResponse.ReturnResult != ServiceReturnResult.Success)
				{
					logProvider.Trace("ALTERR_USERINTERFACESERVICE_172", string.Format("{0}, {1}, {2}, {3}", updateConfigResponse.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(string.Empty)));

					success = false;
					return Response.Map(ServiceReturnResult.Error);
				}

				return Response.Map(ServiceReturnResult.Success);

			}
			catch (Exception ex)
			{
				// The exception is traced and also wrapped under ALTERR_AGENTSERVICE_030 in the
				// returned result.
				Tracer.Info(string.Empty, ex, this);
				return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_030", ex));
			}
		}

		public Contracts.Data.Services.ServiceReturn ConfigUpsertResetFlags(IEnumerable<Vmb.SharedContracts.Data.Config.ResetFlag> resetFlags)
		{
			try
			{
				// All flags are written through one unit of work and saved together once the loop
				// ends, so a throw part way through leaves SaveChanges uncalled.
				using (var config = providerFactory.Config.GetConfigUow(false))
				{
					foreach (var resetFlag in resetFlags)
						config.ResetFlags.Upsert(resetFlag);

					config.SaveChanges();
				}

				// Runs only after the unit of work is saved and disposed.
				this.OnConfigurationUpdateTrigger();

				return Response.Map(ServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_037", ex));
			}
		}

		public Contracts.Data.Services.ServiceReturn ConfigUpsertResetParameters(IEnumerable<ResetParametersUiBrief> resetParameters, bool resetPermissionGranted)
		{
			try
			{
				// Agents managing the affected hosts; they receive an immediate configuration sync
				// once the changes are saved.
				var hostBackupAgentIds = new List<string>();
				using (var config = providerFactory.Config.GetConfigUow(false))
				{
					foreach (var item in resetParameters)
					{
						// Find the clusterId
						var host = config.Hosts.GetBase(item.HostId);
						// An unknown host or a host without a cluster is logged and skipped, and
						// the remaining items are still processed and saved.
						if (host == null)
						{
							logProvider.Trace(nameof(ConfigUpsertResetParameters), "Error: [host] is null");
							continue;
						}

						string clusterId = host.ClusterId;
						if (string.IsNullOrEmpty(clusterId))
						{
							logProvider.Trace(nameof(ConfigUpsertResetParameters), "Error: [clusterId] is null or empty");
							continue;
						}

						var clusterVmIdentifier = new Vmb.SharedContracts.Data.Config.ClusterVmIdentifier()
						{ ClusterId = clusterId, VirtualMachineSystemId = item.VirtualMachineSystemId };
						// Hosts with no managing backup agent still get their reset flag updated
						// but add no agent to the sync list.
						if(!string.IsNullOrWhiteSpace(host.ManagedByBackupAgentId))
						{
							hostBackupAgentIds.Add(host.ManagedByBackupAgentId);
						}
						// Reset flags are keyed by cluster and system id, so the host id is used
						// only to find the cluster.
						config.ResetFlags.Update(clusterId, item.VirtualMachineSystemId, item.ResetLocation.Id, item.ResetBackupReason, resetPermissionGranted);
					}

					config.SaveChanges();
				}

				// Immediately config-sync to backup agent in order to make the backup process resets from the correct point.
				configSync.SyncSpecificConfiguration(hostBackupAgentIds.Distinct().ToList());

				// Reached even when every item was skipped; skipped items do not change the
				// result.
				return Response.Map(ServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_038", ex));
			}
		}

		public Contracts.Data.Services.ServiceReturn ConfigUpsertVirtualMachineBackupRetentionSettings(string sessionToken, string virtualMachineDbId, int localRetention, int offsiteRetention)
		{
			try
			{
				// Wraps the single id in a list because the storage call and the offsite update
				// take lists of ids.
				var virtualMachineDbIds = new List<string>() { virtualMachineDbId };
				List<RetentionPolicyUpdate> policyUpdates;
				using (var config = providerFactory.Config.GetConfigUow(false))
				{
					// When the secondary location is immutable, the stored offsite retention wins:
					// with 30 stored and 60 requested, a warning is logged and 30 is saved and
					// sent.
					if (config.VirtualMachines.HasSecondaryAssignedToImmutable(virtualMachineDbId))
					{
						var virtualMachine = config.VirtualMachines.GetVirtualMachine(virtualMachineDbId);

						if (virtualMachine.BackupSettings.SecondaryRetentionDays != offsiteRetention)
						{
							Tracer.Warn($"VM ID {virtualMachineDbId} has a secondary Immutable Location, resetting Secodnary Retention to {virtualMachine.BackupSettings.SecondaryRetentionDays} from {offsiteRetention}", this);
							offsiteRetention = virtualMachine.BackupSettings.SecondaryRetentionDays;
						}
					}
					// GFS archiving is switched off and the weekly, monthly and yearly counts are
					// set to zero.
					config.VirtualMachines.UpsertBackupRetentionSettings(virtualMachineDbIds, localRetention, offsiteRetention, Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy.Disabled, 0, 0, 0);
					// Runs before SaveChanges so the policy it creates is saved in the same commit
					// as the new settings.
					config.RetentionPolicies.CreateMissingRetentionPolicy();
					config.SaveChanges();

					// Built inside the unit of work so it carries the offsite value after the
					// immutable adjustment.
					policyUpdates = new List<RetentionPolicyUpdate>()
						{
							new RetentionPolicyUpdate()
							{
								VirtualMachineDbIds = virtualMachineDbIds,
								RetentionDays = localRetention,
								SecondaryRetentionDays = offsiteRetention,
								GfsArchivalPolicy = Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy.Disabled
							}
						};

				}

				// Sent only after the local save, with the same values that were stored.
				new OffsiteServerConfigProxyHelper(providerFactory.ProfileFolderProvider, providerFactory.Config, logProvider)
					.SendRetentionPolciesToOffsiteServersAsync(policyUpdates);

				this.OnConfigurationUpdateTrigger();

				return Response.Map(ServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_040", ex));
			}
		}

		/// <summary>
		/// Unlike the single-machine setter there is no immutable-secondary check, so
		/// offsiteRetention is stored as given; GFS counts are still zeroed.
		/// </summary>
		public Contracts.Data.Services.ServiceReturn ConfigUpsertVirtualMachineBackupRetentionSettingsWithGfs(string sessionToken, IEnumerable<string> virtualMachineDbIds, int localRetention, int offsiteRetention, Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy gfsArchivalPolicy)
		{
			try
			{
				// Materialized once so the same list feeds both the storage call and the offsite
				// update.
				var virtualMachineDbIdsList = virtualMachineDbIds.ToList();

				using (var config = providerFactory.Config.GetConfigUow(false))
				{
					config.VirtualMachines.UpsertBackupRetentionSettings(virtualMachineDbIdsList, localRetention, offsiteRetention, gfsArchivalPolicy, 0, 0, 0);
					config.SaveChanges();
				}

				var policyUpdates = new List<RetentionPolicyUpdate>()
				{
					new RetentionPolicyUpdate()
					{
						VirtualMachineDbIds = virtualMachineDbIdsList,
						RetentionDays = localRetention,
						SecondaryRetentionDays = offsiteRetention,
						GfsArchivalPolicy = gfsArchivalPolicy
					}
				};

				new OffsiteServerConfigProxyHelper(providerFactory.ProfileFolderProvider, providerFactory.Config, logProvider)
					.SendRetentionPolciesToOffsiteServersAsync(policyUpdates);

				this.OnConfigurationUpdateTrigger();

				return Response.Map(ServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_040", ex));
			}
		}

		public Contracts.Data.Services.ServiceReturn ConfigUpsertVirtualMachineExcludedDrives(string sessionToken, IEnumerable<string> virtualMachineDbIds, IEnumerable<string> excludedDrives)
		{
			try
			{
				using (var config = providerFactory.Config.GetConfigUow(false))
				{
					// Applies the same excluded drive list to every listed machine in one save.
					config.VirtualMachines.UpsertExcludedDrives(virtualMachineDbIds.ToList(), excludedDrives.ToList());
					config.SaveChanges();
				}

				this.OnConfigurationUpdateTrigger();

				return Response.Map(ServiceReturnResult.Success);
			}
			catch (Exception ex)
			{
				return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_041", ex));
			}
		}

		// determines if a VM assigned to more secondary locations than allowed
		private bool VmOffsiteLocationLimitExceeded(Dictionary<string, List<string>> offsitePools, List<string> deletedPools, Dictionary<string, List<string>> unassignVmsFromOffsitePools, out IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocationPool> secondaryPools)
		{
			try
			{
				IEnumerable<Vmb.SharedContracts.Data.Config.VirtualMachineBase> virtualMachines;
				List<VirtualMachineOffsiteLocationPool> vmSecondaryLocationsList;
				OffsiteCopySetting offsiteCopySetting;
				// Reads everything up front and closes the unit of work, so the per-machine
				// counting below does no further config reads.
				using (var config = providerFactory.Config.GetConfigUow(true))
				{
					// get all secondary pools
					secondaryPools = config.BackupLocationPools.Get(false);
					offsiteCopySetting = config.OffsiteCopySettings.Get();
					virtualMachines = config.VirtualMachines.GetVirtualMachinesBase();
					vmSecondaryLocationsList = config.VirtualMachineOffsiteLocationPools.Get();
				}

				int offasiteLimit;
				// With multiple locations disabled the limit is one; with them enabled it is
				// MaximumLocationsAllowed, e.g. 3 lets a machine have three offsite locations and
				// rejects a fourth.
				if (offsiteCopySetting.MultipleLocationsEnabled)
				{
					offasiteLimit = offsiteCopySetting.MaximumLocationsAllowed;
				}
				else
				{
					offasiteLimit = 1;  // 1 secondary= one offsite location
				}

				foreach (var virtualMachine in virtualMachines)
				{
					// Counts what each machine would have after the requested pool assignments,
					// deleted pools and unassignments, not only what is stored now.
					var offsiteAssignments = CalculateOffsiteAssignments(virtualMachine, offsitePools, deletedPools, unassignVmsFromOffsitePools, vmSecondaryLocationsList, secondaryPools);

					// should not have more than offsite limit
					if (offsiteAssignments.VmOffsiteLocationCount > offasiteLimit)
					{
						return false;
					}

					// cdp cannot have more than one secondary
					if (offsiteAssignments.VmWormImmutableOffsiteLocationCount > 1)
					{
						logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, $"Virtual Machine {virtualMachine.ID} is set to {offsiteAssignments.VmWormImmutableOffsiteLocationCount} we only accept 1");
						return false;
					}
				}
				// did not exceed limit;
				return true;
			}
			catch (Exception ex)
			{
				// Logs and rethrows, so callers must handle the failure themselves instead of
				// getting a boolean.
				logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Failed while determining if limits for offsite assignment to offsite locations is exceeded.", ex);
				throw;
			}
		}
	}
}
