/*
 * Serves Web API endpoints under api/rest that open and close REST sessions and answer restore,
 * datastore and host queries for virtual machines. StartSession checks the credentials and a
 * global config state, registers the connection with the agent service, stores the returned
 * session data in the session provider and hands back its token. Later actions take that token in
 * the route and carry the JsonWebToken attribute. Most actions create their response object before
 * a try block, fill it through ResponseMapper, and turn exceptions into failure codes rather than
 * letting them escape. The restore-version lookup resolves a VM, then its host, then a backup
 * location, then the restore points held there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Providers.ProfileMigration;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

namespace Lannoto.Services.Agent.Worker.Controllers
{
	[RoutePrefix("api/rest")]
	public partial class RestController : BaseController
	{
		#region Constructor and Class Variables

		/// <summary>
		/// Injected collaborators kept for the controller's lifetime; agentService does the
		/// backup-side work, while sessionProvider holds the tokens added by StartSession and
		/// removed by the end-session actions.
		/// </summary>
		private readonly IAgentService agentService;
		private readonly IProductBrandManager productBrandManager;
		private readonly IPasswordSecurity passwordSecurity;
		private readonly ISessionProvider sessionProvider;
		private readonly IConfig config;

		/// <summary>
		/// Being a const, this value is copied into any assembly that reads it at compile time, so
		/// changing it means rebuilding those callers.
		/// </summary>
		public const string ProtocolVersion = "1.0.0.0";
		
		/// <summary>
		/// No argument is checked for null here; a null dependency fails only when an action
		/// dereferences it, and that exception then lands in that action's catch block.
		/// </summary>
		public RestController(
			IAgentService agentService,
			IProductBrandManager productBrandManager,
			IPasswordSecurity passwordSecurity,
			ISessionProvider sessionProvider,
			IConfig config)
		{
			this.agentService = agentService;
			this.productBrandManager = productBrandManager;
			this.passwordSecurity = passwordSecurity;
			this.sessionProvider = sessionProvider;
			this.config = config;
		}

		#endregion
		
		
		/// <summary>
		/// Opens a session via connection data
		/// Takes credentials, logs on via backup service
		/// </summary>
		/// <param name="connection">Connection details which are returned to the requestor</param>
		/// <returns>JWT</returns>
		[Route("sessions/start")]
		[HttpPost]
		[ResponseType(typeof(BaseResponse))]
		public SimpleResponse StartSession([FromBody] ConnectionData connection)
		{
			// Created outside the try so every catch block below can fill and return this same
			// object.
			var response = new SimpleResponse();
			try
			{
				// validate incoming values
				if (string.IsNullOrEmpty(connection.Username) || string.IsNullOrEmpty(connection.Password))
				{
					// A null or empty username or password is rejected before any config or
					// service call. If the request has no body, connection is null, reading
					// Username throws, and the catch block returns ALTERR_REST_004 instead.
					ResponseMapper.MapFail(response, "ALTERR_REST_107");
					return response;
				}
				// The domain is checked separately so a missing domain gets its own failure code.
				if (string.IsNullOrEmpty(connection.Domain))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_108");
					return response;
				}
				
				
				
				var enableRest = false;
				// The unit of work is disposed before any service call, so no config handle stays
				// open during the logon; the true argument is passed as is.
				using (var configUow = config.GetConfigUow(true))
				{
					enableRest = configUow.Globals.GetState("AutoConfigureHostEnvironment");
				}
				
				// When the AutoConfigureHostEnvironment global state is false, no logon is
				// attempted and no session is created.
				if (!enableRest)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_000");
					return response;
				}
				
				// RegisterConnection replaces this instance through its out parameter. Below, only
				// sessionData and the returned status are read.
				var sessionData = new ServiceSessionData();
				string userId, key, token;

				// The literal version string, the null argument and the false flag are passed
				// unchanged; the session is registered with type ServiceSessionType.RestService.
				var result = agentService.RegisterConnection(connection.Domain, connection.Username, connection.Password, "9.0.0.0", null, ServiceSessionType.RestService, false, out sessionData, out key, out userId, out token);
				
				if (result.ReturnResult == ServiceReturnResult.Success)
				{
					// The caller's IP is set before the session data is given to the session
					// provider, so the stored entry already carries it.
					sessionData.IpAddress = GetIp();
					response.Data = sessionData.SessionToken;
					// The token returned to the caller in Data and the one stored here come from
					// the same sessionData object.
					sessionProvider.AddSessionToken(sessionData);
					ResponseMapper.MapSuccess(response);
					return response;
				}
				else if (result.ReturnResult == ServiceReturnResult.FailedAuthentication)
				{
					// Failed authentication gets its own code. Any other non-success status falls
					// through to ALTERR_REST_003, with the service status attached.
					ResponseMapper.MapFail(response, "ALTERR_REST_134", result.ReturnResult);
					return response;

				}
				ResponseMapper.MapFail(response, "ALTERR_REST_003", result.ReturnResult);
				return response;
			}
			catch (Exception e)
			{
				// Any exception, including one from a null body or from the config read, is traced
				// and returned as ALTERR_REST_004 instead of being rethrown.
				Tracer.Error("Call failed",e, this, "StartSession");
				ResponseMapper.MapFail(response, "ALTERR_REST_004", e);
				return response;
			}
		}
		
		/// <summary>
		/// End session for passed sessionToken
		/// </summary>
		/// <param name="sessionToken"></param>
		/// <returns>BaseResponse</returns>
		[Route("sessions/end/{sessionToken}")]
		[HttpPost]
		[JsonWebToken(true)]
		[ResponseType(typeof(BaseResponse))]
		public BaseResponse EndSession(string sessionToken)
		{
			var response = new BaseResponse();
			try
			{
				// The token is removed from the session provider whatever UnregisterConnection
				// reports, so a failed unregister still drops the local entry. Only an exception
				// thrown by UnregisterConnection skips the removal.
				var result = agentService.UnregisterConnection(sessionToken, true);
				sessionProvider.RemoveSessionToken(sessionToken);
				if (result.ReturnResult == ServiceReturnResult.Success)
				{
					ResponseMapper.MapSuccess(response);
					 
					return response;
				}
				
				ResponseMapper.MapFail(response, "ALTERR_REST_005", result.ReturnResult);
				return response;
			}
			catch (System.Security.Authentication.AuthenticationException e)
			{
				Tracer.Error("Call failed", e, this, "EndSession");
				ResponseMapper.MapFail(response, "ALTERR_REST_057", e);
				return response;
			}
			catch (Exception e)
			{
				Tracer.Error("Call failed",e, this, "EndSession");
				ResponseMapper.MapFail(response, "ALTERR_REST_006", e);
				return response;
			}
		}

		
		/// <summary>
		/// Takes no session token and clears every token held by the session provider. agentService
		/// is not called for these sessions; each removed token is only reported back as a
		/// ClosedSession.
		/// </summary>
		[Route("sessions/end")]
		[HttpPost]
		[JsonWebToken(true)]
		[ResponseType(typeof(ClosedSessionsResponse))]
		public ClosedSessionsResponse EndAllOpenSessions()
		{
			var response = new ClosedSessionsResponse();
			try
			{
				// ToList builds the list at once, so any failure in ClearSessions or in the
				// projection is raised inside this try. When no sessions are open, the list is
				// empty and the call still succeeds.
				response.ClosedSessions = sessionProvider.ClearSessions().Select(s => new ClosedSession {SessionToken = s}).ToList();
				ResponseMapper.MapSuccess(response);
				return response;
			}
			catch (Exception e)
			{
				Tracer.Error("Call failed",e, this, "EndAllOpenSessions");
				ResponseMapper.MapFail(response, "ALTERR_REST_007", e);
				return response;
			}
		}
		

		#region Virtual Machine Restore Overview

		/// <summary>
		/// Get available versions for passed location and vm
		/// </summary>
		/// <param name="sessionToken"></param>
		/// <param name="lannotoVirtualMachineRef"></param>
		/// <param name="backupLocationId"></param>
		/// <returns></returns>
		[Route("restore-options/available-versions/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}")]
		[HttpGet]
		[JsonWebToken(true)]
		[ResponseType(typeof(VirtualMachineRestoreDetailsResponse))]
		public VirtualMachineRestoreDetailsResponse GetVirtualMachineRestoreableVersions(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId)
		{
			var restoreOverviewResponse = new VirtualMachineRestoreDetailsResponse();
			try
			{
				BackupLocation selectedBackupLocation = null;
				// unMappedRestoreDetailList receives the REST DTOs built at the end, while
				// mappedRestoreDetailList gathers the service-side records first.
				var unMappedRestoreDetailList = new List<Lannoto.Contracts.Dto.Rest.VirtualMachineRestoreDetails>();
				var mappedRestoreDetailList = new List<Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails>();
				
				// fetch vm
				var vmResult = agentService.ConfigGetVirtualMachine(sessionToken, new List<string>{lannotoVirtualMachineRef}, out var vms);
				// Only the first returned VM is used. A failed or empty lookup skips everything
				// below and leaves selectedBackupLocation null, which produces ALTERR_REST_044.
				if (vmResult.ReturnResult == ServiceReturnResult.Success && vms.Any())
				{
					var vm = vms.First();
					
					// fetch host
					var hostResult = agentService.ConfigGetHostDetailsOnly(vm.HostId, out var hostDetails);
					// The host is looked up by the VM's HostId because the restore identifier
					// needs the host's ClusterId together with the VM's system id.
					if (hostResult.ReturnResult == ServiceReturnResult.Success && hostDetails != null)
					{
						var restoreVmIdentifiersFromConfiguredLocationId = new ClusterVmIdentifier()
						{
							ClusterId = hostDetails.ClusterId,
							VirtualMachineSystemId = vm.VirtualMachineSystemId,
						};
						
						// flag to check if we are querying configured location or not
						bool configuredLocation = true;
						
						// The primary pool is searched first, matching the ID without regard to
						// case, so a request for bl-01 finds a location stored as BL-01. If the
						// pool or its BackupLocations is null, this throws and the general catch
						// returns ALTERR_REST_045.
						selectedBackupLocation = vm.PrimaryRepositoryPool.BackupLocations
							.FirstOrDefault(bl => bl.ID.Equals(backupLocationId, StringComparison.OrdinalIgnoreCase));
						if (selectedBackupLocation == null)
						{
							// Secondary pools are searched in order. The switch case only runs
							// while nothing has been found and the pool has locations, so the
							// first matching secondary location wins and later pools are skipped.
							// A match here clears configuredLocation.
							foreach (var sbl in vm.SecondaryRepositoryPools)
							{
								switch (selectedBackupLocation)
								{
									case null when sbl.BackupLocations != null && sbl.BackupLocations.Any():
										selectedBackupLocation = sbl.BackupLocations.FirstOrDefault(location =>
											location.ID.Equals(backupLocationId, StringComparison.OrdinalIgnoreCase));
										if (selectedBackupLocation != null)
										{
											configuredLocation = false;
										}

										break;
								}
							}
						}
						
						// get available restore points for selected backup location by vm
						if (selectedBackupLocation != null)
						{
							// Both branches make the same service call with a one-element
							// identifier list and apply the same filter; configuredLocation only
							// chooses the block.
							if (configuredLocation)
							{
								var findRestorableVmsFromLocationResult =
									agentService.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(
										selectedBackupLocation,
										new List<ClusterVmIdentifier> {restoreVmIdentifiersFromConfiguredLocationId},
										out var locationVms);
								
								if (findRestorableVmsFromLocationResult.ReturnResult ==
								    ServiceReturnResult.Success && locationVms.Any())
								{
									// A record is kept only when both its cluster id and VM system
									// id are non-empty and equal, ignoring case, to the host's
									// ClusterId and the VM's system id. A record with cluster c1
									// and VM v9 is dropped for a VM v1 on cluster C1.
									foreach (var locationVm in locationVms)
									{
										// Check that the cluster and vm ids are assigned and match those on our vm/host
										if (string.IsNullOrEmpty(locationVm.ClusterId) ||
										    string.IsNullOrEmpty(locationVm.VirtualMachineSystemId) ||
										    string.IsNullOrEmpty(hostDetails.ClusterId) ||
										    string.IsNullOrEmpty(vm.VirtualMachineSystemId) ||
										    !locationVm.ClusterId.Equals(hostDetails.ClusterId,
											    StringComparison.OrdinalIgnoreCase) ||
										    !locationVm.VirtualMachineSystemId.Equals(vm.VirtualMachineSystemId,
											    StringComparison.OrdinalIgnoreCase)) continue;
										// this is the one we are after, bank it
										mappedRestoreDetailList.Add(locationVm);
									}
								}
							}
							else
							{
								// Same single identifier as the configured branch: the host's
								// ClusterId paired with the VM's system id.
								var vmIdentifiers = new List<ClusterVmIdentifier> {restoreVmIdentifiersFromConfiguredLocationId};

								var findRestorableVmsFromLocationResult = agentService
									.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(
										selectedBackupLocation,
										vmIdentifiers,
										out var locationVms);
								
								if (findRestorableVmsFromLocationResult.ReturnResult ==
								    ServiceReturnResult.Success && locationVms.Any())
								{
									// Same matching rule as the primary branch: any empty id on
									// either side, or any mismatch, drops the record.
									foreach (var locationVm in locationVms)
									{
										// Check that the cluster and vm ids are assigned and match those on our vm/host
										if (string.IsNullOrEmpty(locationVm.ClusterId) ||
										    string.IsNullOrEmpty(locationVm.VirtualMachineSystemId) ||
										    string.IsNullOrEmpty(hostDetails.ClusterId) ||
										    string.IsNullOrEmpty(vm.VirtualMachineSystemId) ||
										    !locationVm.ClusterId.Equals(hostDetails.ClusterId,
											    StringComparison.OrdinalIgnoreCase) ||
										    !locationVm.VirtualMachineSystemId.Equals(vm.VirtualMachineSystemId,
											    StringComparison.OrdinalIgnoreCase)) continue;
										// this is the one we are after, bank it
										mappedRestoreDetailList.Add(locationVm);
									}
								}
							}
						}
					}
				}
				
				// a bit of a failsafe
				if (selectedBackupLocation == null)
				{
					// This catches every earlier miss: VM not found, host lookup failed, or the
					// location ID in no pool. A found location with no matching restore points
					// does not reach here; it succeeds with an empty list.
					ResponseMapper.MapFail(restoreOverviewResponse, "ALTERR_REST_044");
					return restoreOverviewResponse;
				}
				
				foreach (var vmr in mappedRestoreDetailList)
				{
					// Each record is mapped with the requested backupLocationId rather than the
					// found location's ID, so the response echoes the caller's casing.
					unMappedRestoreDetailList.Add(VirtualMachineMapper.MapVirtualMachineRestoreDetails(vmr, backupLocationId));
				}
				
				restoreOverviewResponse.VirtualMachineRestoreDetails = unMappedRestoreDetailList;

				ResponseMapper.MapSuccess(restoreOverviewResponse);
				return restoreOverviewResponse;
			}
			catch (System.Security.Authentication.AuthenticationException e)
			{
				Tracer.Error("Call failed", e, this, "GetVirtualMachineRestoreableVersions");
				// Authentication failures get ALTERR_REST_074; any other exception gets
				// ALTERR_REST_045, the same split as the lookup variant below.
				ResponseMapper.MapFail(restoreOverviewResponse, "ALTERR_REST_074", e);
				return restoreOverviewResponse;
			}
			catch (Exception e)
			{
				Tracer.Error("Call failed", e, this, "GetVirtualMachineRestoreableVersions");
				ResponseMapper.MapFail(restoreOverviewResponse, "ALTERR_REST_045", e);
				return restoreOverviewResponse;
			}
		}

		
		/// <summary>
		/// Get available versions for passed vm identifiers from an unconfigured backup location
		/// </summary>
		/// <param name="sessionToken"></param>
		/// <param name="clusterId"></param>
		/// <param name="virtualMachineSystemId"></param>
		/// <param name="backupLocationId"></param>
		/// <param name="isPrimary"></param>
		/// <returns></returns>
		private VirtualMachineRestoreDetailsResponse GetUnconfiguredVirtualMachineRestoreableVersions(string sessionToken, string clusterId, string virtualMachineSystemId, string backupLocationId, bool isPrimary)
		{
			// Takes the cluster and VM ids from the caller instead of resolving a configured VM.
			// The backup location is then resolved by ID through the agent service.
			var restoreOverviewResponse = new VirtualMachineRestoreDetailsResponse();
			try
			{
				BackupLocation selectedBackupLocation = null;
				var unMappedRestoreDetailList = new List<Lannoto.Contracts.Dto.Rest.VirtualMachineRestoreDetails>();
				var unconfiguredVmIdentifier = new ClusterVmIdentifier();
				unconfiguredVmIdentifier.ClusterId = clusterId;
				unconfiguredVmIdentifier.VirtualMachineSystemId = virtualMachineSystemId;
				var mappedRestoreDetailList = new List<Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails>();
				
				
				// get the blid
				var findBlResult = agentService.ConfigGetBackupLocation(sessionToken, backupLocationId, out selectedBackupLocation);
				if (findBlResult.ReturnResult == ServiceReturnResult.Success && selectedBackupLocation != null)
				{
					// fetch available restore points for alternative location
					var findLocationsResult =
						agentService.GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(
							selectedBackupLocation, out var locationVms);
					// Lists every VM found at the location, then applies the same id match as the
					// configured lookup, using the clusterId and virtualMachineSystemId arguments.
					if (findLocationsResult.ReturnResult == ServiceReturnResult.Success && locationVms.Any())
					{
						foreach (var locationVm in locationVms)
						{
							// Check that the cluster and vm ids are assigned and match those on our vm/host
							if (string.IsNullOrEmpty(locationVm.ClusterId) ||
							    string.IsNullOrEmpty(locationVm.VirtualMachineSystemId) ||
							    string.IsNullOrEmpty(clusterId) ||
							    string.IsNullOrEmpty(virtualMachineSystemId) ||
							    !locationVm.ClusterId.Equals(clusterId, StringComparison.OrdinalIgnoreCase) ||
							    !locationVm.VirtualMachineSystemId.Equals(virtualMachineSystemId,
								    StringComparison.OrdinalIgnoreCase)) continue;
							// this is the one we are after, fetch its restorable versions
						
							agentService.GetRestorableVirtualMachinesFromPaths(selectedBackupLocation, out mappedRestoreDetailList);
						}
					}
				}

				// a bit of a failsafe
				if (selectedBackupLocation == null)
				{
					ResponseMapper.MapFail(restoreOverviewResponse, "ALTERR_REST_044");
					return restoreOverviewResponse;
				}
				
				foreach (var vmr in mappedRestoreDetailList)
				{
					// Mapping again uses the caller's backupLocationId for every entry.
					unMappedRestoreDetailList.Add(VirtualMachineMapper.MapVirtualMachineRestoreDetails(vmr, backupLocationId));
				}
				
				restoreOverviewResponse.VirtualMachineRestoreDetails = unMappedRestoreDetailList;

				ResponseMapper.MapSuccess(restoreOverviewResponse);
				return restoreOverviewResponse;
			}
			catch (System.Security.Authentication.AuthenticationException e)
			{
				Tracer.Error("Call failed", e, this, "GetUnconfiguredVirtualMachineRestoreableVersions");
				ResponseMapper.MapFail(restoreOverviewResponse, "ALTERR_REST_074", e);
				return restoreOverviewResponse;
			}
			catch (Exception e)
			{
				Tracer.Error("Call failed", e, this, "GetUnconfiguredVirtualMachineRestoreableVersions");
				ResponseMapper.MapFail(restoreOverviewResponse, "ALTERR_REST_045", e);
				return restoreOverviewResponse;
			}
		}
		#endregion

		#region Restore Options

		/// <summary>
		/// Returns datastores for the host
		/// </summary>
		/// <param name="sessionToken"></param>
		/// <param name="lannotoHostRef"></param>
		/// <returns>Available datastores</returns>
		[Route("restore-options/available-datastores/{sessionToken}/{lannotoHostRef}")]
		[HttpGet]
		[JsonWebToken(true)]
		public DatastoresResponse GetAvailableDatastores(string sessionToken, string lannotoHostRef)
		{
			var dataStoreResponse = new DatastoresResponse();
			try
			{
				List<string> datastores = null;
				ServiceReturn datastoresResult = null;

				
				// The host is looked up by reference alone. A failed lookup or null ReturnData
				// skips straight to the ALTERR_REST_098 failure.
				var hostResult = agentService.ConfigGetHostBase(lannotoHostRef);
				if (hostResult.ReturnResult == ServiceReturnResult.Success && hostResult.ReturnData != null)
				{
					// Only Hyperv and VMWare hosts are queried. Any other type fails with
					// ALTERR_REST_097, carrying the host lookup's status, which is Success at this
					// point.
					if (hostResult.ReturnData.HostType != HostType.Hyperv && hostResult.ReturnData.HostType != HostType.VMWare)
					{
						ResponseMapper.MapFail(dataStoreResponse, "ALTERR_REST_097", hostResult.ReturnResult);
						return dataStoreResponse;
					}
					
					// get datastores for the host
					datastoresResult = agentService.GetHostDatastores(hostResult.ReturnData, out datastores);
					// A successful call that returns no datastores is still treated as a failure.
					if (datastoresResult.ReturnResult == ServiceReturnResult.Success && datastores.Any())
					{
						dataStoreResponse.Datastores = datastores;
						ResponseMapper.MapSuccess(dataStoreResponse);
						return dataStoreResponse;
					}	
				}

				// The reported status comes from the datastore call if it was made, otherwise from
				// the host lookup. If the host lookup fails, its status is sent; if the host is
				// fine but no datastores come back, the datastore call's status is sent.
				ResponseMapper.MapFail(dataStoreResponse, "ALTERR_REST_098", datastoresResult != null ? datastoresResult.ReturnResult : hostResult.ReturnResult);
				return dataStoreResponse;
			}
			catch (System.Security.Authentication.AuthenticationException e)
			{
				Tracer.Error("Call failed", e, this, "GetAvailableDatastores");
				ResponseMapper.MapFail(dataStoreResponse, "ALTERR_REST_099", e);
				return dataStoreResponse;
			}
			catch (Exception e)
			{
				Tracer.Error("Call failed", e, this, "GetAvailableDatastores");
				ResponseMapper.MapFail(dataStoreResponse, "ALTERR_REST_100", e);
				return dataStoreResponse;
			}
		}
		
		/// <summary>
		/// Returns available hosts for restore based on what has been passed
		/// userid should be available given we are using JWT tokens
		/// </summary>
		/// <param name="sessionToken"></param>
		/// <param name="platformType"></param>
		/// <returns>List of available hosts</returns>
		[Route("restore-options/available-hosts/{sessionToken}/{platformType?}")]
		[HttpGet]
		[JsonWebToken(true)]
		public HostsResponse GetAvailableHostsForRestore(string sessionToken, string platformType = "ALL")
		{
			// platformType is "ALL" when the optional route segment is omitted. The true flag
			// passed to FetchHosts is the only difference from GetHosts.
			return FetchHosts(sessionToken, platformType, true);
		}

		#endregion

		#region Hosts 

		/// <summary>
		/// Returns available hosts for vm backups (the ones we're allowed to manage effectively)
		/// </summary>
		/// <param name="sessionToken"></param>
		/// <param name="platformType"></param>
		/// <returns>List of hosts that are available</returns>
		[JsonWebToken(true)]
		[Route("hosts/{sessionToken}/{platformType?}")]
		[HttpGet]
		public HostsResponse GetHosts(string sessionToken, string platformType = "ALL")
		{
			// Same call as GetAvailableHostsForRestore, with the flag set to false.
			return FetchHosts(sessionToken, platformType, false);
		}
		
		#endregion
	}
}
