/*
 * Serves the virtual machine endpoints of the REST API: reading a VM's schedules paired with
 * sandbox restore settings, listing its backup locations, updating retention settings, toggling
 * application consistency for one VM or many, and adding a discovered VM to configuration. Every
 * endpoint follows the same shape: create the response, call the agent service, and map a success
 * or a coded failure onto the response with ResponseMapper. Exceptions are never rethrown. They
 * are traced and mapped onto the same response, and an AuthenticationException gets its own error
 * code, separate from the generic one. The methods share no state beyond agentService, so they can
 * be called in any order.
 */
using Castle.Core.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Web.Http;
using System.Web.Http.Description;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Newtonsoft.Json;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Services.Agent.Worker.Controllers
{
	/// <summary>
	/// AAO Controller for REST API to enable third-party web interfaces to extend UI
	/// </summary>
	public partial class RestController : BaseController
	{
		#region vms

		/// <summary>
		/// Get schedules governing a specific VM
		/// </summary>
		/// <param name="sessionToken">Authenticated session token</param>
		/// <param name="lannotoVirtualMachineRef">AAO Virtual Machine Reference</param>
		/// <returns>Paired VM schedule-sandbox restore setting</returns>
		[Route("vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}")]
		[HttpGet]
		[JsonWebToken(true)]
		public SchedulesResponse GetVirtualMachineSchedules(string sessionToken, string lannotoVirtualMachineRef)
		{
			// Created before the try block so that both catch blocks can map their failure onto
			// the same instance that the normal path would return.
			SchedulesResponse response = new SchedulesResponse();

			try
			{
				List<Lannoto.Contracts.Dto.Rest.BackupSchedule> backupSchedules = new List<Lannoto.Contracts.Dto.Rest.BackupSchedule>();
				IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule> schedules;
				IEnumerable<Lannoto.Contracts.Data.Config.SandboxRestoreSetting> sandboxRestoreSettings;
				// Both lookups run before either result is checked. The schedules are used only
				// when both calls return OK, and a failure in either one gives the same code.
				ServiceReturn configResult = this.agentService.ConfigGetVirtualMachineSchedules(sessionToken, lannotoVirtualMachineRef, out schedules);
				ServiceReturn sandboxRestoreSettingsResult = this.agentService.ConfigGetVirtualMachineSandboxRestoreSettings(sessionToken, lannotoVirtualMachineRef, out sandboxRestoreSettings);

				if (configResult.ReturnResult == ServiceReturnResult.OK && sandboxRestoreSettingsResult.ReturnResult == ServiceReturnResult.OK)
				{
					foreach (Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule schedule in schedules)
					{
						// Backup schedules are mapped with no sandbox setting. Other schedules are
						// kept only when their sub-operation is Sandbox, and any other kind is
						// dropped from the response.
						if (schedule.PrimaryJobType.OperationType == JobOperationType.Backup)
						{
							backupSchedules.Add(ScheduleMapper.ToDTOBackupSchedule(schedule, null));
						}
						else if (schedule.PrimaryJobType.SubOperationType == JobSubOperationType.Sandbox)
						{
							// Pairs the schedule with its sandbox setting by schedule ID, ignoring
							// case. When nothing matches, FirstOrDefault yields null and the
							// mapper receives null, just as it does for a backup schedule.
							Lannoto.Contracts.Data.Config.SandboxRestoreSetting sandbox = sandboxRestoreSettings.FirstOrDefault(x => x.BackupSchedule.ID.Equals(schedule.ID, StringComparison.OrdinalIgnoreCase));
							backupSchedules.Add(ScheduleMapper.ToDTOBackupSchedule(schedule, sandbox));
						}
					}

					response.BackupSchedules = backupSchedules;

					ResponseMapper.MapSuccess(response);

					return response;
				}
				else
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_020");

					return response;
				}
			}
			catch (AuthenticationException tokenEx)
			{
				// The service reports token problems as AuthenticationException, so they map to a
				// code distinct from the one for other exceptions.
				Tracer.Error("Call failed", tokenEx, this, nameof(this.GetVirtualMachineSchedules));

				ResponseMapper.MapFail(response, "ALTERR_REST_063", tokenEx);

				return response;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(this.GetVirtualMachineSchedules));

				ResponseMapper.MapFail(response, "ALTERR_REST_021", ex);

				return response;
			}
		}

		/// <summary>
		/// Get VM Backup Locations
		/// </summary>
		/// <param name="sessionToken">Authenticated session token</param>
		/// <param name="lannotoVirtualMachineRef">AAO Virtual Machine Reference</param>
		/// <param name="includeBackupLocations">Include Locations</param>
		/// <param name="includeOffsiteLocations">Include Offsite Locations</param>
		/// <returns>Backup Locations</returns>
		[Route("vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{includeBackupLocations?}/{includeOffsiteLocations?}")]
		[HttpGet]
		[JsonWebToken(true)]
		[ResponseType((typeof(BackupLocationsResponse)))]
		public BackupLocationsResponse GetVirtualMachineBackupLocations(string sessionToken, string lannotoVirtualMachineRef, string includeBackupLocations = "true", string includeOffsiteLocations = "true")
		{
			BackupLocationsResponse response = new BackupLocationsResponse();

			try
			{
				// Both query segments are optional strings that default to "true", so omitting
				// them includes both primary and offsite locations.
				bool includePrimaryLocations = Utilities.ConvertUriStringToBoolean(includeBackupLocations);
				bool includeSecondaryLocations = Utilities.ConvertUriStringToBoolean(includeOffsiteLocations);

				List<Lannoto.Contracts.Dto.Rest.BackupLocation> backupLocationsList = new List<Lannoto.Contracts.Dto.Rest.BackupLocation>();
				List<VirtualMachine> vms = new List<VirtualMachine>();
				// Passes a one-element list and receives the result through the out parameter,
				// which replaces the empty list assigned above.
				ServiceReturn configResult = this.agentService.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out vms);

				if (configResult.ReturnResult == ServiceReturnResult.OK && vms != null)
				{
					// Only a null list is guarded against. An empty list makes First throw, and
					// the generic catch then maps it to ALTERR_REST_023.
					VirtualMachine vm = vms.First();

					// Add Primary
					if (includePrimaryLocations && vm.PrimaryRepositoryPool != null)
					{
						foreach (var backupLocation in vm.PrimaryRepositoryPool.BackupLocations)
						{
							// Primary locations are added with the flag true and are not checked
							// for duplicates among themselves.
							backupLocationsList.Add(BackupLocationMapper.Map(backupLocation, true));
						}
					}

					// Add Secondary
					if (includeSecondaryLocations && (vm.SecondaryRepositoryPools != null && vm.SecondaryRepositoryPools.Any()))
					{
						foreach (var backupLocationPool in vm.SecondaryRepositoryPools)
						{
							foreach (var location in backupLocationPool.BackupLocations)
							{
								// Skips a secondary location whose ID is already in the list,
								// ignoring case, whether it came from the primary pool or an
								// earlier secondary pool. Example: primary holds A and a secondary
								// pool holds A and B, so the result is A (true) then B (false),
								// and the primary entry wins.
								if (!backupLocationsList.Any(responseBackupLocation => responseBackupLocation.BackupLocationId.Equals(location.ID, StringComparison.OrdinalIgnoreCase)))
								{
									backupLocationsList.Add(BackupLocationMapper.Map(location, false));
								}
							}
						}
					}

					response.BackupLocations = backupLocationsList;

					ResponseMapper.MapSuccess(response);

					return response;
				}
				else
				{
					// Unlike the schedules endpoint, this failure also passes along the service
					// result.
					ResponseMapper.MapFail(response, "ALTERR_REST_022", configResult.ReturnResult);

					return response;
				}
			}
			catch (AuthenticationException tokenEx)
			{
				Tracer.Error("Call failed", tokenEx, this, nameof(this.GetVirtualMachineBackupLocations));

				ResponseMapper.MapFail(response, "ALTERR_REST_064", tokenEx);

				return response;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(this.GetVirtualMachineBackupLocations));

				ResponseMapper.MapFail(response, "ALTERR_REST_023", ex);

				return response;
			}
		}

		/// <summary>
		/// Update A VM's Backup Settings
		/// </summary>
		/// <param name="sessionToken">Authenticated session token</param>
		/// <param name="lannotoVirtualMachineRef">AAO Virtual Machine Reference</param>
		/// <param name="vmBackupSettingsUpdateData">VmBackupSettingsUpdateData</param>
		/// <returns>Base Success or Fail</returns>
		[Route("vms/settings/{sessionToken}/{lannotoVirtualMachineRef}")]
		[HttpPost]
		[JsonWebToken(true)]
		[ResponseType((typeof(BaseResponse)))]
		public BaseResponse SetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef, [FromBody] VmBackupSettingsUpdateData vmBackupSettingsUpdateData)
		{
			var response = new BaseResponse();

			try
			{
				ServiceReturn<bool> configResult = null;

				// Validate the number of days is OK
				if (vmBackupSettingsUpdateData.BackupLocationRetentionPolicyInDays < 0 || vmBackupSettingsUpdateData.OffsiteLocationRetentionPolicyInDays < 0)
				{
					// Rejects negative day counts before anything else runs. Zero is allowed
					// through.
					ResponseMapper.MapFail(response, "ALTERR_REST_135");

					return response;
				}

				bool securityChallengeCredentialsValidated;
				// Only the out flag decides whether to go on; the ServiceReturn of this call is
				// not inspected. This call receives string.Empty where the other calls receive the
				// session token.
				this.agentService.ConfigPreVerifySecurityChallengeCredentials(string.Empty, SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(vmBackupSettingsUpdateData.SecurityChallengeCredentials), out securityChallengeCredentialsValidated);

				if (!securityChallengeCredentialsValidated)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_167");

					return response;
				}

				// Validate VM Exists
				configResult = this.agentService.ConfigVirtualMachineExists(sessionToken, lannotoVirtualMachineRef);

				// A failed existence call and a reply of false both produce ALTERR_REST_083, so
				// callers cannot tell the two cases apart.
				if (configResult.ReturnResult != ServiceReturnResult.OK || !configResult.ReturnData)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_083");

					return response;
				}

				// Validated, Update Settings
				if (configResult.ReturnResult == ServiceReturnResult.OK && this.agentService.ConfigUpsertVirtualMachineBackupRetentionSettings(sessionToken, lannotoVirtualMachineRef, vmBackupSettingsUpdateData.BackupLocationRetentionPolicyInDays, vmBackupSettingsUpdateData.OffsiteLocationRetentionPolicyInDays).ReturnResult == ServiceReturnResult.OK)
				{
					// The earlier check already guarantees that configResult is OK. Reaching this
					// point therefore depends only on the retention upsert returning OK with both
					// day counts.
					ResponseMapper.MapSuccess(response);

					return response;
				}
				else
				{
					// Reached when the retention upsert returns anything other than OK.
					ResponseMapper.MapFail(response, "ALTERR_REST_026");

					return response;
				}
			}
			catch (AuthenticationException tokenEx)
			{
				Tracer.Error("Call failed", tokenEx, this, nameof(this.SetVirtualMachineSettings));

				ResponseMapper.MapFail(response, "ALTERR_REST_065", tokenEx);

				return response;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(this.SetVirtualMachineSettings));

				ResponseMapper.MapFail(response, "ALTERR_REST_027", ex);

				return response;
			}
		}

		/// <summary>
		/// Update a group of VMs application consistent settings
		/// </summary>
		[Route("vms/settings/application-consistent/{sessionToken}/{enabled}")]
		[HttpPost]
		[JsonWebToken(true)]
		[ResponseType((typeof(BaseResponse)))]
		public BaseResponse SetVirtualMachineApplicationConsistentSettingInBulk(string sessionToken, string enabled, [FromBody] List<string> lannotoVirtualMachineRefs)
		{
			BaseResponse response = new BaseResponse();

			try
			{
				// An empty list is rejected before the service is called. A null body throws
				// instead and ends in the generic catch as ALTERR_REST_157.
				if (!lannotoVirtualMachineRefs.Any())
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_156");

					return response;
				}

				bool isEnabled = Utilities.ConvertUriStringToBoolean(enabled);

				// All refs go to the service in a single call, so one status covers the whole
				// batch and no per-VM outcome is reported.
				var result = this.agentService.ConfigUpdateApplicationConsistent(sessionToken, lannotoVirtualMachineRefs, isEnabled);

				if (result.ReturnResult == ServiceReturnResult.OK)
				{
					ResponseMapper.MapSuccess(response);

					return response;
				}
				else
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_157");

					return response;
				}
			}
			catch (AuthenticationException tokenEx)
			{
				Tracer.Error("Call failed", tokenEx, this, nameof(this.SetVirtualMachineApplicationConsistentSettingInBulk));

				// Shares its authentication code with the single-VM settings update above, and its
				// generic catch shares ALTERR_REST_157 with a non-OK service result.
				ResponseMapper.MapFail(response, "ALTERR_REST_065", tokenEx);

				return response;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(this.SetVirtualMachineApplicationConsistentSettingInBulk));

				ResponseMapper.MapFail(response, "ALTERR_REST_157", ex);

				return response;
			}
		}

		/// <summary>
		/// Update a VMs application consistent setting
		/// </summary>
		[Route("vms/settings/application-consistent/{sessionToken}/{lannotoVirtualMachineRef}/{enabled}")]
		[HttpPost]
		[JsonWebToken(true)]
		[ResponseType((typeof(BaseResponse)))]
		public BaseResponse SetVirtualMachineApplicationConsistentSetting(string sessionToken, string lannotoVirtualMachineRef, string enabled)
		{
			BaseResponse response = new BaseResponse();

			try
			{
				bool isEnabled = Utilities.ConvertUriStringToBoolean(enabled);

				ServiceReturn configResult = null;

				List<VirtualMachine> vms = null;

				// The status of this lookup is not checked. Only whether a VM came back decides
				// the path.
				ServiceReturn serviceReturn = this.agentService.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out vms);

				// The null-conditional operator handles a null out list, and FirstOrDefault
				// handles an empty one. Either case leaves vm null and gives ALTERR_REST_152.
				var vm = vms?.FirstOrDefault();

				if (vm != null)
				{
					// Validated, Update Setting
					VirtualMachineBackupSettingsDei dei = VirtualMachineMapper.MapBackupSettingsToDei(vm.BackupSettings);
					// The VM's current backup settings are copied into the Dei and only SkipVss
					// changes, so every other setting is written back as it was read. Example:
					// enabled "true" gives SkipVss false.
					dei.SkipVss = !isEnabled;

					configResult = this.agentService.ConfigUpsertVirtualMachineBackupSettings(new Dictionary<string, VirtualMachineBackupSettingsDei> { { lannotoVirtualMachineRef, dei } }, true);
				}

				if (vm == null)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_152");

					return response;
				}

				// configResult is assigned whenever a VM was found, so at this point this check
				// fails only on a non-OK upsert.
				if (configResult == null || configResult.ReturnResult != ServiceReturnResult.OK)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_153");

					return response;
				}

				ResponseMapper.MapSuccess(response);

				return response;
			}
			catch (AuthenticationException tokenEx)
			{
				Tracer.Error("Call failed", tokenEx, this, nameof(this.SetVirtualMachineApplicationConsistentSetting));

				ResponseMapper.MapFail(response, "ALTERR_REST_155", tokenEx);

				return response;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(this.SetVirtualMachineApplicationConsistentSetting));

				ResponseMapper.MapFail(response, "ALTERR_REST_154", ex);

				return response;
			}
		}

		/// <summary>
		/// Add VM to Lannoto Configuration
		/// </summary>
		/// <param name="sessionToken">Authenticated Session</param>
		/// <param name="hypervisorVirtualMachineUuid">Hypervisor VM UUID</param>
		/// <param name="lannotoHypervisorRef">Lannoto Hypervisor Ref [Optional]</param>
		/// <returns>Reference of the configured VM</returns>
		[Route("vms/enable-configuration/{sessionToken}/{hypervisorVirtualMachineUuid}/{lannotoHypervisorRef?}")]
		[HttpPost]
		[JsonWebToken(true)]
		public SimpleResponse AddVirtualMachineToLannotoConfiguration(string sessionToken, string hypervisorVirtualMachineUuid, string lannotoHypervisorRef = null)
		{
			SimpleResponse response = new SimpleResponse();

			try
			{
				string lannotoVirtualMachineRef = string.Empty;
				string returnString = string.Empty;
				bool vmNotFound = false;
				bool multipleVmsFound = false;
				bool multipleVmsFoundInCluster = false;

				// Without a hypervisor ref, null is passed as the filter. With one, a single
				// identifier pairs the cluster with the UUID. Either way the summaries are
				// filtered again below.
				IEnumerable<VirtualMachineSummary> summaries = this.agentService.GetVirtualMachineSummary(string.IsNullOrEmpty(lannotoHypervisorRef) 
																												? null 
																												: new List<ClusterVmIdentifier> 
																												{ 
																													new ClusterVmIdentifier 
																													{ 
																														ClusterId = lannotoHypervisorRef, 
																														VirtualMachineSystemId = hypervisorVirtualMachineUuid 
																													} 
																												});

				// Get VM from discovery.
				if (summaries != null)
				{
					List<VirtualMachineSummary> virtualMachines;

					if (string.IsNullOrEmpty(lannotoHypervisorRef))
					{
						// Without a hypervisor ref, matching is by system ID alone, ignoring case.
						// More than one match is reported as a duplicate rather than picking one.
						virtualMachines = summaries.ToList().Where(vm => vm.VirtualMachineSystemId.Equals(hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase)).ToList();

						if (virtualMachines.Count > 1)
						{
							Tracer.Warn($"VmSystemId: {hypervisorVirtualMachineUuid} is not unique in VmSummary", this, nameof(this.AddVirtualMachineToLannotoConfiguration));
							multipleVmsFound = true;
						}
					}
					else
					{
						// With a hypervisor ref, a summary must match both the system ID and the
						// cluster ID, ignoring case.
						virtualMachines = summaries.ToList().Where(vm => vm.VirtualMachineSystemId.Equals(hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase)
																			&& vm.ClusterId.Equals(lannotoHypervisorRef, StringComparison.OrdinalIgnoreCase)).ToList();

						if (virtualMachines.Count > 1)
						{
							Tracer.Warn($"VmSystemId: {hypervisorVirtualMachineUuid} is not unique in the Cluster", this, nameof(this.AddVirtualMachineToLannotoConfiguration));
							multipleVmsFoundInCluster = true;
						}
					}

					if (!multipleVmsFound && !multipleVmsFoundInCluster)
					{
						// With no match, summary is null and all three flags stay false, so the
						// method ends with ALTERR_REST_094.
						var summary = virtualMachines.FirstOrDefault();

						if (summary != null)
						{
							// A non-empty VirtualMachineId means the VM is already configured, and
							// that existing ref is returned without creating anything.
							if (!string.IsNullOrEmpty(summary.VirtualMachineId))
							{
								// Exists in discovery & configuration
								lannotoVirtualMachineRef = summary.VirtualMachineId;
							}
							else
							{
								// Exists in discovery but not configuration
								vmNotFound = true;

								// Save to configuration.
								VirtualMachineDei virtualMachine = new VirtualMachineDei()
								{
									VirtualMachineId = Guid.NewGuid().ToString(),
									HostId = summary.HostId,
									VirtualMachineType = VirtualMachineType.StandardVirtualMachine,
									VirtualMachineSystemId = summary.VirtualMachineSystemId,
									VirtualMachineName = summary.VirtualMachineName
								};

								// Send it
								var configResult = this.agentService.ConfigCreateVirtualMachines(new List<VirtualMachineDei> { virtualMachine }, true, out var newVMs);

								if (configResult.ReturnResult == ServiceReturnResult.OK)
								{
									// The returned ref comes from the key of the created entry,
									// not from the Guid generated above.
									returnString = newVMs.First().Key; // Key here is the new VM reference ID
								}

								// Check if result is migration is required
								if (configResult.ReturnResult != ServiceReturnResult.OK)
								{
									// A migration-required failure returns at once through
									// MapBaseFail, carrying the first error parameter of the
									// matching item. Any other failure leaves returnString empty
									// and falls through to ALTERR_REST_029.
									if (configResult.ReturnMessage.Items.Any(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")))
									{
										return MapBaseFail("ALTERR_MIGRATION_001", configResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, configResult.ReturnMessage.Items.First(a => a.ErrorCode.Equals("ALTERR_MIGRATION_001")).ErrorParameters[0]);
									}
								}
							}
						}
					}
				}

				// An existing configured ref takes precedence, then a newly created one. After
				// that come the duplicate cases, then absence from discovery.
				if (!string.IsNullOrEmpty(lannotoVirtualMachineRef))
				{
					response.Data = lannotoVirtualMachineRef;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				if (!string.IsNullOrEmpty(returnString))
				{
					response.Data = returnString;
					ResponseMapper.MapSuccess(response);
					return response;
				}
				else if (multipleVmsFound)
				{
					Tracer.Error("Multiple VM System IDs found in VM Summary", this, nameof(this.AddVirtualMachineToLannotoConfiguration));
					ResponseMapper.MapFail(response, "ALTERR_REST_028");
					return response;
				}
				else if (multipleVmsFoundInCluster)
				{
					Tracer.Error("Multiple VM System IDs found Cluster in VM Summary", this, nameof(this.AddVirtualMachineToLannotoConfiguration));
					ResponseMapper.MapFail(response, "ALTERR_REST_086");
					return response;
				}
				else if (!vmNotFound)
				{
					// Reached when discovery returned no summaries, or when none matched the UUID
					// (and the cluster, if one was given).
					Tracer.Error("VM not found in discovery", this, nameof(this.AddVirtualMachineToLannotoConfiguration));
					ResponseMapper.MapFail(response, "ALTERR_REST_094");
					return response;
				}

				// Reached only when the VM was found in discovery but its creation did not
				// succeed. Example: one match without a VirtualMachineId, and the create call
				// fails with no migration code.
				ResponseMapper.MapFail(response, "ALTERR_REST_029");
				return response;
			}
			catch (AuthenticationException tokenEx)
			{
				Tracer.Error("Call failed", tokenEx, this, nameof(this.AddVirtualMachineToLannotoConfiguration));

				// The authentication code is distinct from the generic exception code, so token
				// failures can be told apart from failures during discovery or creation.
				ResponseMapper.MapFail(response, "ALTERR_REST_066", tokenEx);

				return response;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(this.AddVirtualMachineToLannotoConfiguration));

				ResponseMapper.MapFail(response, "ALTERR_REST_030", ex);

				return response;
			}
		}

		#endregion
	}
}
