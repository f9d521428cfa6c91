/*
 * REST actions for hosts and virtual machines: deleting a host or a cluster's hosts, switching
 * change block tracking (CBT) on a machine, rediscovering machines, removing a machine from the
 * configuration, listing machines, translating between the Lannoto reference and the hypervisor
 * UUID, and reading backup settings. Each action creates its response object, calls the
 * controller's agentService (or, for CBT, a config unit of work), and marks the response success
 * or fail with a fixed error code through ResponseMapper. Exceptions are traced and turned into
 * fail responses rather than rethrown. Most actions give AuthenticationException its own code.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net.Http;
	using System.Security.Authentication;
	using System.Web;
	using System.Web.Http;
	using System.Web.Http.Description;
	using System.Web.Http.Results;

	using Lannoto.Common.Tracing;
	using Lannoto.Constants;
	using Lannoto.Contracts.Data.Rest.Responses;
	using Lannoto.Contracts.Data.Services;
	using Lannoto.Contracts.Dto;
	using Lannoto.Contracts.Mappers.Helpers;
	using Lannoto.Contracts.Mappers.Rest;
	using Lannoto.Services.Agent.Interface;
	using Lannoto.Services.Agent.Worker.Attributes;
	using Lannoto.Vmb.SharedContracts.Data.Config;
	using Lannoto.Contracts.Data.Rest;

	using VirtualMachineIdentificationDetails = Lannoto.Contracts.Dto.Rest.VirtualMachineIdentificationDetails;

	public partial class RestController : BaseController
	{
		/// <summary>
		/// Deletes one standalone host by ID, or every host in a cluster by cluster ID, depending
		/// on isStandaloneHost. Any path that does not end with the delete reporting success
		/// returns ALTERR_REST_149 for a host or ALTERR_REST_150 for a cluster.
		/// </summary>
		[HttpDelete]
		[JsonWebToken(true)]
		[Route("hosts/{sessionToken}/{hostIdOrLannotoHypervisorRef}/{isStandaloneHost}")]
		[ResponseType(typeof(BaseResponse))]
		public BaseResponse DeleteHostOrCluster(string sessionToken, string hostIdOrLannotoHypervisorRef, string isStandaloneHost)
		{
			// The response is created before the try block so every catch can fill and return the
			// same object.
			var baseResponse = new BaseResponse();

			try
			{
				var standaloneHostBool = Utilities.ConvertUriStringToBoolean(isStandaloneHost);

				var operationSuccess = false;

				var entitiesToDelete = new List<Host>();

				// Hosts are loaded without their virtual machines, since only ID and ClusterId are
				// read here.
				ServiceReturn serviceReturn = agentService.ConfigGetHosts(out IEnumerable<Host> hosts, includeVirtualMachines: false);

				// Materialising the list lets Any, SingleOrDefault and Where enumerate one fixed
				// list; a null result stays null.
				hosts = hosts?.ToList();

				// If the lookup fails or returns no hosts, operationSuccess stays false and the
				// fail code is returned.
				if (serviceReturn.ReturnResult == ServiceReturnResult.Success && hosts != null && hosts.Any())
				{
					if (standaloneHostBool)
					{
						// The host ID must match exactly, unlike the case-insensitive cluster
						// match below. If two hosts share the ID, SingleOrDefault throws and the
						// request ends with ALTERR_REST_009.
						var host = hosts.SingleOrDefault(h => h.ID.Equals(hostIdOrLannotoHypervisorRef));

						if (host != null)
						{
							entitiesToDelete.Add(host);
						}
					}
					else
					{
						// Every host whose ClusterId matches, ignoring case, is deleted. An
						// unknown cluster gives an empty list and therefore a fail response.
						entitiesToDelete = hosts.Where(host => host.ClusterId.Equals(hostIdOrLannotoHypervisorRef, StringComparison.OrdinalIgnoreCase)).ToList();
					}

					if (entitiesToDelete.Any())
					{
						// Host IDs and cluster IDs are passed as two sequences built from the same
						// list, so the nth ID pairs with the nth cluster ID.
						agentService.ConfigDeleteHosts(sessionToken, entitiesToDelete.Select(host => host.ID), entitiesToDelete.Select(host => host.ClusterId), out operationSuccess);
					}
				}

				if (!operationSuccess)
				{
					ResponseMapper.MapFail(baseResponse, standaloneHostBool ? "ALTERR_REST_149" : "ALTERR_REST_150", (Exception)null);

					return baseResponse;
				}

				ResponseMapper.MapSuccess(baseResponse);
				return baseResponse;
			}
			catch (AuthenticationException ex)
			{
				// AuthenticationException is caught before the general Exception, as C# requires;
				// it maps to its own code.
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_058", ex);
				return baseResponse;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_009", ex);
				return baseResponse;
			}
		}

		/// <summary>
		/// Sets the CBT flag in one machine's backup settings and saves only those settings.
		/// </summary>
		[HttpPost]
		[JsonWebToken(true)]
		[Route("vms/cbt/{sessionToken}/{lannotoVirtualMachineRef}/{cbtEnabled}")]
		[ResponseType(typeof(BaseResponse))]
		public BaseResponse ToggleVirtualMachineCbt(string sessionToken, string lannotoVirtualMachineRef, string cbtEnabled)
		{
			var baseResponse = new BaseResponse();

			try
			{
				VirtualMachineBase virtualMachineBase;

				// The unit of work is disposed as soon as the machine is read. The loaded object
				// is then changed and saved through agentService, not through this unit of work.
				using (var configUow = config.GetConfigUow(true))
				{
					virtualMachineBase = configUow.VirtualMachines.GetVirtualMachine(lannotoVirtualMachineRef, false, false);
				}

				// Convert.ToBoolean accepts only "true" or "false" in any letter case. Any other
				// text throws FormatException, which ends in ALTERR_REST_185.
				virtualMachineBase.BackupSettings.CbtEnabled = Convert.ToBoolean(cbtEnabled);
				// The upsert dictionary holds a single entry keyed by the machine's ID, so no
				// other machine's settings are touched.
				var serviceReturn = agentService.ConfigUpsertVirtualMachineBackupSettings(new Dictionary<string, Contracts.Data.Config.DatabaseMappings.VirtualMachineBackupSettingsDei> { { virtualMachineBase.ID, VirtualMachineMapper.MapBackupSettingsToDei(virtualMachineBase.BackupSettings) } }, true);
				if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
				{
					// A failed save and an unexpected exception both report ALTERR_REST_185. Only
					// the save path passes the service result.
					ResponseMapper.MapFail(baseResponse, "ALTERR_REST_185", serviceReturn.ReturnResult);
					return baseResponse;
				}

				ResponseMapper.MapSuccess(baseResponse);
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_059", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_185", ex);
			}

			return baseResponse;
		}

		/// <summary>
		/// Reruns machine discovery for one host and reports why it failed when possible.
		/// </summary>
		[HttpPost]
		[JsonWebToken(true)]
		[Route("vms/rediscoverspecific/{sessionToken}/{hostIdOrLannotoHypervisorRef}")]
		[ResponseType(typeof(BaseResponse))]
		public BaseResponse RediscoverHostEnvironmentForSpecificHost(string sessionToken, string hostIdOrLannotoHypervisorRef)
		{
			var baseResponse = new BaseResponse();

			try
			{
				var operationSuccess = false;

				// This default code stays in place when the host is not found, or when discovery
				// returns a result that is neither Success nor Fail.
				var errorCode = "ALTERR_REST_010";

				var serviceReturn = agentService.ConfigGetHostDetailsOnly(hostIdOrLannotoHypervisorRef, out Host host);

				if (serviceReturn.ReturnResult == ServiceReturnResult.Success && host != null)
				{
					// Discovery is limited to this host's ID. Its discovered-machine output is
					// discarded, because only the outcome matters here.
					serviceReturn = agentService.DiscoverAndInsertVirtualMachines(new List<string> { host.ID }, out _, updateVmNamesInConfig: true, isManuallyTriggered: true);

					if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
					{
						operationSuccess = true;
					}

					// On Fail, the first message item's error code is passed on to the caller. An
					// empty item list makes this line throw, which leads to ALTERR_REST_011.
					if (serviceReturn.ReturnResult == ServiceReturnResult.Fail)
					{
						errorCode = serviceReturn.ReturnMessage.Items.FirstOrDefault().ErrorCode;

						// Any agent code beginning with ALTERR_AGENTSERVICE_606 is replaced by the
						// REST code ALTERR_REST_189.
						if (errorCode.StartsWith("ALTERR_AGENTSERVICE_606"))
						{
							errorCode = "ALTERR_REST_189";
						}
					}
				}

				if (operationSuccess)
				{
					ResponseMapper.MapSuccess(baseResponse);
					return baseResponse;
				}

				ResponseMapper.MapFail(baseResponse, errorCode, serviceReturn.ReturnResult);
				return baseResponse;
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_059", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_011", ex);
			}

			return baseResponse;
		}

		/// <summary>
		/// Runs discovery without a host list, unlike the host-specific variant above.
		/// </summary>
		[HttpPost]
		[JsonWebToken(true)]
		[Route("vms/rediscover/{sessionToken}")]
		[ResponseType(typeof(BaseResponse))]
		public BaseResponse RediscoverHostEnvironment(string sessionToken)
		{
			var baseResponse = new BaseResponse();

			try
			{
				var operationSuccess = false;

				ServiceReturn serviceReturn = agentService.DiscoverAndInsertVirtualMachines(null, out _, updateVmNamesInConfig: true, isManuallyTriggered: true);

				if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
				{
					operationSuccess = true;
				}

				if (operationSuccess)
				{
					ResponseMapper.MapSuccess(baseResponse);
					return baseResponse;
				}

				// Every result other than Success returns ALTERR_REST_010 along with that result.
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_010", serviceReturn.ReturnResult);
				return baseResponse;
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_059", ex);
				return baseResponse;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_011", ex);
				return baseResponse;
			}
		}

		/// <summary>
		/// Removes one machine, found by its Lannoto reference, from the configuration.
		/// </summary>
		[HttpDelete]
		[JsonWebToken(true)]
		[Route("vms/{sessionToken}/{lannotoVirtualMachineRef}")]
		[ResponseType(typeof(BaseResponse))]
		public BaseResponse RemoveVirtualMachineFromLannotoConfig(string sessionToken, string lannotoVirtualMachineRef)
		{
			var baseResponse = new BaseResponse();

			try
			{
				var virtualMachineFound = false;
				var virtualMachineDeleted = false;

				List<VirtualMachine> virtualMachinesToRemove = null;

				// The lookup is by the Lannoto reference. Only the first returned machine is
				// considered.
				ServiceReturn serviceReturn = agentService.ConfigGetVirtualMachine(sessionToken, new List<string> { lannotoVirtualMachineRef }, out virtualMachinesToRemove);

				if (serviceReturn.ReturnResult == ServiceReturnResult.Success && virtualMachinesToRemove.Any())
				{
					VirtualMachine virtualMachineToRemove = virtualMachinesToRemove.FirstOrDefault();

					if (virtualMachineToRemove != null)
					{
						virtualMachineFound = true;

						Host hostOfVmToRemove;

						serviceReturn = agentService.ConfigGetHostDetailsOnly(virtualMachineToRemove.HostId, out hostOfVmToRemove);

						if (serviceReturn.ReturnResult == ServiceReturnResult.Success && hostOfVmToRemove != null)
						{
							// The delete is keyed by the hypervisor system ID plus the cluster of
							// the machine's host, not by the Lannoto reference. If the host lookup
							// fails, the machine counts as found but not deleted.
							var clusterVmIdentifiers = new List<ClusterVmIdentifier>
							{
								new ClusterVmIdentifier
								{
									VirtualMachineSystemId = virtualMachineToRemove.VirtualMachineSystemId,
									ClusterId = hostOfVmToRemove.ClusterId
								}
							};

							serviceReturn = agentService.ConfigDeleteVirtualMachine(sessionToken, clusterVmIdentifiers, out bool operationSuccess);

							if (operationSuccess)
							{
								virtualMachineDeleted = true;
							}
						}
					}
				}

				// Checks run in this order: nothing found gives ALTERR_REST_084, and found but not
				// deleted gives ALTERR_REST_080.
				if (!virtualMachineFound)
				{
					ResponseMapper.MapFail(baseResponse, "ALTERR_REST_084", (Exception)null);
					return baseResponse;
				}

				if (!virtualMachineDeleted)
				{
					ResponseMapper.MapFail(baseResponse, "ALTERR_REST_080", (Exception)null);
					return baseResponse;
				}

				// Reached only after a successful delete. ALTERR_REST_013 is returned when the
				// delete set operationSuccess but its ReturnResult is not Success.
				if (serviceReturn.ReturnResult == ServiceReturnResult.Success && virtualMachineDeleted)
				{
					ResponseMapper.MapSuccess(baseResponse);
					return baseResponse;
				}

				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_013", serviceReturn.ReturnResult);
				return baseResponse;
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this);
				// Unlike the other actions, authentication failure here maps to ALTERR_REST_060.
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_060", ex);
				return baseResponse;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_014", ex);
				return baseResponse;
			}
		}

		/// <summary>
		/// Delegates with "false", so unconfigured machines are included.
		/// </summary>
		[HttpGet]
		[JsonWebToken(true)]
		[Route("vms/list/{sessionToken}")]
		public VirtualMachinesResponse GetAllVirtualMachines(string sessionToken)
		{
			return GetVirtualMachines(sessionToken, "false");
		}

		/// <summary>
		/// Lists machine summaries mapped to REST objects. When configuredOnly is true, machines
		/// with Configured false are dropped.
		/// </summary>
		[HttpGet]
		[JsonWebToken(true)]
		[Route("vms/list/{sessionToken}/{configuredOnly}")]
		public VirtualMachinesResponse GetVirtualMachines(string sessionToken, string configuredOnly)
		{
			var baseResponse = new VirtualMachinesResponse();

			try
			{
				var configuredOnlyBool = Utilities.ConvertUriStringToBoolean(configuredOnly);

				// No filter is passed to the summary call; filtering happens here in memory.
				IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> virtualMachineSummaries = agentService.GetVirtualMachineSummary(null);

				if (configuredOnlyBool)
				{
					baseResponse.VirtualMachines =
						virtualMachineSummaries.Where(vm => vm.Configured).Select(s => VirtualMachineMapper.Map(s)).ToList();
				}
				else
				{
					baseResponse.VirtualMachines =
						virtualMachineSummaries.Select(s => VirtualMachineMapper.Map(s)).ToList();
				}

				ResponseMapper.MapSuccess(baseResponse);

				return baseResponse;
			}
			catch (Exception ex)
			{
				// This action has no separate authentication catch, so every exception maps to
				// ALTERR_REST_016.
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_016", ex);
				return baseResponse;
			}
		}

		/// <summary>
		/// Finds the Lannoto identification details for a hypervisor UUID. Several summaries can
		/// share the UUID, so a list is returned.
		/// </summary>
		[HttpGet]
		[JsonWebToken(true)]
		[Route("vms/lannoto-ref/{sessionToken}/{hypervisorVirtualMachineUuid}")]
		public VirtualMachineIdentificationDetailsResponse GetLannotoVirtualMachineRefFromHypervisorVirtualMachineUuid(string sessionToken, string hypervisorVirtualMachineUuid)
		{
			var response = new VirtualMachineIdentificationDetailsResponse();

			try
			{
				var virtualMachinesIdentificationDetails = new List<VirtualMachineIdentificationDetails>();

				var virtualMachineDetailsFound = false;

				// The UUID comparison ignores case, so "ABC" matches "abc".
				foreach (var virtualMachineSummary in agentService.GetVirtualMachineSummary(null).Where(vm => vm.VirtualMachineSystemId.Equals(hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase)).ToList())
				{
					// The loop stops at the first unconfigured match, and later matches are
					// skipped. For matches [configured A, unconfigured B, configured C], only A is
					// returned. If B came first, nothing would be returned.
					if (!virtualMachineSummary.Configured)
					{
						Tracer.Warn($"Hypervisor Virtual Machine UUID: {hypervisorVirtualMachineUuid} is not configured", this);
						break;
					}

					virtualMachineDetailsFound = true;

					virtualMachinesIdentificationDetails.Add(VirtualMachineMapper.MapIdentificationDetails(virtualMachineSummary));
				}

				// Once virtualMachineDetailsFound is true, at least one entry has been added, so
				// the list checks hold as well.
				if (virtualMachineDetailsFound && virtualMachinesIdentificationDetails.Any() && virtualMachinesIdentificationDetails.Count >= 1)
				{
					response.VirtualMachineIdentificationDetails = virtualMachinesIdentificationDetails;

					ResponseMapper.MapSuccess(response);
					return response;
				}

				// ALTERR_REST_090 covers both no matching UUID and an unconfigured first match.
				if (!virtualMachineDetailsFound)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_090", (Exception)null);
					return response;
				}

				ResponseMapper.MapFail(response, "ALTERR_REST_087", (Exception)null);
				return response;
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(response, "ALTERR_REST_088", ex);
				return response;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(response, "ALTERR_REST_089", ex);
				return response;
			}
		}

		/// <summary>
		/// Finds the hypervisor details for a Lannoto reference. At most one summary is returned.
		/// </summary>
		[HttpGet]
		[JsonWebToken(true)]
		[Route("vms/hypervisor-uuid/{sessionToken}/{lannotoVirtualMachineRef}")]
		public VirtualMachineIdentificationDetailsResponse GetHypervisorVirtualMachineUuidFromLannotoVirtualMachineRef(string sessionToken, string lannotoVirtualMachineRef)
		{
			var response = new VirtualMachineIdentificationDetailsResponse();

			try
			{
				// Summaries with an empty or null VirtualMachineId are skipped before the
				// case-insensitive comparison, and only configured machines qualify.
				Contracts.Data.HostManagement.VirtualMachineSummary virtualMachineSummary = agentService.GetVirtualMachineSummary(null).FirstOrDefault(vm => !string.IsNullOrEmpty(vm.VirtualMachineId) && vm.VirtualMachineId.Equals(lannotoVirtualMachineRef, StringComparison.OrdinalIgnoreCase) && vm.Configured);

				if (virtualMachineSummary != null)
				{
					response.VirtualMachineIdentificationDetails = new List<VirtualMachineIdentificationDetails> { VirtualMachineMapper.MapIdentificationDetails(virtualMachineSummary) };

					ResponseMapper.MapSuccess(response);
					return response;
				}

				// ALTERR_REST_091 means no configured summary has that reference.
				ResponseMapper.MapFail(response, "ALTERR_REST_091", (Exception)null);
				return response;
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(response, "ALTERR_REST_092", ex);
				return response;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(response, "ALTERR_REST_093", ex);
				return response;
			}
		}

		/// <summary>
		/// Returns one machine's backup settings, looked up by its Lannoto reference.
		/// </summary>
		[HttpGet]
		[JsonWebToken(true)]
		[Route("vms/settings/{sessionToken}/{lannotoVirtualMachineRef}")]
		public VirtualMachineSettingsResponse GetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef)
		{
			var baseResponse = new VirtualMachineSettingsResponse();

			try
			{
				var virtualMachines = new List<VirtualMachine>();

				// The empty list created above is replaced by the out argument.
				ServiceReturn serviceReturn = agentService.ConfigGetVirtualMachine(sessionToken, new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

				if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
				{
					// Only the first returned machine is used. A successful lookup that returns
					// nothing gives ALTERR_REST_017.
					VirtualMachine virtualMachine = virtualMachines.FirstOrDefault();

					if (virtualMachine == null)
					{
						ResponseMapper.MapFail(baseResponse, "ALTERR_REST_017", (Exception)null);
						return baseResponse;
					}

					// The stored backup settings are converted to the REST settings type before
					// they are placed in the response.
					VmBackupSettingsData vmSettings = VirtualMachineMapper.MapBackupSettings(virtualMachine.BackupSettings);
					baseResponse.VirtualMachineSettings = vmSettings;

					ResponseMapper.MapSuccess(baseResponse);

					return baseResponse;
				}

				// A failed lookup returns ALTERR_REST_018 with the service result, which is kept
				// apart from the not-found case.
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_018", serviceReturn.ReturnResult);
				return baseResponse;
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_062", ex);
				return baseResponse;
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this);
				ResponseMapper.MapFail(baseResponse, "ALTERR_REST_019", ex);
				return baseResponse;
			}
		}
	}
}
