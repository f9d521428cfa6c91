using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel;
using Lannoto.Base.Security;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Factories;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Interface.Data;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Services.Rest.Library.Mappers;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using IRestService = Lannoto.Services.Rest.Library.Interface.IRestService;
using AgentRestoreDetails = Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails;
using VirtualMachineRestoreDetails = Lannoto.Services.Rest.Library.Interface.DTO.VirtualMachineRestoreDetails;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Services.Rest.Library
{
	// Disable Single Threaded Synchronization of Web API's
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
	public partial class RestService : IRestService
	{
		private readonly RestServiceProviderFactory providerFactory;
		private readonly ILogProvider legacyLogger;
		private readonly AgentProxyHelper<IAgentService> proxy = new AgentProxyHelper<IAgentService>();
		public const string ProtocolVersion = "1.0.0.0";
		private readonly List<AgentConnectionDetails> connections;

		public RestService(RestServiceProviderFactory providerFactory)
		{
			this.providerFactory = providerFactory;
			legacyLogger = providerFactory.TraceManager.GetLogProvider(Providers.TracingLogProvider.RestServiceTraceManager.Variety.General);
			connections = new List<AgentConnectionDetails>();
			Tls13.EnableTls13(legacyLogger);
		}

		/// <summary>
		/// The only public endpoint for a new session, and it must be done before
		/// any other interaction with the Web API.
		/// </summary>
		/// <param name="connection"> This overload can take an optional communication port allowing it to call Altaros Agent Service if it is listening on a different port. If Port is not specified it will use default communication port. </param>
		/// <returns> Returns a new session token to be used for the users session </returns>
		public SimpleResponse StartSession(ConnectionData connection)
		{
			var response = new SimpleResponse();

			try
			{
				if (string.IsNullOrEmpty(connection.Username) || string.IsNullOrEmpty(connection.Password))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_107");
					return response;
				}

				if (string.IsNullOrEmpty(connection.Domain))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_108");
					return response;
				}

				ServiceReturn result = null;

				var conn = new AgentConnectionDetails();
				var connectionDetails = new AgentConnectionDetails
				{
					ServerAddress = string.IsNullOrEmpty(connection.ServerAddress) ? conn.ServerAddress : connection.ServerAddress,
					ServerPort = string.IsNullOrEmpty(connection.ServerPort) ? conn.ServerPort : connection.ServerPort,
					Username = connection.Username,
					Password = connection.Password,
					Domain = connection.Domain,
					UseIntegratedWindowsSecurity = false
				};

				proxy.OpenConnection(connectionDetails, agent => result = agent.GetLocalHost());

				if (result.ReturnResult == ServiceReturnResult.Success)
				{
					var agentServiceSessionData = new AgentServiceSessionData();
					proxy.OpenConnection(connectionDetails, agent => result = agent.RegisterConnection(out agentServiceSessionData, false));

					if (result.ReturnResult == ServiceReturnResult.Success)
					{
						connectionDetails.SessionToken = agentServiceSessionData.SessionToken;
						lock (connections)
						{
							connections.Add(connectionDetails);
						}
						response.Data = connectionDetails.SessionToken;
						ResponseMapper.MapSuccess(response);
						return response;
					}

					if (result.ReturnResult == ServiceReturnResult.WrongCredentials)
					{
						ResponseMapper.MapFail(response, "ALTERR_REST_134", result.ReturnResult);
						return response;
					}
				}

				ResponseMapper.MapFail(response, "ALTERR_REST_003", result.ReturnResult);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(StartSession));
				ResponseMapper.MapFail(response, "ALTERR_REST_004", ex);
			}

			return response;
		}

		/// <summary>
		/// Ends the current session and frees up any resources allocated to the users session.
		/// </summary>
		/// <param name="sessionToken">Session Token of session to end</param>
		public BaseResponse EndSession(string sessionToken)
		{
			var response = new BaseResponse();

			try
			{
				ServiceReturn result = null;

				var connectionToClose = GetConnectionFromSessionToken(sessionToken);

				proxy.OpenConnection(connectionToClose, agent => result = agent.UnregisterConnection(sessionToken));

				if (result.ReturnResult == ServiceReturnResult.Success)
				{
					lock (connections)
					{
						connections.Remove(connectionToClose);
					}
					ResponseMapper.MapSuccess(response);
					return response;
				}

				ResponseMapper.MapFail(response, "ALTERR_REST_005", result.ReturnResult);
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(EndSession));
				ResponseMapper.MapFail(response, "ALTERR_REST_057", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(EndSession));
				ResponseMapper.MapFail(response, "ALTERR_REST_006", ex);
			}

			return response;
		}

		/// <summary>
		/// Ends all open sessions, necessary operation during an uninstall or installer upgrade.
		/// </summary>
		public ClosedSessionsResponse EndAllOpenSessions()
		{
			var response = new ClosedSessionsResponse();

			try
			{
				var closedSessions = new List<ClosedSession>();
				ServiceReturn result = null;

				var sessionsToClose = new List<AgentConnectionDetails>();
				lock (connections)
				{
					foreach (var connection in connections)
					{
						var connectionLocal = connection;
						proxy.OpenConnection(connection, agent => result = agent.UnregisterConnection(connectionLocal.SessionToken));

						if (result.ReturnResult == ServiceReturnResult.Success)
						{
							sessionsToClose.Add(connectionLocal);
						}
					}

					foreach (var connection in sessionsToClose)
					{
						connections.Remove(connection);
						closedSessions.Add(new ClosedSession
						{
							Address = connection.ServerAddress,
							SessionToken = connection.SessionToken
						});
					}
				}

				response.ClosedSessions = closedSessions;

				ResponseMapper.MapSuccess(response);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(EndAllOpenSessions));
				ResponseMapper.MapFail(response, "ALTERR_REST_007", ex);
			}

			return response;
		}

		/// <summary>
		/// Gets Information about a Virtual Machine's restore points.
		/// </summary>
		/// <param name="sessionToken">Session Token used for all editing/getting information</param>
		/// <param name="lannotoVirtualMachineRef">The Id of the Virtual Machine to fetch records for</param>
		/// <param name="backupLocationId"> Backup location ID </param>
		public VirtualMachineRestoreDetailsResponse GetVirtualMachineRestoreableVersions(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId)
		{
			var response = new VirtualMachineRestoreDetailsResponse();

			try
			{
				BackupLocationData backupLocation = null;
				var restoreDetailsList = new List<VirtualMachineRestoreDetails>();

				var connection = GetConnectionFromSessionToken(sessionToken);
				var restoreableVersions = new List<AgentRestoreDetails>();
				proxy.OpenConnection(connection, agent =>
				{
					agent.GetBackupLocationSessionStateData(sessionToken, backupLocationId, out backupLocation);

					if (backupLocation == null)
					{
						return;
					}

					agent.GetVirtualMachineRestoreableVersions(sessionToken, lannotoVirtualMachineRef, -1, UtcDate.NowUtcDT, out restoreableVersions, BackupLocationType.Destination);
				});

				if (backupLocation == null)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_044");
					return response;
				}

				foreach (var restoreDetails in restoreableVersions)
				{
					restoreDetailsList.Add(VirtualMachineMapper.MapVirtualMachineRestoreDetails(restoreDetails, backupLocationId));
				}

				response.VirtualMachineRestoreDetails = restoreDetailsList;
				ResponseMapper.MapSuccess(response);
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(GetVirtualMachineRestoreableVersions));
				ResponseMapper.MapFail(response, "ALTERR_REST_074", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(GetVirtualMachineRestoreableVersions));
				ResponseMapper.MapFail(response, "ALTERR_REST_045", ex);
			}

			return response;
		}

		/// <summary>
		/// Gets Information about a Virtual Machine's restore points that are not attached to lannoto.
		/// </summary>
		/// <param name="sessionToken">Session Token used for all editing/getting information</param>
		/// <param name="clusterId"> Cluster ID </param>
		/// <param name="virtualMachineSystemId"> Virtual machine system ID </param>
		/// <param name="backupLocationId"> Backup location ID </param>
		/// <param name="isPrimary"> Is primary </param>
		public VirtualMachineRestoreDetailsResponse GetUnconfiguredVirtualMachineRestoreableVersions(string sessionToken, string clusterId, string virtualMachineSystemId, string backupLocationId, bool isPrimary)
		{
			var response = new VirtualMachineRestoreDetailsResponse();

			try
			{
				BackupLocationData backupLocation = null;
				var restoreDetailsList = new List<VirtualMachineRestoreDetails>();

				var connection = GetConnectionFromSessionToken(sessionToken);
				var restoreableVersions = new List<AgentRestoreDetails>();
				proxy.OpenConnection(connection, agent =>
				{
					agent.GetBackupLocationSessionStateData(sessionToken, backupLocationId, out backupLocation);

					if (backupLocation == null)
					{
						return;
					}

					agent.GetVirtualMachineRestoreableVersionsForUnconfiguredVirtualMachine(sessionToken, virtualMachineSystemId, clusterId, isPrimary, -1, UtcDate.NowUtcDT, out restoreableVersions,
						backupLocation.Operation == BackupLocationOperation.SourceToDestination ? BackupLocationType.Source : BackupLocationType.Destination);
				});

				if (backupLocation == null)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_044");
					return response;
				}

				foreach (var restoreDetails in restoreableVersions)
				{
					restoreDetailsList.Add(VirtualMachineMapper.MapVirtualMachineRestoreDetails(restoreDetails, backupLocationId));
				}

				response.VirtualMachineRestoreDetails = restoreDetailsList;
				ResponseMapper.MapSuccess(response);
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(GetUnconfiguredVirtualMachineRestoreableVersions));
				ResponseMapper.MapFail(response, "ALTERR_REST_074", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(GetUnconfiguredVirtualMachineRestoreableVersions));
				ResponseMapper.MapFail(response, "ALTERR_REST_045", ex);
			}

			return response;
		}

		/// <summary>
		/// Will return a list of datastores' path as string.
		/// </summary>
		/// <param name="sessionToken"> Sesion Token used for all editing/getting information </param>
		/// <param name="lannotoHostRef"> Lannoto Host Ref </param>
		public DatastoresResponse GetAvailableDatastores(string sessionToken, string lannotoHostRef)
		{
			var response = new DatastoresResponse();

			try
			{
				List<string> datastores = null;
				ServiceReturn result = null;
				Host host = null;

				AgentConnectionDetails connection = GetConnectionFromSessionToken(sessionToken);
				proxy.OpenConnection(connection, agent => result = agent.ConfigGetHost(sessionToken, lannotoHostRef, true, out host));

				if (result.ReturnResult == ServiceReturnResult.Success && host != null)
				{
					if (host.HostType != HostType.Hyper_V)
					{
						// Datastores functionality is based on querying storage monitoring engines for datastores an entity is hosted on. There are currently no storage monitoring engines for entities that are not Hyper-V hosts.
						ResponseMapper.MapFail(response, "ALTERR_REST_097", result.ReturnResult);
						return response;
					}

					proxy.OpenConnection(connection, agent => result = agent.GetHostDatastoreQualifiedNames(sessionToken, lannotoHostRef,  out datastores));

					if (result.ReturnResult == ServiceReturnResult.Success && datastores.Any())
					{
						response.Datastores = datastores;
						ResponseMapper.MapSuccess(response);
						return response;
					}
				}

				ResponseMapper.MapFail(response, "ALTERR_REST_098", result.ReturnResult);
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(GetAvailableDatastores));
				ResponseMapper.MapFail(response, "ALTERR_REST_099", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(GetAvailableDatastores));
				ResponseMapper.MapFail(response, "ALTERR_REST_100", ex);
			}

			return response;
		}

		/// <summary>
		/// Same as GetHosts.
		/// </summary>
		/// <param name="sessionToken">Session Token used for all editing/getting information</param>
		/// <param name="platformType"> Hyper_V, VMware </param>
		public HostsResponse GetAvailableHostsForRestore(string sessionToken, string platformType)
		{
			return FetchHosts(sessionToken, platformType);
		}

		/// <summary>
		/// Gets a list of hosts with there hostIds (They are "hostId" and not "id" because the id means something else when calling functions)
		/// </summary>
		/// <param name="sessionToken">Session Token used for all editing/getting information</param>
		/// <param name="platformType"> Hyper_V, VMware </param>
		public HostsResponse GetHosts(string sessionToken, string platformType)
		{
			return FetchHosts(sessionToken, platformType);
		}

		/// <summary>
		/// Deletes a host and all its associated Virtual Machines
		/// </summary>
		/// <param name="sessionToken"> Session Token used for all editing/getting information</param>
		/// <param name="hostIdOrLannotoHypervisorRef"> The cluster or host ID to be deleted  </param>
		/// <param name="isStandaloneHost"> Are we on Standalone host (true) or cluster (false)</param>
		public BaseResponse DeleteHostOrCluster(string sessionToken, string hostIdOrLannotoHypervisorRef, string isStandaloneHost)
		{
			var response = new BaseResponse();

			try
			{
				var isStandaloneHostBool = Utilities.ConvertUriStringToBoolean(isStandaloneHost);

				ServiceReturn result = null;

				var connection = GetConnectionFromSessionToken(sessionToken);
				var deleted = false;
				var hostsToDelete = new List<Host>();
				proxy.OpenConnection(connection, agent =>
				{
					var config = IoCFactory.Get<IConfigRepository>();
					IConfigRepositoryWriter configWriter;
					config.GetConfigRepositoryWriter(out configWriter);

					Host master;
					result = agent.ConfigGetHost(sessionToken, hostIdOrLannotoHypervisorRef, true, out master);

					if (result.ReturnResult == ServiceReturnResult.Success && master != null)
					{
						if (isStandaloneHostBool)
						{
							hostsToDelete.Add(master);
						}
						else
						{
							IReplicaOpDel replicaOpDel = (IReplicaOpDel)configWriter.CreateHostOp(OpTypes.ReplicaDelete);
							IList<IHostResponse> responses = replicaOpDel.DeleteHostReplicas(master.UniqueID, false, new MasterCredentials());
							if (responses.Any(o => o.HasUseableData))
							{
								foreach (var hostResponse in responses.Where(o => o.HasUseableData))
								{
									hostsToDelete.Add(hostResponse.ReturnedHost);
								}
							}
						}

						var ccConfig = IoCFactory.Get<ICloudCompanionConfig>();
						var conn = ccConfig.GetConnectionDetails();
						var isClCloudManaged = conn != null && conn.IsCloudManaged();
						deleted = hostsToDelete.Any();
						foreach (var host in hostsToDelete)
						{
							var hostDeleted = configWriter.DeleteEntity(host);
							deleted &= hostDeleted;
							if (hostDeleted && isClCloudManaged)
							{
								var replicator = IoCFactory.Get<IReplicator>();
								result = replicator.SyncHost(host.ID, false, SyncOperation.Delete);

								if (result.ReturnResult != ServiceReturnResult.Success)
								{
									Tracer.Error("Error in deleting host on Cloud.");
									deleted = false;
									break;
								}
							}
						}
					}
				});

				if (deleted)
				{
					ResponseMapper.MapSuccess(response);
					return response;
				}

				ResponseMapper.MapFail(response, isStandaloneHostBool ? "ALTERR_REST_149" : "ALTERR_REST_150");
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(DeleteHostOrCluster));
				ResponseMapper.MapFail(response, "ALTERR_REST_058", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(DeleteHostOrCluster));
				ResponseMapper.MapFail(response, "ALTERR_REST_009", ex);
			}

			return response;
		}

		/// <summary>
		/// Toggles CBT enabled/disabled of a virtual machine specified by its Lannoto ID
		/// </summary>
		/// <param name="sessionToken"> Session Token used for all editing/getting information</param>
		/// <param name="lannotoVirtualMachineRef">The ID of the virtual machine to get</param>
		/// <param name="cbtEnabled"> Whether CBT should be enabled or disabled </param>
		public BaseResponse ToggleVirtualMachineCbt(string sessionToken, string lannotoVirtualMachineRef, string cbtEnabled)
		{
			var response = new BaseResponse();
			try
			{
				var connection = GetConnectionFromSessionToken(sessionToken);
				var updated = false;
				proxy.OpenConnection(connection, agent =>
				{
					List<VirtualMachine> virtualMachines;
					var result = agent.ConfigGetVirtualMachine(sessionToken, new List<string> { lannotoVirtualMachineRef }, out virtualMachines);
					if (result.ReturnResult != ServiceReturnResult.Success || virtualMachines.Any() == false)
					{
						ResponseMapper.MapFail(response, "ALTERR_REST_184");
						return;
					}

					var virtualMachine = virtualMachines.FirstOrDefault();

					// Update the Backup Settings
					virtualMachine.BackupSettings.CbtEnabled = Convert.ToBoolean(cbtEnabled);
					result = agent.ConfigUpsertVirtualMachineBackupSettings(sessionToken, new Dictionary<string, Contracts.Data.Config.DatabaseMappings.VirtualMachineBackupSettingsDei> { { virtualMachine.ID, VirtualMachineMapper.MapBackupSettingsToDei(virtualMachine.BackupSettings) } });
					if (result.ReturnResult != ServiceReturnResult.Success)
					{
						ResponseMapper.MapFail(response, "ALTERR_REST_185", result.ReturnResult);
						return;
					}

					updated = true;
				});

				if (updated)
				{
					ResponseMapper.MapSuccess(response);
				}
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(ToggleVirtualMachineCbt));
				ResponseMapper.MapFail(response, "ALTERR_REST_059", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(ToggleVirtualMachineCbt));
				ResponseMapper.MapFail(response, "ALTERR_REST_185", ex);
			}

			return response;
		}

		/// <summary>
		/// Rediscovers the virtual machines of the specified host.
		/// </summary>
		/// <param name="sessionToken">Session Token used for all editing/getting information</param>
		/// <param name="hostIdOrLannotoHypervisorRef"> Host ID or Lannoto Hypervisor Ref </param>
		public BaseResponse RediscoverHostEnvironmentForSpecificHost(string sessionToken, string hostIdOrLannotoHypervisorRef)
		{
			var response = new BaseResponse();

			try
			{
				ServiceReturn result = null;
				var discoveryMade = false;
				var connection = GetConnectionFromSessionToken(sessionToken);
				proxy.OpenConnection(connection, agent =>
				{
					Host host;
					result = agent.ConfigGetHost(sessionToken, hostIdOrLannotoHypervisorRef, true, out host);

					if (result.ReturnResult == ServiceReturnResult.Success && host != null)
					{
						SortedList<string, Contracts.Data.Messages.ErrorMessage> errorMessages;
						result = agent.DiscoverAndInsertVirtualMachines(sessionToken, new List<string> { host.ID }, out errorMessages);
						if (result.ReturnResult == ServiceReturnResult.Success)
						{
							discoveryMade = true;
						}
					}
				});

				if (discoveryMade)
				{
					ResponseMapper.MapSuccess(response);
					return response;
				}

				ResponseMapper.MapFail(response, "ALTERR_REST_010", result.ReturnResult);
			}
			catch (AuthenticationException ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(RediscoverHostEnvironmentForSpecificHost));
				ResponseMapper.MapFail(response, "ALTERR_REST_059", ex);
			}
			catch (Exception ex)
			{
				Tracer.Error("Call failed", ex, this, nameof(RediscoverHostEnvironmentForSpecificHost));
				ResponseMapper.MapFail(response, "ALTERR_REST_011", ex);
			}

			return response;
		}
	}
}
