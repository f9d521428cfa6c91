/*
 * Applies an automatic-configuration request to the agent's stored settings and to virtual
 * machines that are not yet configured. ConfigUpdateAutoConfiguration first validates the security
 * challenge and then saves the whole settings object as JSON in a global value. After that it
 * reconciles, in order, the default primary and offsite backup location pools, the default backup
 * schedules, the default primary and offsite retention policies, and finally the per-VM VSS, CDP,
 * ISO, CBT, encryption and dedup settings. Each stage compares the ids the caller selected with
 * the items currently flagged default, and hands the writes to other Config methods of this
 * partial class. A configuration-update trigger is raised only after every stage finishes without
 * throwing.
 */
using System.Collections.Generic;
using System.Reflection;

using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Lannoto.Common.Encryption;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.PortalModels.SubscriptionApi;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Vmb.SharedContracts.Data.Config;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation {
	public partial class AgentService {
		
		#region Configuration Methods
		/// <summary>
		/// Returns Succeeded with success set to true when all stages complete. Returns
		/// SecurityChallengeFailed when validation fails, and Error wrapping the original exception
		/// for anything thrown inside the try block.
		/// </summary>
		public ServiceReturn ConfigUpdateAutoConfiguration(UpdateAutoConfigSettingsRequestBrief autoconfigSettingsRequestBrief, out bool success) {

			AutoConfigurationSettingsBrief autoconfigSettings = autoconfigSettingsRequestBrief.AutoConfigurationSettingBrief;

			success = false;
			var isOwned = false;
			IEnumerable<BackupLocationPool> poolsPrimary;
			IEnumerable<BackupLocationPool> poolsOffsite;
			IEnumerable<BackupSchedule> schedulesAvailable;
			BackupSchedule schedule;
			List<RetentionPolicy> retentionPolicies = new List<RetentionPolicy>();
			Dictionary<BackupSchedule, List<VirtualMachineBase>> vmAssignments;
			Dictionary<BackupSchedule, List<VirtualMachineBase>> scheduleVmAssignments;
			// The credentials are converted before the try block, so an exception here reaches the
			// caller directly instead of becoming an Error result.
			var securityChallengeCredentials = autoconfigSettingsRequestBrief.SecurityChallengeCredentials.ToSecurityChallengeCredentials();

			try {

				// Selecting any offsite default pool, or enabling encryption, makes the challenge
				// validate with isOwned set to true; otherwise it is validated with false.
				if (autoconfigSettings.SelectedOffsiteDefaultLocationPoolIds.Count > 0 || autoconfigSettings.EncryptionEnabled) {
					isOwned = true;
				}
				if (!securityChallengeProvider.ValidateChallenge(securityChallengeCredentials, isOwned)) {
					logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Verification of the security challenge failed");
					// Returns before anything is stored, so success stays false and no pool,
					// schedule, policy or VM setting is touched.
					return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.SecurityChallengeFailed, new Exception(Lannoto.Resources.Strings.Errors.AgentService_ValidateConfigChallenge_Failed));

				}

				// store global value
				var serialized = JsonConvert.SerializeObject(autoconfigSettings);
				// The settings are saved before any reconciliation, so they stay stored even when
				// a later stage throws and the method returns Error.
				ConfigSetGlobalValue(string.Empty, new Global { Key = Globals.AutoConfigurationValues, Value = serialized }, out success);

				// get list of unconfigured VMs
				var unconfiguredVmsList = providerFactory.VirtualMachineSummaryProvider.GetUnconfigured().ToList();

				// The unconfigured list is narrowed using the new settings. Later stages only
				// check its count and match its entries against the full summary list.
				unconfiguredVmsList = FilterOutAutoConfigVms(unconfiguredVmsList, autoconfigSettings);

				// handle vms backup targets
				ConfigGetBackupLocationPools(out poolsPrimary, true, false);
				// The second argument is true for the primary list and false for the offsite list.
				// The two lists are then reconciled independently.
				ConfigGetBackupLocationPools(out poolsOffsite, false, false);
				// new vm present or existing vm removed?
				var isVmRemoved = autoconfigSettings.VmsAssignMethodSelected == 2;
				// The flag set above is true only when VmsAssignMethodSelected is 2, and it gates
				// most VM assignment below. When no primary pools exist, nothing is toggled even
				// if ids were selected.
				if (poolsPrimary.Count() > 0) {
					var poolsPrimaryList = poolsPrimary.ToList();
					var defaultPrimaryPools = poolsPrimaryList.Where(x => x.IsDefault).ToList();
					if (defaultPrimaryPools.Count() > 0) {

						// Example: current defaults {A, B} and selected {B, C}. C lands in
						// poolsToRemove, A in poolsToSimplyRemoveAsDefault, and B in
						// poolsToAddAsDefault.
						var poolsToRemove = autoconfigSettings.SelectedPrimaryDefaultLocationPoolIds.Where(c => !defaultPrimaryPools.Any(o => o.ID == c)).ToList();
						var poolsToSimplyRemoveAsDefault = defaultPrimaryPools.Where(o => !autoconfigSettings.SelectedPrimaryDefaultLocationPoolIds.Any(n => n == o.ID)).ToList();
						var poolsToAddAsDefault = defaultPrimaryPools.Where(o => autoconfigSettings.SelectedPrimaryDefaultLocationPoolIds.Any(n => n == o.ID)).ToList();

						if (poolsToSimplyRemoveAsDefault.Count > 0) {
							foreach (var p in poolsToSimplyRemoveAsDefault) {
								// Pools that stop being default are toggled with no settings
								// object and false as the third argument. Every primary-pool
								// toggle passes true as the second argument.
								ConfigToggleDefaultBackupLocationPool(p.ID, true, false, true, null, true);
							}
						}

						if (poolsToRemove.Count > 0) {
							foreach (var p in poolsToRemove) {
								// Selected ids that are not yet default are toggled together with
								// the settings object, so the callee receives the
								// auto-configuration values.
								ConfigToggleDefaultBackupLocationPool(p, true, true, true, autoconfigSettings, true);
							}
						}

						// Pools that stay default are toggled again only when assign method 2 is
						// chosen and unconfigured VMs remain after filtering.
						if (poolsToAddAsDefault.Count > 0 && isVmRemoved && unconfiguredVmsList.Count > 0) {
							foreach (var p in poolsToAddAsDefault) {
								ConfigToggleDefaultBackupLocationPool(p.ID, true, true, true, autoconfigSettings, true);
							}
						}

					} else if (defaultPrimaryPools.Count == 0 && autoconfigSettings.SelectedPrimaryDefaultLocationPoolIds.Count > 0) {
						// When no pool is default yet, every selected id is toggled with the
						// settings. An empty selection leaves the pools untouched.
						foreach (var id in autoconfigSettings.SelectedPrimaryDefaultLocationPoolIds) {
							ConfigToggleDefaultBackupLocationPool(id, true, true, true, autoconfigSettings, true);
						}
					}
				}
				// The offsite block follows the primary one but passes false as the second
				// argument. Its simple-removal call also passes false as the fourth argument,
				// where the primary call passes true.
				if (poolsOffsite.Count() > 0) {
					var poolsOffsiteList = poolsOffsite.ToList();
					var defaultOffsitePools = poolsOffsiteList.Where(x => x.IsDefault).ToList();
					if (defaultOffsitePools.Count() > 0) {

						var poolsToRemove = autoconfigSettings.SelectedOffsiteDefaultLocationPoolIds.Where(c => !defaultOffsitePools.Any(o => o.ID == c)).ToList();
						var poolsToSimplyRemoveAsDefault = defaultOffsitePools.Where(o => !autoconfigSettings.SelectedOffsiteDefaultLocationPoolIds.Any(n => n == o.ID)).ToList();
						var poolsToAddAsDefault = defaultOffsitePools.Where(o => autoconfigSettings.SelectedOffsiteDefaultLocationPoolIds.Any(n => n == o.ID)).ToList();

						if (poolsToSimplyRemoveAsDefault.Count > 0) {
							foreach (var p in poolsToSimplyRemoveAsDefault) {
								ConfigToggleDefaultBackupLocationPool(p.ID, false, false, false, null, true);
							}
						}

						if (poolsToRemove.Count > 0) {
							foreach (var p in poolsToRemove) {
								ConfigToggleDefaultBackupLocationPool(p, false, true, true, autoconfigSettings, true);
							}
						}

						if (poolsToAddAsDefault.Count > 0 && isVmRemoved && unconfiguredVmsList.Count > 0) {
							foreach (var p in poolsToAddAsDefault) {
								ConfigToggleDefaultBackupLocationPool(p.ID, false, true, true, autoconfigSettings, true);
							}
						}

					} else if (defaultOffsitePools.Count == 0 && autoconfigSettings.SelectedOffsiteDefaultLocationPoolIds.Count > 0) {
						foreach (var id in autoconfigSettings.SelectedOffsiteDefaultLocationPoolIds) {
							ConfigToggleDefaultBackupLocationPool(id, false, true, true, autoconfigSettings, true);
						}
					}
				}

				// now, gather virtual machine information for backup schedules, retention policies and settings needed
				var vmsList = new List<VirtualMachineSummary>();
				// The full summary list is used both to resolve VM ids and, later, to look up each
				// VM's host type.
				vmsList = providerFactory.VirtualMachineSummaryProvider.Get().ToList();

				// existing vm Ids only if present, to continue and check/apply to potential, new vms existing on the host already
				List<string> uncofiguredVmsIds = new List<string>();
                if (vmsList.Count > 0 && unconfiguredVmsList.Count > 0) {
					// Example: an unconfigured entry with system id X on host H in cluster C
					// matches the summary with the same three values, and that summary's
					// VirtualMachineId is collected. Unconfigured entries with no matching summary
					// contribute nothing.
					uncofiguredVmsIds = vmsList.Where(x => unconfiguredVmsList.Any(c => c.VirtualMachineSystemId == x.VirtualMachineSystemId && c.HostId == x.HostId && c.ClusterId == x.ClusterId)).Select(c => c.VirtualMachineId).ToList();
				}
				// now handle the schedule and check if default matches the picked one
				// in case of change or present - apply changes.
				ConfigGetSchedules(string.Empty, true, JobOperationType.Backup, out schedulesAvailable, out vmAssignments, true);
				var defaultSchedules = schedulesAvailable.Where(x => x.IsDefault).ToList();
				if (defaultSchedules.Any()) {
					// Schedules use the same three-way split as pools: selected but not yet
					// default, default but unselected, and default and still selected.
					var schedulesIdsToRemoveDefaut = autoconfigSettings.SelectedDefaultScheduleIds.Where(c => !defaultSchedules.Any(o => o.ID == c)).ToList();
					var schedulesToSimplyRemoveAsDefault = defaultSchedules.Where(o => !autoconfigSettings.SelectedDefaultScheduleIds.Any(n => n == o.ID)).ToList();
					var schedulesToAddAsDefault = defaultSchedules.Where(o => autoconfigSettings.SelectedDefaultScheduleIds.Any(n => n == o.ID)).ToList();

					// add new schedule / new selection of schedule
					if (schedulesIdsToRemoveDefaut.Any()) {
						// Each newly selected schedule is reloaded by id, flagged default, and
						// saved in one batch.
						var schedulesUpdate = new List<BackupSchedule>();
						foreach (var vm in schedulesIdsToRemoveDefaut) {
							ConfigGetBackupSchedule(string.Empty, vm, out schedule, out scheduleVmAssignments, false);
							schedule.IsDefault = true;
							schedulesUpdate.Add(schedule);
						}
						ConfigUpdateBackupSchedules(string.Empty, schedulesUpdate, out success, true);
						// if present assign existing vms if present
						if (uncofiguredVmsIds.Count > 0) {
							// create u/ vms list for each schedule
							var schedulesForUpdate = new Dictionary<string, List<string>>();
							// Unlike the other assignment branches, this one does not require
							// assign method 2. Every newly default schedule receives all matched
							// unconfigured VM ids whenever there are any.
							foreach (var id in schedulesIdsToRemoveDefaut) {
								schedulesForUpdate.Add(id, new List<string>(uncofiguredVmsIds));
							}
							ConfigUpsertVirtualMachinesBackupSchedules(string.Empty, schedulesForUpdate, new List<string>(), new Dictionary<string, List<string>>(), true);

						}
                    }

					// remove untick/unchecked as default
					if (schedulesToSimplyRemoveAsDefault.Any()) {
						// The schedule objects from the earlier listing are switched to
						// non-default in place and saved in one batch.
						var schedulesUpdate = new List<BackupSchedule>();
						foreach (var sch in schedulesToSimplyRemoveAsDefault) {
							sch.IsDefault = false;
							schedulesUpdate.Add(sch);
						}
						ConfigUpdateBackupSchedules(string.Empty, schedulesUpdate, out success, true);
					}

					// assign unconfigured vms to the default schedules that stay selected
					if (schedulesToAddAsDefault.Count > 0 & isVmRemoved && uncofiguredVmsIds.Count > 0) {
						// Runs only with assign method 2 and at least one matched unconfigured VM.
						// Each schedule that stays default is given every matched VM id.
						var schedulesUpdate = new Dictionary<string, List<string>>();
						foreach (var sch in schedulesToAddAsDefault) {
							schedulesUpdate.Add(sch.ID, new List<string>(uncofiguredVmsIds));
							ConfigUpsertVirtualMachinesBackupSchedules(string.Empty, schedulesUpdate, new List<string>(), new Dictionary<string, List<string>>(), true);
						}


					}

				} else if (!defaultSchedules.Any() && autoconfigSettings.SelectedDefaultScheduleIds.Any()) {
					// create brand new default schedule and/or many schedules if checked
					var schedulesUpdate = new List<BackupSchedule>();
					// No schedule is default yet, so every selected id is loaded, flagged default
					// and saved together.
					foreach (var vm in autoconfigSettings.SelectedDefaultScheduleIds) {
						ConfigGetBackupSchedule(string.Empty, vm, out schedule, out scheduleVmAssignments, false);
						schedule.IsDefault = true;
						schedulesUpdate.Add(schedule);
					}
					ConfigUpdateBackupSchedules(string.Empty, schedulesUpdate, out success, true);
					// if present assign existing vms if present
					if (uncofiguredVmsIds.Count > 0 && autoconfigSettings.SelectedDefaultScheduleIds.Count > 0 && isVmRemoved) {
						// create u/ vms list for each schedule
						var schedulesForUpdate = new Dictionary<string, List<string>>();
						// In this branch the VM assignment also requires assign method 2.
						foreach (var id in autoconfigSettings.SelectedDefaultScheduleIds) {
							schedulesForUpdate.Add(id, new List<string>(uncofiguredVmsIds));
						}
						ConfigUpsertVirtualMachinesBackupSchedules(string.Empty, schedulesForUpdate, new List<string>(), new Dictionary<string, List<string>>(), true);
					}
				}

				// handle rentention policies
				ConfigGetAllAvailableRetentionPolicies(string.Empty, out retentionPolicies);
				// With no retention policies at all, this whole stage is skipped.
				if (retentionPolicies.Any()) {
					// Each side takes the first policy that is flagged default. When that is null,
					// the side is skipped even if ids were selected.
					var primaryDefault = retentionPolicies.Where(x => x.IsPrimary && x.IsDefault).FirstOrDefault();
					var offsiteDefault = retentionPolicies.Where(x => !x.IsPrimary && x.IsDefault).FirstOrDefault();

					if (primaryDefault != null && autoconfigSettings.SelectedPrimaryDefaultRetentionPolicyIds.Any()) {
						if (!autoconfigSettings.SelectedPrimaryDefaultRetentionPolicyIds.Contains(primaryDefault.Id)) {
							// The demotion and the promotion go through one unit of work and are
							// committed by a single SaveChanges at the end.
							using (var primaryDefaultRetentionPolicyCfgUow = providerFactory.Config.GetConfigUow()) {

								primaryDefault.IsDefault = false;
								primaryDefaultRetentionPolicyCfgUow.RetentionPolicies.UpdateRetentionPolicy(primaryDefault);
								// The promoted policy is the first policy, in retentionPolicies
								// order, whose id is selected. First throws when none matches, so
								// SaveChanges is never reached and the method returns Error.
								var pAvailable = retentionPolicies.Where(x => autoconfigSettings.SelectedPrimaryDefaultRetentionPolicyIds.Contains(x.Id)).First();
								if (pAvailable != null) {
									pAvailable.IsDefault = true;
									primaryDefaultRetentionPolicyCfgUow.RetentionPolicies.UpdateRetentionPolicy(pAvailable);
								}
								primaryDefaultRetentionPolicyCfgUow.SaveChanges();
							}
						}
						// This assignment runs whether or not the default policy changed above.
						if (isVmRemoved && autoconfigSettings.SelectedPrimaryDefaultRetentionPolicyIds.Count > 0 && uncofiguredVmsIds.Count > 0) {
							var retentionReqBriefPrimary = new UpdateRetentionPoliciesRequestBrief();
							retentionReqBriefPrimary.SecurityChallengeCredentials = autoconfigSettingsRequestBrief.SecurityChallengeCredentials;
							var retentionBriefs = new List<RetentionPolicyBrief>();

							// Only the first selected id is used here, so any further selected
							// policies receive no VMs.
							var availableRetention = retentionPolicies.Where(x => x.Id == autoconfigSettings.SelectedPrimaryDefaultRetentionPolicyIds.FirstOrDefault()).FirstOrDefault();
							if (availableRetention != null) {
								var mappedRetentionBrief = RetentionMapper.Map(availableRetention);
								var summaryVirtualMachineList = new List<SummaryVirtualMachineBrief>();
								// VM details are fetched again through GetVirtualMachineSummary,
								// filtered to the matched ids, and mapped into briefs attached to
								// the policy brief.
								var vmDetails = GetVirtualMachineSummary().Where(x => uncofiguredVmsIds.Contains(x.VirtualMachineId)).ToList();
								if (vmDetails != null) {
									foreach (var vm in vmDetails) {
										var summaryVm = VirtualMachineSummaryMapper.MapVirtualMachine(vm);
										summaryVirtualMachineList.Add(summaryVm);
									}
								}
								if (summaryVirtualMachineList.Count > 0) {
									mappedRetentionBrief.VirtualMachines.AddRange(summaryVirtualMachineList);
								}
								// When no policy has the first selected id, the request is still
								// sent but carries no policy briefs.
								retentionReqBriefPrimary.RetentionPolicyBriefs.Add(mappedRetentionBrief);
							}

							// The request reuses the caller's challenge credentials. This call
							// overwrites success.
							UpsertRetentionPoliciesAutoConfig(retentionReqBriefPrimary, out success);
						}
					}
					// The offsite side applies the same steps to policies whose IsPrimary is
					// false.
					if (offsiteDefault != null && autoconfigSettings.SelectedOffsiteDefaultRetentionPolicyIds.Any()) {
						if (!autoconfigSettings.SelectedOffsiteDefaultRetentionPolicyIds.Contains(offsiteDefault.Id)) {
							using (var offsiteRetentionPolicyCfgUow = providerFactory.Config.GetConfigUow()) {

								offsiteDefault.IsDefault = false;
								offsiteRetentionPolicyCfgUow.RetentionPolicies.UpdateRetentionPolicy(offsiteDefault);
								var oAvailable = retentionPolicies.Where(x => autoconfigSettings.SelectedOffsiteDefaultRetentionPolicyIds.Contains(x.Id)).First();
								if (oAvailable != null) {
									oAvailable.IsDefault = true;
									offsiteRetentionPolicyCfgUow.RetentionPolicies.UpdateRetentionPolicy(oAvailable);
								}
								offsiteRetentionPolicyCfgUow.SaveChanges();
							}
						}
						if ((isVmRemoved && autoconfigSettings.SelectedOffsiteDefaultRetentionPolicyIds.Count > 0 && uncofiguredVmsIds.Count > 0)) {
							var retentionReqBriefOffsite = new UpdateRetentionPoliciesRequestBrief();
							retentionReqBriefOffsite.SecurityChallengeCredentials = autoconfigSettingsRequestBrief.SecurityChallengeCredentials;
							var retentionBriefs = new List<RetentionPolicyBrief>();
							var availableRetention = retentionPolicies.Where(x => x.Id == autoconfigSettings.SelectedOffsiteDefaultRetentionPolicyIds.FirstOrDefault()).FirstOrDefault();
							if (availableRetention != null) {
								var mappedRetentionBrief = RetentionMapper.Map(availableRetention);
								var summaryVirtualMachineList = new List<SummaryVirtualMachineBrief>();
								var vmDetails = GetVirtualMachineSummary().Where(x => uncofiguredVmsIds.Contains(x.VirtualMachineId)).ToList();
								if (vmDetails != null) {
									foreach (var vm in vmDetails) {
										var summaryVm = VirtualMachineSummaryMapper.MapVirtualMachine(vm);
										summaryVirtualMachineList.Add(summaryVm);
									}
								}
								if (summaryVirtualMachineList.Count > 0) {
									mappedRetentionBrief.VirtualMachines.AddRange(summaryVirtualMachineList);
								}
								retentionReqBriefOffsite.RetentionPolicyBriefs.Add(mappedRetentionBrief);
							}

							UpsertRetentionPoliciesAutoConfig(retentionReqBriefOffsite, out success);
						}
					}

				}
				// handle vss, cdp and cbt/transactional backups

				if (isVmRemoved && uncofiguredVmsIds.Count > 0) {
					// get all available settings for new vms
					List<BackupSettingsBrief> newVmSettings = GetVirtualMachineSummary()
						.Select(VirtualMachineSummaryMapper.MapVmBackupSettings).ToList();
					// Keyed by the VirtualMachineId of each matched unconfigured VM.
					var newSettings = new Dictionary<string, VirtualMachineBackupSettingsDei>();
					foreach (var uncofiguredVM in uncofiguredVmsIds) {
						// The summary comes from the list captured earlier; the settings come from
						// the freshly mapped list.
						var vmDetailsSummary = vmsList.Where(x => x.VirtualMachineId == uncofiguredVM).FirstOrDefault();
						var newVmStettings = newVmSettings.Where(x => x.VirtualMachineId == uncofiguredVM).FirstOrDefault();
						// VMs without a settings entry are skipped and receive no new settings.
						if (newVmStettings != null) {
							// A VM with no summary is treated like a non-VMM host, so the VSS,
							// CDP, ISO and CBT values still apply to it.
							if (vmDetailsSummary == null || (vmDetailsSummary != null && vmDetailsSummary.HostType != HostType.VMM)) {
								// VSS and CDP are not available for SCVMM
								// VSS
								newVmStettings.SkipVss = !autoconfigSettings.VssSettingsEnabled;
								// CDP
								newVmStettings.CdpEnabled = autoconfigSettings.CdpEnabled;
								if (newVmStettings.CdpEnabled) {
									// The numeric selection is cast straight to the enum. When CDP
									// is off, the mapped frequency is left unchanged.
									newVmStettings.CdpFrequency = (CdpMaxFrequency)autoconfigSettings.MaximumFrequencySelected;
								}
								// Example: VssSettingsEnabled true with CdpEnabled true gives
								// SkipVss false, so app consistency is set. With VSS disabled,
								// SkipVss is true and the mapped consistency value is kept.
								if (!newVmStettings.SkipVss && newVmStettings.CdpEnabled) {
									newVmStettings.CdpAppConsistency = (CdpAppConsistency)autoconfigSettings.ApplicationConsistentFrequencySelected;
								}
								// ISO
								newVmStettings.BackupIsos = !autoconfigSettings.ExcludeISO;
								// CBT/transactional backups
								newVmStettings.AutoEnableCbt = autoconfigSettings.UseCBT;
								// Both the automatic CBT enablement and the current CBT flag
								// follow UseCBT.
								newVmStettings.CbtEnabled = autoconfigSettings.UseCBT;
							}
							// Encryption and deduplication are applied on every host type, VMM
							// included.
							newVmStettings.UseEncryption = autoconfigSettings.EncryptionEnabled;
							newVmStettings.DedupEnabled = autoconfigSettings.DeduplicationEnabled;

							var dei = VirtualMachineMapper.MapBackupSettings(newVmStettings);
							// Every new settings object is stamped with the latest backup version
							// format.
							dei.BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat;

							newSettings.Add(uncofiguredVM, dei);
						}
					}
					if (newSettings.Any()) {
						// All settings are written in one batch call, which is skipped when no VM
						// produced settings.
						ConfigUpsertVirtualMachineBackupSettings(newSettings, true);
					}
				}
					// Raised only after all stages; any exception earlier in the method skips it.
					OnConfigurationUpdateTrigger();
				// Forced to true here, overriding a false left by any of the inner calls.
				success = true;
				return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Succeeded);

			}
			catch (Exception ex) {
				// On this path, success keeps whatever value the last inner call wrote before the
				// exception.
				return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception(Lannoto.Resources.Strings.Errors.AgentService_ConfigUpdateAutoConfiguration_Failed, ex));
			}

		}
		#endregion Configuration Methods
	}
}
