/*
 * Exposes the agent service's host, virtual machine, location, schedule, backup, restore and MSP
 * operations as one service object, translating each request into calls on IAgentService. The
 * ServiceBehavior attribute makes a single instance serve every call and lets calls run in
 * parallel, so the shared connections list is only touched under a lock. StartSession checks the
 * credentials, registers with the agent and stores the connection details under the session token
 * it gets back. Every other endpoint first resolves that token through
 * GetConnectionFromSessionToken, then runs a delegate through ProxyHelper.OpenConnection and reads
 * the results the delegate wrote into local variables. Outcomes are turned into response objects
 * by ResponseMapper, each with its own error code; operation endpoints return the ID of a queued
 * Job, which GetOperationStatus and AbortOperation then take.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Drives;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers;
using Lannoto.Providers.Logging;
using Lannoto.RestService.Interface;
using Lannoto.RestService.Interface.DTO;
using Lannoto.RestService.Interface.POST;
using Lannoto.RestService.Interface.Responses;
using Lannoto.RestService.Library.Helpers;
using Lannoto.RestService.Library.Mappers;
using BackupLocation = Lannoto.Contracts.Data.Config.BackupLocation;
using BackupSchedule = Lannoto.Contracts.Data.Config.BackupSchedule;
using Host = Lannoto.Contracts.Data.Config.Host;
using SandboxRestoreSetting = Lannoto.Contracts.Data.Config.SandboxRestoreSetting;
using VirtualMachine = Lannoto.Contracts.Data.Config.VirtualMachine;
using VirtualMachineRestoreDetails = Lannoto.Contracts.Data.BackupData.VirtualMachineRestoreDetails;

#endregion

namespace Lannoto.RestService.Library
{
	/// <summary>
	/// REST service exposing the agent's configuration, backup and restore operations.
	/// </summary>
	[ServiceBehavior ( InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360 )]
	public class RestService : IRestService
	{
		/// <summary>
		/// Returned by GetProtocolVersion and written to the startup log; StartSession registers
		/// with AgentServiceConnectionDetails.AgentProtocolVersion, not with this value.
		/// </summary>
		private const string ProtocolVersion = "1.0.0.0";

		/// <summary>
		/// Supplies the log folder used by the constructor and the product name passed to the job
		/// report mappers.
		/// </summary>
		private readonly IProviderFactory providerFactory;
		/// <summary>
		/// Shared by every call; each catch block writes the failing method's name and the
		/// exception here.
		/// </summary>
		private readonly ILogProvider logProvider;
		/// <summary>
		/// Registry of open sessions, searched by SessionToken. Because the service is a single
		/// instance with concurrent calls, every read and write goes through lock (connections).
		/// </summary>
		private readonly List<AgentServiceConnectionDetails> connections;

		/// <summary>
		/// One helper shared by all calls; each OpenConnection call receives the connection
		/// details, the delegate to run against the agent proxy, and a timeout type (Small
		/// everywhere in this class).
		/// </summary>
		private readonly ProxyHelper<IAgentService> proxy = new ProxyHelper<IAgentService>();

		/// <summary>
		/// Initializes a new instance of the <see cref="RestService"/> class.
		/// </summary>
		public RestService()
		{
			// Created first because the log path below is built from its ProfileFolderProvider.
			providerFactory = new ProviderFactory();

			var logPath = Paths.Combine(providerFactory.ProfileFolderProvider.LogFolderParent,
				"LannotoRestService.log");

			// From here on every endpoint can log, including failures inside StartSession.
			logProvider = new LogProvider(logPath);
			connections = new List<AgentServiceConnectionDetails>();


			// The file version of the running assembly; it is only logged, next to the protocol
			// version, so the log shows which build wrote it.
			var buildVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
			logProvider.Trace("STARTUP: ", "location: " + logPath);
			logProvider.Trace("STARTUP: ", "***********************************************");
			logProvider.Trace("STARTUP: ", "");
			logProvider.Trace("STARTUP: ", "");
			logProvider.Trace("BUILD VERSION: ", buildVersion);
			logProvider.Trace("PROTOCOL VERSION: ", ProtocolVersion);
			logProvider.Trace("STARTUP: ", "");
			logProvider.Trace("STARTUP: ", "");
			logProvider.Trace("STARTUP: ", "***********************************************");
		}

		/// <summary>
		/// Starts the session.
		/// </summary>
		/// <param name="connection">The connection.</param>
		/// <returns></returns>
		public SimpleResponse StartSession(ConnectionData connection)
		{
			//intialize the response object
			var response = new SimpleResponse();

			// All validation and agent calls are inside the try, so any failure, including an
			// unreachable agent, becomes a mapped ALTERR_REST_004 response instead of a fault.
			try
			{
				//make sure the user email and password are provided
				if (string.IsNullOrEmpty(connection.Username) || string.IsNullOrEmpty(connection.Password))
				{
					// Missing username or password is rejected before any network call; a missing
					// domain gets a separate code just below.
					ResponseMapper.MapFail(response, "ALTERR_REST_107");
					return response;
				}

				//validate domain is provided
				if (string.IsNullOrEmpty(connection.Domain))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_108");
					return response;
				}

				// Written inside the delegates passed to OpenConnection and read right after each
				// call, so the code relies on OpenConnection having run the delegate before it
				// returns. If it did not, result stays null and reading ReturnResult throws,
				// landing in the general catch.
				AgentServiceReturn result = null;
				// Outputs of RegisterConnection; only resultData.SessionToken is used afterwards,
				// the three token strings are passed by ref and not read.
				var resultData = new AgentServiceSessionData();

				string credentialToken = null;
				string registrationToken = null;
				string registrationDetails = null;
                
				//create an object to hold the server details
				var defaultAgentServiceConnectionDetails = new AgentServiceConnectionDetails();
				// An empty ServerAddress or ServerPort falls back to the value of a freshly
				// constructed AgentServiceConnectionDetails. Integrated Windows security is turned
				// off so the username, password and domain from the request are what the agent
				// sees.
				var agentServiceConnectionDetails = new AgentServiceConnectionDetails
				{
					ServerAddress = string.IsNullOrEmpty(connection.ServerAddress) ? defaultAgentServiceConnectionDetails.ServerAddress : connection.ServerAddress,
					ServerPort = string.IsNullOrEmpty(connection.ServerPort) ? defaultAgentServiceConnectionDetails.ServerPort : connection.ServerPort,
					UserName = connection.Username,
					Password = connection.Password,
					Domain = connection.Domain,
					UseIntegratedWindowsSecurity = false
				};

				//test the connection with the provided credentials
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy => { result = serviceProxy.TestConnection(); },
					null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Two round trips: TestConnection proves the credentials, then RegisterConnection
				// opens the session. A failed test, or a registration failure other than a
				// protocol mismatch, falls through to ALTERR_REST_003 with the agent's result
				// code.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					//if successful, register the connection using the protocol version
					proxy.OpenConnection(agentServiceConnectionDetails,
						serviceProxy =>
						{
							// Registers as an External session using the agent protocol version
							// constant; the session token arrives in resultData.
							result = serviceProxy.RegisterConnection(
								AgentServiceConnectionDetails.AgentProtocolVersion, null,
								AgentServiceSessionType.External, ref resultData, ref credentialToken,
								ref registrationToken, ref registrationDetails);
						}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);
					
					//add the session token to the config for future requests
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
					{
						// The token is stored on the same details object that later calls will
						// find and reuse, so every follow-up request reaches the same server with
						// the same credentials.
						agentServiceConnectionDetails.SessionToken = resultData.SessionToken;

						// Required because calls run concurrently on the single service instance;
						// GetConnectionFromSessionToken reads the list under the same lock.
						lock (connections)
						{
							// No duplicate check is made; if two entries ever share a token, the
							// lookup returns the first.
							connections.Add(agentServiceConnectionDetails);
						}
                        
						// The token goes back to the client, which must pass it to every other
						// endpoint.
						response.Data = agentServiceConnectionDetails.SessionToken;
						ResponseMapper.MapSuccess(response);

						return response;
					}
					else if (result.ReturnResult == AgentServiceReturnResult.CLIENT_AND_SERVER_PROTOCOL_MISMATCH)
					{
						// A protocol mismatch gets its own code so the client can tell a version
						// problem apart from bad credentials.
						ResponseMapper.MapFail(response, "ALTERR_REST_134", result.ReturnResult);
						return response;
					}
				}

				//fail with login incorrect if not successful
				ResponseMapper.MapFail(response, "ALTERR_REST_003", result.ReturnResult);
				return response;
			}
			catch (Exception e)
			{
				// MethodBase.GetCurrentMethod().Name logs the method name, here StartSession.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_004", e);
				return response;
			}
		}

		/// <summary>
		/// Ends the session.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <returns></returns>
		/// <exception cref="AuthenticationException"></exception>
		public BaseResponse EndSession(string sessionToken)
		{
			// BaseResponse carries no data; only success or the failure code is reported.
			var response = new BaseResponse();

			try
			{
				// An unknown token makes the lookup below throw AuthenticationException, which is
				// mapped to ALTERR_REST_057 rather than the general ALTERR_REST_006.
				AgentServiceReturn result = null;

				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
            
				proxy.OpenConnection(agentServiceConnectionDetails,
					serviceProxy =>
					{
						// The session is ended on the agent first; the local entry is only dropped
						// after the agent confirms.
						result = serviceProxy.UnregisterConnection(sessionToken);
					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					// If the agent refuses, the entry stays in connections, so the same token can
					// still be used or ended again.
					lock (connections)
					{
						// Removes the entry the lookup returned, so later calls with this token
						// get AuthenticationException.
						connections.Remove(agentServiceConnectionDetails);
					}
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// The agent's own result code travels with the failure so the caller can see why
				// the unregister was refused.
				ResponseMapper.MapFail(response, "ALTERR_REST_005", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the token is not in connections, before any agent call is made.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_057", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_006", e);
				return response;
			}
		}
        
		/// <summary>
		/// Ends all open sessions.
		/// </summary>
		/// <returns></returns>
		public ClosedSessionsResponse EndAllOpenSessions()
		{
			// Lists the sessions that were actually closed so the caller can tell which ones
			// survived.
			var response = new ClosedSessionsResponse();

			try
			{
				// Filled only in the second pass, after the agent has confirmed each unregister.
				var closedSessions = new List<ClosedSession>();
				// Shared by every iteration; each check reads the value written by that
				// iteration's delegate.
				AgentServiceReturn result = null;
				// Removal is deferred because removing items from connections while the foreach
				// below walks it would throw InvalidOperationException.
				var connectionsToRemove = new List<AgentServiceConnectionDetails>();
				// The lock is held across every remote call, so any other request that needs a
				// session lookup waits until all unregisters have returned.
				lock (connections)
				{
					//for each connection in the connections                
					foreach (var connection in connections)
					{
						// Local copy captured by the delegate and by the removal list, so each
						// iteration refers to its own connection.
						var connectionLocal = connection;

						// Each session is ended on the server it was opened against, using that
						// session's stored details.
						proxy.OpenConnection(connection,
							serviceProxy =>
							{
								result = serviceProxy.UnregisterConnection(connectionLocal.SessionToken);
							}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

						// Sessions the agent refuses to unregister stay in connections and are
						// left out of the response.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
						{
							connectionsToRemove.Add(connectionLocal);                            
						}
					}
                    
					// Second pass over the confirmed sessions: safe to modify connections now
					// because it is no longer being enumerated.
					foreach (var agentServiceConnectionDetailse in connectionsToRemove)
					{
						connections.Remove(agentServiceConnectionDetailse);

						// The address and token let the caller match each closed session to the
						// server it was on.
						closedSessions.Add(new ClosedSession
											{
												Address = agentServiceConnectionDetailse.ServerAddress,
												SessionToken = agentServiceConnectionDetailse.SessionToken
											});
					}
				}
                
				// With no open sessions both loops do nothing and the response is a success with
				// an empty list.
				response.ClosedSessions = closedSessions;
				ResponseMapper.MapSuccess(response);

				return response;
			}
			catch (Exception e)
			{
				// An exception inside the first loop skips the removal pass, so sessions already
				// unregistered on the agent remain in connections and are not reported.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_007", e);
				return response;
			}
		}
       
		/// <summary>
		/// Gets the available datastores.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoHostRef">The lannoto host REF.</param>
		/// <returns></returns>
		public DatastoresResponse GetAvailableDatastores(string sessionToken, string lannotoHostRef)
		{
			// Datastores are listed only for hosts whose HostType is VMWARE; any other host type
			// is refused with its own code.
			var response = new DatastoresResponse();

			try
			{
				// Filled by ref in the second agent call; stays null if that call does not assign
				// it.
				List<string> datastores = null;
				AgentServiceReturn result = null;
				// Written by ConfigGetHost inside the first delegate and read both in the type
				// check and in the second delegate.
				Host host = null;
                
				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				// A fresh local on every call, so the ?? at the second OpenConnection always finds
				// it null, builds the lambda and stores it.
				OpenConnectionDelegate <IAgentService> connectionDelegate = null;

				proxy.OpenConnection(agentServiceConnectionDetails,
					serviceProxy =>
					{
						// Loads the configured host for the given reference; a null host is
						// treated like a failed call below.
						result = serviceProxy.ConfigGetHost(sessionToken, lannotoHostRef, true, out host);
					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// A failed lookup or a null host skips the datastore query and ends in
				// ALTERR_REST_098 with the lookup's result code.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && host != null)
				{
					//datastores are only available for VMWARE hosts
					if (host.HostType != HostType.VMWARE)
					{
						// The reported result code is the successful host lookup's, since the
						// failure here is the host type and not the agent call.
						ResponseMapper.MapFail(response, "ALTERR_REST_097", result.ReturnResult);
						return response;
					}

					// Second round trip, made only after the host is known to be VMWARE.
					proxy.OpenConnection(agentServiceConnectionDetails,
						connectionDelegate ?? (connectionDelegate = serviceProxy =>
						{
							// The whole Host object fetched above is sent back to the agent, not
							// just its ID.
							result = serviceProxy.GetHostDatastores(sessionToken, host, ref datastores);
						}), null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

					// An empty datastore list is reported as a failure, not as an empty success.
					// If datastores stayed null, Any() throws ArgumentNullException and the
					// general catch maps ALTERR_REST_100.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && datastores.Any())
					{
						response.Datastores = datastores;

						ResponseMapper.MapSuccess(response);
						return response;
					}
				}

                
				// Shared by a failed host lookup, a null host, a failed datastore call and an
				// empty datastore list.
				ResponseMapper.MapFail(response, "ALTERR_REST_098", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_099", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_100", e);
				return response;
			}
		}
       
		/// <summary>
		/// Gets the available hosts for restore.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="platformType">Type of the platform.</param>
		/// <returns></returns>
		public HostsResponse GetAvailableHostsForRestore(string sessionToken, string platformType)
		{
			// Lists configured hosts, optionally narrowed to one hypervisor type, each with its VM
			// count.
			var response = new HostsResponse();

			try
			{
				// Response DTO hosts, as opposed to the configuration Host objects fetched below.
				var hosts = new List<Lannoto.RestService.Interface.DTO.Host>();

				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				AgentServiceReturn result = null;
				// Starts as an empty list so configHosts is never null when filtering begins; the
				// out argument replaces it in the delegate.
				IEnumerable<Lannoto.Contracts.Data.Config.Host> configHosts = new List<Lannoto.Contracts.Data.Config.Host>();
				// The two false flags are passed to ConfigGetHosts unchanged; the same call with
				// the same flags is used in RediscoverHostEnvironment.
				proxy.OpenConnection(agentServiceConnectionDetails,
					serviceProxy =>
					{
						//get all configured hosts
						result = serviceProxy.ConfigGetHosts(sessionToken, out configHosts, false, false);

					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				//If we got the configured hosts
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					//If we are filtering by hypervisor type                   
					switch (platformType.ToUpper())
					{
						// platformType is upper-cased first, so "hyperv" or "HyperV" also match.
						// Any other value, for example "ALL", matches no case and leaves every
						// host in the list; a null platformType makes ToUpper throw, which maps to
						// ALTERR_REST_009.
						case "HYPERV":
							//then only return the hosts of the matching hypervisor type
							configHosts = configHosts.Where(h => h.HostType == HostType.HYPERV);
							break;
						case "VMWARE":
							//then only return the hosts of the matching hypervisor type
							configHosts = configHosts.Where(h => h.HostType == HostType.VMWARE);
							break;
					}


					//For each host
					foreach (var configHostLocal in configHosts)
					{
						//get the vm count for the host
						var vmCount = 0;

						// One extra agent round trip per host. The result is not checked; if the
						// call fails, vmCount stays 0 and the host is still listed with that
						// count.
						proxy.OpenConnection(agentServiceConnectionDetails,
							serviceProxy =>
							{
								// The per-host result overwrites result, but the success branch
								// has already been chosen, so it no longer affects the response.
								result = serviceProxy.GetVirtualMachineCount(sessionToken, configHostLocal, ref vmCount);

							}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

						//map the host
						hosts.Add(HostMapper.MapHost(configHostLocal, vmCount));
					}

					//return the hosts
					response.Hosts = hosts;

					// Success even when no hosts are configured or none match the filter; the
					// client then gets an empty list.
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Only a failed ConfigGetHosts call reaches this code.
				ResponseMapper.MapFail(response, "ALTERR_REST_008", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections, before any agent call.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_058", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_009", e);
				return response;
			}
		}

		/// <summary>
		/// Rediscovers the host environment.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <returns></returns>
		public BaseResponse RediscoverHostEnvironment(string sessionToken)
		{
			// Asks the agent to rediscover and insert VMs on every configured host in one request.
			var response = new BaseResponse();

			try
			{
				// Holds the last agent result; when discovery is never attempted it is still the
				// ConfigGetHosts result.
				AgentServiceReturn result = null;
				// Set only inside the delegate, and only when both the host listing and the
				// discovery succeed.
				var discoveryMade = false;


				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Both the host listing and the discovery run in one delegate, so they share one
				// opened connection.
				proxy.OpenConnection(agentServiceConnectionDetails,
					serviceProxy =>
					{
						// Assigned by the out parameter below and turned into a list so it can be
						// tested with Any() and projected to IDs.
						IEnumerable<global::Lannoto.Contracts.Data.Config.Host> hosts;
                        
						//get all configured hosts
						result = serviceProxy.ConfigGetHosts(sessionToken, out hosts, false, false);

						//make a list of the hosts
						var hostsList = hosts as IList<global::Lannoto.Contracts.Data.Config.Host> ?? hosts.ToList();

						//Discover the vm's on those hosts
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && hostsList.Any())
						{
							// The per-host errors come back through this out parameter; the
							// response carries only the overall outcome.
							SortedList<string, ErrorMessage> errors;                          
							// The IDs of every configured host are sent in one call; the final
							// true flag is passed to the agent unchanged.
							result =
								serviceProxy.DiscoverAndInsertVirtualMachines(sessionToken,
									hostsList.Select(x => x.ID).ToList(), out errors, true);

							if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
							{
								// Without this flag the method reports failure even though the
								// agent call succeeded.
								discoveryMade = true;
							}
						}
					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				//return the result
				if (discoveryMade)
				{
					// Success means the agent accepted and completed the discovery call for the
					// listed hosts.
					ResponseMapper.MapSuccess(response);
					return response;
				}
				// With no configured hosts discovery is skipped, so the failure is ALTERR_REST_010
				// carrying the SUCCESS code from the host listing.
				ResponseMapper.MapFail(response, "ALTERR_REST_010",
					result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_059", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_011", e);
				return response;
			}
		}
        
		/// <summary>
		/// Removes the virtual machine from lannoto config.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <returns></returns>
		public BaseResponse RemoveVirtualMachineFromLannotoConfig(string sessionToken, string lannotoVirtualMachineRef)
		{
			// Deletion is driven by the hypervisor system ID and cluster of the VM, so the
			// configured VM and its host are looked up first.
			var response = new BaseResponse();
			try
			{
				// Ends up holding the last agent call made: the VM lookup, the host lookup or the
				// delete.
				AgentServiceReturn result = null;

				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Two flags separate the failure stages: configured means the VM was found,
				// deleted means the agent reported it removed.
				var configured = false;
				var deleted = false;

				proxy.OpenConnection(agentServiceConnectionDetails,
					serviceProxy =>
					{
						List<VirtualMachine> virtualMachines = null;
						// Looks the VM up by its single reference; a missing VM gives an empty
						// list and configured stays false.
						result = serviceProxy.ConfigGetVirtualMachine(sessionToken, new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

						//make sure we have a single virtual machine to delete
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && virtualMachines.Any())
						{
							// Only the first VM is used, so one reference maps to at most one
							// delete.
							var virtualMachine = virtualMachines.FirstOrDefault();
							if (virtualMachine != null)
							{
								// Set before the host lookup, so a later host or delete failure is
								// reported as ALTERR_REST_080 rather than ALTERR_REST_084.
								configured = true;

								Host host;
								// The host is needed only for its ClusterId, which the delete
								// identifier requires.
								result = serviceProxy.ConfigGetHost(sessionToken, virtualMachine.HostId, true, out host);

								if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && host != null)
								{
									bool vmDeleted;
									// The delete is keyed by VirtualMachineSystemId and ClusterId,
									// not by the reference the client sent.
									result = serviceProxy.ConfigDeleteVirtualMachine(sessionToken,
										new List<ClusterVmIdentifier>
											{
												new ClusterVmIdentifier
												{
													VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
													ClusterId = host.ClusterId
												}
											}, out vmDeleted);

									// The vmDeleted output decides the outcome here, independently
									// of the call's result code.
									if (vmDeleted)
									{
										deleted = true;
									}
								}
							}
						}


					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				//make sure we have configured the vm
				if (!configured)
				{
					// The VM reference did not resolve to a configured VM; nothing was deleted.
					ResponseMapper.MapFail(response, "ALTERR_REST_084");
					return response;
				}

				//make sure we could delete the vm
				if (!deleted)
				{
					// The VM was found but the host lookup failed or the agent did not report it
					// deleted.
					ResponseMapper.MapFail(response, "ALTERR_REST_080");
					return response;
				}

				//remove the vm from the config
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					// deleted is always true at this point, so success depends only on the delete
					// call's result code.
					if (deleted)
					{
						// Both the vmDeleted flag and the delete call's result code agree.
						ResponseMapper.MapSuccess(response);
						return response;
					}
				}

				// Reached when vmDeleted was true but the delete call's result code was not
				// SUCCESS.
				ResponseMapper.MapFail(response, "ALTERR_REST_013", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_060", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_014", e);
				return response;
			}
		}
        
		/// <summary>
		/// Gets all virtual machines.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <returns></returns>
		public VirtualMachinesResponse GetAllVirtualMachines(string sessionToken)
		{
			// Passes the string "false" as configuredOnly, the same form a URI query would carry,
			// so discovered but unconfigured VMs are included.
			return GetVirtualMachines(sessionToken, "false");
		}
        
		/// <summary>
		/// Gets the virtual machines.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="configuredOnly">Should restrict to configured only.</param>
		/// <returns></returns>
		public VirtualMachinesResponse GetVirtualMachines(string sessionToken, string configuredOnly)
		{
			// Returns VM summaries known to the agent, either all of them or only the configured
			// ones.
			var response = new VirtualMachinesResponse();

			try
			{
				// The flag arrives as a URI string and is converted by the shared Utilities
				// helper, as the other optional flags in this class are.
				var convertedConfiguredOnly = Utilities.ConvertUriStringToBoolean(configuredOnly);
				// Response DTOs, distinct from the configuration VirtualMachine type aliased at
				// the top.
				var vms = new List<Lannoto.RestService.Interface.DTO.VirtualMachine>();
				// Written inside the delegate; checked right after OpenConnection returns.
				AgentServiceReturn result = null;

				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				// Starts empty so vmSummaries is never null; the out argument replaces it inside
				// the delegate.
				IEnumerable<VirtualMachineSummary> vmSummaries = new List<VirtualMachineSummary>();

				// An empty ClusterVmIdentifier list asks for every summary; the same call with an
				// empty list is used by the two lookup endpoints that follow.
				proxy.OpenConnection(agentServiceConnectionDetails,
					serviceProxy =>
					{
						//retrieve the summaries
						result = serviceProxy.GetVirtualMachineSummary(sessionToken, new List<ClusterVmIdentifier>(), out vmSummaries);

					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Filtering happens locally after the full list has been fetched.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					//if we are to include configured only
					var vmSummariesFiltered =
									convertedConfiguredOnly
											? vmSummaries.Where(vm => vm.Configured).ToList()
											: vmSummaries.ToList();
                    
					// Each summary is mapped one to one, keeping the agent's order.
					foreach (var vmSummary in vmSummariesFiltered)
					{
						//map the vm to the response
						vms.Add(VirtualMachineMapper.Map(vmSummary));
					}
                    
					// An agent with no matching VMs still gives success with an empty list.
					response.VirtualMachines = vms;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Only a failed summary call reaches this code; the agent's result travels with
				// it.
				ResponseMapper.MapFail(response, "ALTERR_REST_015", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_061", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_016", e);
				return response;
			}
		}
        
		/// <summary>
		/// Gets the LannotoVirtualMachineRef using the HypervisorVirtualMachineUuid.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="hypervisorVirtualMachineUuid">The hypervisor virtual machine UUID.</param>
		/// <returns></returns>
		public VirtualMachineIdentificationDetailsResponse GetLannotoVirtualMachineRefFromHypervisorVirtualMachineUuid(string sessionToken,
			string hypervisorVirtualMachineUuid)
		{
			// Maps a hypervisor UUID to the configured VM identification details, by scanning
			// every VM summary.
			var response = new VirtualMachineIdentificationDetailsResponse();

			try
			{
				// Collects one entry per configured summary matched before the loop stops.
				var virtualMachineIdentificationDetails = new List<VirtualMachineIdentificationDetails>();
				// Separates no configured match from an agent failure when choosing the error code
				// below.
				var foundConfigured = false;
				// Written inside the delegate and read once after it returns.
				AgentServiceReturn result = null;
                // An unknown token throws AuthenticationException here, mapped to ALTERR_REST_088.
                var connectionDetails = GetConnectionFromSessionToken(sessionToken);
				// Starts empty so the query below never runs over null if the out argument is not
				// assigned.
				IEnumerable<VirtualMachineSummary>  vmSummaries = new List<VirtualMachineSummary>();

				// Fetches every summary (empty identifier list) and matches the UUID locally.
				proxy.OpenConnection(connectionDetails,
					serviceProxy =>
					{
						//retrieve the summaries
						result = serviceProxy.GetVirtualMachineSummary(sessionToken, new List<ClusterVmIdentifier>(), out vmSummaries);
                      
					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Matching only starts when the summary call succeeded.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					// Case-insensitive match on VirtualMachineSystemId; the query is lazy and runs
					// in the foreach. A summary with a null VirtualMachineSystemId would throw
					// there, ending in ALTERR_REST_089.
					var vmSummariesFiltered =
						from vm in vmSummaries
						where vm.VirtualMachineSystemId.Equals(hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase)
						select vm;

					// The loop stops at the first unconfigured match but keeps configured matches
					// found before it. For matches [configured A, unconfigured B, configured C]
					// only A is returned, with success.
					foreach (var vmSummary in vmSummariesFiltered)
					{
						// An unconfigured match ends the search; it is logged and left out of the
						// response.
						if (!vmSummary.Configured)
						{
							// Logged with the requested UUID so the log shows which lookup found
							// only an unconfigured VM.
							logProvider.Trace(MethodBase.GetCurrentMethod().Name,
								string.Format("Hypervisor Virtual Machine UUID: {0} is not configured", hypervisorVirtualMachineUuid));
							break;
						}
						// Set together with the Add below, so a true flag always comes with a
						// non-empty list.
						foundConfigured = true;

						// The mapper copies the identifying fields from the summary into the
						// response DTO.
						virtualMachineIdentificationDetails.Add(VirtualMachineMapper.MapIdentificationDetails(vmSummary));
					}

					// Both conditions are set together in the loop, so either implies the other
					// here.
					if (foundConfigured && virtualMachineIdentificationDetails.Any())
					{
						// All configured matches found before the loop stopped are returned.
						response.VirtualMachineIdentificationDetails = virtualMachineIdentificationDetails;
						ResponseMapper.MapSuccess(response);
						return response;
					}
				}

                //If no configured VM was found for the UUID
				if (!foundConfigured)
				{
					// A failed summary call also leaves foundConfigured false, so it is reported
					// here as ALTERR_REST_090 as well.
					ResponseMapper.MapFail(response, "ALTERR_REST_090");
					return response;
				}

				ResponseMapper.MapFail(response, "ALTERR_REST_087", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_088", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_089", e);
				return response;
			}
		}

		/// <summary>
		/// Gets the Hypervisor Virtual Machine UUID using the LannotoVirtualMachineRef
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <returns></returns>
		public VirtualMachineIdentificationDetailsResponse GetHypervisorVirtualMachineUuidFromLannotoVirtualMachineRef(
					string sessionToken,
					string lannotoVirtualMachineRef)
		{
			// Maps a VM reference to its hypervisor identification details, again by scanning
			// every summary locally.
			var response = new VirtualMachineIdentificationDetailsResponse();

			try
			{
				// Written inside the delegate and read once after it returns.
				AgentServiceReturn result = null;

				//get the connection for the session information
				var connectionDetails = GetConnectionFromSessionToken(sessionToken);
				// Starts empty so FirstOrDefault below never runs over null.
				IEnumerable<VirtualMachineSummary> vmSummaries = new List<VirtualMachineSummary>();

				// Fetches all summaries; the reference is matched locally, not by the agent.
				proxy.OpenConnection(connectionDetails,
					serviceProxy =>
					{
						//retrieve the summaries
						result = serviceProxy.GetVirtualMachineSummary(sessionToken, new List<ClusterVmIdentifier>(),
							out vmSummaries);
					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Matching only starts when the summary call succeeded.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					//get the vm identification for the summary
					var vmSummary =
						vmSummaries.FirstOrDefault(
							vm =>
								!(string.IsNullOrEmpty(vm.VirtualMachineId)) &&
								vm.VirtualMachineId.Equals(lannotoVirtualMachineRef, StringComparison.OrdinalIgnoreCase) &&
								vm.Configured);

					// The match is the first summary whose non-empty VirtualMachineId equals the
					// reference ignoring case and which is configured; an unconfigured summary
					// with the same ID is passed over.
					if (vmSummary != null)
					{
						// At most one entry is returned, wrapped in a list to share the response
						// type of the reverse lookup above.
						response.VirtualMachineIdentificationDetails = new List
							<VirtualMachineIdentificationDetails>
							{
								// The same mapper as the reverse lookup, so both directions return
								// the same fields.
								VirtualMachineMapper.MapIdentificationDetails(vmSummary)
							};

						// Success only when a configured match with that reference exists.
						ResponseMapper.MapSuccess(response);
						return response;
					}
				}

				// A failed summary call and a missing match share this code; the result code tells
				// them apart.
				ResponseMapper.MapFail(response, "ALTERR_REST_091", result.ReturnResult);
				return response;

			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_092", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_093", e);
				return response;
			}
		}
        
		/// <summary>
		/// Gets the virtual machine settings.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <returns></returns>
		public VirtualMachineSettingsResponse GetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef)
		{
			// Returns the backup settings of one configured VM.
			var response = new VirtualMachineSettingsResponse();

			try
			{
				// Written inside the delegate and checked once after OpenConnection returns.
				AgentServiceReturn result = null;

				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				// Starts as an empty list; the out argument below replaces it.
				List<VirtualMachine> virtualMachines = new List<VirtualMachine>();

				//get the backup settings for the vm
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// Looks the VM up by its single reference; an unknown reference gives an empty
					// list.
					result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
						new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// The call can succeed and still return no VM, which is handled just below.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					// An empty list gives null here and the specific ALTERR_REST_017; a null list
					// would make FirstOrDefault throw and end in ALTERR_REST_019.
					var virtualMachine = virtualMachines.FirstOrDefault();
					if (virtualMachine == null)
					{
						// No agent result code is attached, since the lookup call itself
						// succeeded.
						ResponseMapper.MapFail(response, "ALTERR_REST_017");
						return response;
					}

					//map the backup settings
					var vmBackupSettingsData = VirtualMachineMapper.MapBackupSettings(virtualMachine.BackupSettings);

					// Only the BackupSettings part of the configured VM is mapped into the
					// response.
					response.VirtualMachineSettings = vmBackupSettingsData;

					// Success once the VM exists and its settings are mapped.
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Only a failed ConfigGetVirtualMachine call reaches this code.
				ResponseMapper.MapFail(response, "ALTERR_REST_018", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_062", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_019", e);
				return response;
			}
		}
        
		/// <summary>
		/// Gets the virtual machine schedules and corresponding run times.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <returns></returns>
		public SchedulesResponse GetVirtualMachineSchedules(string sessionToken, string lannotoVirtualMachineRef)
		{
			// Combines the VM's backup schedules with its sandbox restore settings into one list
			// of schedule DTOs.
			var response = new SchedulesResponse();

			try
			{
				// Two results are kept because both calls run in the same delegate and each must
				// succeed.
				AgentServiceReturn schedulesResult = null;
				// Result of the sandbox settings call, checked together with the schedules result
				// below.
				AgentServiceReturn sandboxSettingsResult = null;

				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				
				//to hold the schedules                
				var schedules = new List<Lannoto.RestService.Interface.DTO.BackupSchedule>();

				// Filled by ref in the delegate; it holds both backup and sandbox entries, told
				// apart by their job type.
				IEnumerable<global::Lannoto.Contracts.Data.Config.BackupSchedule> configBackupSchedules = new List<global::Lannoto.Contracts.Data.Config.BackupSchedule>();
				// Sandbox settings are looked up by schedule ID when a sandbox schedule is mapped.
				IEnumerable<global::Lannoto.Contracts.Data.Config.SandboxRestoreSetting> configSandboxSchedules = new List<global::Lannoto.Contracts.Data.Config.SandboxRestoreSetting>();

				//get the backup and sandbox restore schedules of the vm
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// First of the two agent calls; it lists every schedule assigned to the VM,
					// including sandbox ones.
					schedulesResult = serviceProxy.ConfigGetVirtualMachineSchedules(sessionToken,
						lannotoVirtualMachineRef, ref configBackupSchedules);

					// Second of the two calls, on the same connection; a failure here fails the
					// whole response.
					sandboxSettingsResult = serviceProxy.ConfigGetVirtualMachineSandboxRestoreSettings(sessionToken,
						lannotoVirtualMachineRef, ref configSandboxSchedules);

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Either call failing gives ALTERR_REST_020 without an agent result code.
				if (schedulesResult.ReturnResult == AgentServiceReturnResult.SUCCESS && sandboxSettingsResult.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					// Schedules whose primary job type is neither BACKUP nor a SANDBOX
					// sub-operation are skipped.
					foreach (var backupSchedule in configBackupSchedules)
					{
						// Stays null for plain backup schedules, which MapSchedule receives as the
						// second argument.
						SandboxRestoreSetting sandboxRestoreSetting = null;
                        
						//if this is a backup schedule then add it to the response, else if this is a sandbox restore then add it to the response with sandbox properties
						if (backupSchedule.PrimaryJobType.OperationType == JobOperationType.BACKUP)
						{
							// Backup schedules carry no sandbox setting.
							schedules.Add(ScheduleMapper.MapSchedule(backupSchedule, null));
						}
						else if (backupSchedule.PrimaryJobType.SubOperationType == JobSubOperationType.SANDBOX)
						{
							// The sandbox setting is matched by its BackupSchedule.ID ignoring
							// case; if none matches, MapSchedule gets null.
							sandboxRestoreSetting = configSandboxSchedules.FirstOrDefault(x => x.BackupSchedule.ID.Equals(backupSchedule.ID, StringComparison.OrdinalIgnoreCase));
							// The sandbox setting found above, possibly null, is mapped alongside
							// the schedule.
							schedules.Add(ScheduleMapper.MapSchedule(backupSchedule, sandboxRestoreSetting));
						}
					}

					// A VM with no schedules gives success with an empty list.
					response.BackupSchedules = schedules;

					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Reached when either of the two calls failed; no agent result code is attached.
				ResponseMapper.MapFail(response, "ALTERR_REST_020");
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_063", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_021", e);
				return response;
			}
		}
       
		/// <summary>
		/// Gets the virtual machine backup locations.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <param name="includeBackupLocations">If this is the string true</param>
		/// <param name="includeOffsiteLocations">If this is the string true</param>
		/// <returns></returns>
		public BackupLocationsResponse GetVirtualMachineBackupLocations(string sessionToken, string lannotoVirtualMachineRef, string includeBackupLocations, string includeOffsiteLocations)
		{
			// Lists the locations of the VM's primary pool, secondary pool, or both, as chosen by
			// two URI flags.
			var response = new BackupLocationsResponse();

			try
			{
				// Both flags arrive as URI strings and are converted with the shared helper.
				var convertedIncludeBackupLocations = Utilities.ConvertUriStringToBoolean(includeBackupLocations);
				// With both flags false the response is a success with an empty list.
				var convertedincludeOffsiteLocations = Utilities.ConvertUriStringToBoolean(includeOffsiteLocations);
				
				// Written inside the delegate and checked once after it returns.
				AgentServiceReturn result = null;
                
				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Response DTOs, built from the configuration locations of the VM's pools.
				var backupLocations = new List<Lannoto.RestService.Interface.DTO.BackupLocation>();
				// Starts as an empty list and is replaced by the out argument.
				List<VirtualMachine> virtualMachines = new List<VirtualMachine>();

				//get the backup settings for the vm
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// The pools are read from the configured VM itself, so only locations assigned
					// to it are listed.
					result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
						new List<string> { lannotoVirtualMachineRef }, out virtualMachines);
                    
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// A null list is guarded, but an empty one reaches First(), which throws
				// InvalidOperationException and ends in ALTERR_REST_023.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && virtualMachines != null)
				{
					// The first VM returned is the only one used.
					var vm = virtualMachines.First();

					// Primary pool locations are mapped with true and secondary ones with false;
					// that flag is how the mapper tells them apart.
					if (convertedIncludeBackupLocations)
					{
						// Every location in the primary pool is mapped, in the pool's order.
						foreach (var backupLocation in vm.PrimaryRepositoryPool.BackupLocations)
						{
							// Mapped with true, as for primary pool locations in
							// GetBackupLocations.
							backupLocations.Add(BackupLocationMapper.Map(backupLocation, true));
						}
					}

					// Offsite locations follow the primary ones in the list.
					if (convertedincludeOffsiteLocations)
					{
						// Every location in the secondary pool is mapped, in the pool's order.
						foreach (var backupLocation in vm.SecondaryRepositoryPool.BackupLocations)
						{
							// Mapped with false, as for non-primary pools in GetBackupLocations.
							backupLocations.Add(BackupLocationMapper.Map(backupLocation, false));
						}
					}

					// Success once the VM is found, whatever the flags select.
					response.BackupLocations = backupLocations;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Only a failed VM lookup reaches this code.
				ResponseMapper.MapFail(response, "ALTERR_REST_022", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_064", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_023", e);
				return response;
			}
		}
        
		/// <summary>
		/// Sets the virtual machines backup policy.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <param name="vmBackupSettingsUpdateData">The vm backup settings update data.</param>
		/// <returns></returns>
		public BaseResponse SetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef, VmBackupSettingsUpdateData vmBackupSettingsUpdateData)
		{
			// Updates the two retention periods of one VM after confirming the VM exists.
			var response = new BaseResponse();

			try
			{
				// Result of the VM lookup; the retention call keeps its own result.
				AgentServiceReturn vmResult = null;
				// Result of the retention upsert, read only when the VM lookup succeeded.
				AgentServiceReturn retentionResult = null;

				// Negative day counts are rejected before the session lookup, so a bad token with
				// negative values gets ALTERR_REST_135, not ALTERR_REST_065. Zero passes.
				if (vmBackupSettingsUpdateData.BackupLocationRetentionPolicyInDays < 0 ||
					vmBackupSettingsUpdateData.OffsiteLocationRetentionPolicyInDays < 0)
				{
					// No agent call has been made at this point.
					ResponseMapper.MapFail(response, "ALTERR_REST_135");
					return response;
				}

				// An unknown token throws AuthenticationException here, mapped to ALTERR_REST_065.
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				//LOAD THE EXISTING VM
				//we load the existing vm before updating so that we can retain all the unchanged data
				VirtualMachine resolvedVm = null;
                // The upsert below is keyed only by the reference and the two day counts; this
                // lookup gates it on the VM being configured.
                proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// Filled by the out argument and reduced to its first entry below.
					List <VirtualMachine> virtualMachines;
					// A single-reference lookup; an unknown reference gives an empty list.
					vmResult = serviceProxy.ConfigGetVirtualMachine(sessionToken,
						new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

					// resolvedVm is set only when the call succeeded and returned at least one VM.
					if (vmResult.ReturnResult == AgentServiceReturnResult.SUCCESS && virtualMachines.Any())
					{
						// The first VM returned is the one taken as the target.
						resolvedVm = virtualMachines.FirstOrDefault();
					}

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Covers both a failed lookup and an unknown reference.
				if (resolvedVm == null)
				{
					// No agent code is attached, since the two cases above are not told apart.
					ResponseMapper.MapFail(response, "ALTERR_REST_083");
					return response;
				}
                
				// resolvedVm is only set on a successful lookup, so this check always passes once
				// the null check above has.
				if (vmResult.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					//UPDATE THE BACKUP RETENTION POLICY
					proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
					{
						// Both retention values are sent in one call for the single referenced VM.
						retentionResult = serviceProxy.ConfigUpsertVirtualMachineBackupRetentionSettings(sessionToken,
							new List<string> { lannotoVirtualMachineRef },
							vmBackupSettingsUpdateData.BackupLocationRetentionPolicyInDays,
							vmBackupSettingsUpdateData.OffsiteLocationRetentionPolicyInDays);

					}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

					//return the result
					if (retentionResult.ReturnResult == AgentServiceReturnResult.SUCCESS)
					{
						// Success means the agent stored both retention values.
						ResponseMapper.MapSuccess(response);
						return response;
					}
				}

				// Reached when the retention call failed; no agent result code is attached.
				ResponseMapper.MapFail(response, "ALTERR_REST_026");
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_065", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_027", e);
				return response;
			}
		}
        
		/// <summary>
		/// Adds the virtual machine to lannoto configuration.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="hypervisorVirtualMachineUuid">The hypervisor virtual machine UUID.</param>
		/// <param name="lannotoHypervisorRef">The lannoto hypervisor REF.</param>
		/// <returns></returns>
		public SimpleResponse AddVirtualMachineToLannotoConfiguration(string sessionToken,
			string hypervisorVirtualMachineUuid, string lannotoHypervisorRef)
		{
			// Adds a discovered VM to the configuration, or returns its existing reference when it
			// is already configured.
			var response = new SimpleResponse();

			try
			{
				// Non-empty when the matching summary already has a VirtualMachineId; that ID is
				// returned without creating anything.
				var alreadyConfiguredVmId = string.Empty;
				// Holds the summary call's result, or the creation call's when one was made.
				AgentServiceReturn result = null;
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				// Non-empty only after ConfigCreateVirtualMachines succeeded.
				var addedLannotoVirtualMachineRef = string.Empty;
				// Set when exactly one unconfigured match was found, so a failed creation is told
				// apart from no match.
				var foundInDiscovery = false;
				// The two multiple-match flags give ambiguous UUIDs their own error codes below.
				var multipleFoundInSummary = false;
				var multipleFoundInCluster = false;

				// Every lookup and the creation run in this one delegate on one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, delegate(IAgentService serviceProxy)
				{
					IEnumerable<VirtualMachineSummary> vmSummaries;
					// With a hypervisor reference the agent is asked only for that cluster and VM
					// pair; without one, every summary is fetched.
					result = serviceProxy.GetVirtualMachineSummary(sessionToken,
						string.IsNullOrEmpty(lannotoHypervisorRef)
							? new List<ClusterVmIdentifier>()
							: new List<ClusterVmIdentifier>
							{
								new ClusterVmIdentifier
								{
									// The hypervisor reference is used as the ClusterId here and
									// matched against summary ClusterId values below.
									ClusterId = lannotoHypervisorRef,
									VirtualMachineSystemId = hypervisorVirtualMachineUuid
								}
							}, out vmSummaries);

					// Matching is skipped on a failed call or a null list, leaving every flag
					// false.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && vmSummaries != null)
					{
						// The matching summaries; more than one means the UUID is ambiguous.
						List<VirtualMachineSummary> vms;
						// Without a cluster the UUID alone must be unique among all summaries.
						if (string.IsNullOrEmpty(lannotoHypervisorRef))
						{
							// Case-insensitive match on VirtualMachineSystemId; a summary with a
							// null ID throws here and ends in ALTERR_REST_030.
							vms = vmSummaries.ToList().Where(vm => vm.VirtualMachineSystemId.Equals(hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase)).ToList();
							// Two or more matches are ambiguous and nothing is configured.
							if (vms.Count > 1)
							{
								logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("VmSystemId: {0} is not unique in VmSummary", hypervisorVirtualMachineUuid));
								// Reported below as ALTERR_REST_028.
								multipleFoundInSummary = true;
							}
						}
						else
						{
							// With a cluster the match also requires ClusterId equal to the
							// hypervisor reference, ignoring case.
							vms = vmSummaries.ToList().Where(vm => vm.VirtualMachineSystemId.Equals(hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase) && vm.ClusterId.Equals(lannotoHypervisorRef, StringComparison.OrdinalIgnoreCase)).ToList();
							// Two or more matches inside one cluster are ambiguous.
							if (vms.Count > 1)
							{
								logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("VmSystemId: {0} is not unique in the Cluster", hypervisorVirtualMachineUuid));
								// Reported below as ALTERR_REST_086.
								multipleFoundInCluster = true;
							}
						}

						// Only an unambiguous match is acted on.
						if (!multipleFoundInSummary && !multipleFoundInCluster)
						{
							// No match gives null here, which leaves every flag false and ends in
							// ALTERR_REST_094.
							var vmSummary = vms.FirstOrDefault();

							//check to see if the vm is configured
							if (vmSummary != null)
							{
								// A summary with a VirtualMachineId is already configured; that ID
								// is returned as the answer.
								if (!string.IsNullOrEmpty(vmSummary.VirtualMachineId))
								{
									// Returning the existing ID makes a repeat request for the
									// same VM succeed without creating a duplicate.
									alreadyConfiguredVmId = vmSummary.VirtualMachineId;
								}
								else
								{
									//configure the vm
									foundInDiscovery = true;
									// New configuration record: a fresh GUID as VirtualMachineId,
									// type Protected, and the host, system ID and name copied from
									// the summary.
									var vm = new VirtualMachineDei
									{
										VirtualMachineId = Guid.NewGuid().ToString(),
										HostId = vmSummary.HostId,
										VirtualMachineType = VirtualMachineType.Protected,
										VirtualMachineSystemId = vmSummary.VirtualMachineSystemId,
										VirtualMachineName = vmSummary.VirtualMachineName
									};

									// Pairs returned by the agent for the created VMs; only the
									// first key is read.
									IEnumerable<KeyValuePair<string, HostVmIdentifier>> results;
									// A single-VM create; the out results describe the created
									// entry.
									result = serviceProxy.ConfigCreateVirtualMachines(sessionToken, new List<VirtualMachineDei>
									{
										vm
									}, out results);

									// A failed creation leaves addedLannotoVirtualMachineRef empty
									// and ends in ALTERR_REST_029.
									if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
									{
										// The returned reference is the first result's key, as
										// reported by the agent. An empty results collection makes
										// First() throw, ending in ALTERR_REST_030.
										addedLannotoVirtualMachineRef = results.First().Key;
									}
								}
							}
						}
					}
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Checked in order: existing reference, newly added reference, ambiguity in all
				// summaries, ambiguity in the cluster, no match, and finally a failed creation.
				if (!string.IsNullOrEmpty(alreadyConfiguredVmId))
				{
					// The existing reference is returned as a success.
					response.Data = alreadyConfiguredVmId;
					ResponseMapper.MapSuccess(response);
					return response;
				}
				// The newly created reference is returned as a success.
				if (!string.IsNullOrEmpty(addedLannotoVirtualMachineRef))
				{
					response.Data = addedLannotoVirtualMachineRef;
					ResponseMapper.MapSuccess(response);
					return response;
				}
				// Ambiguous UUID across all summaries, when no hypervisor reference was given.
				if (multipleFoundInSummary)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Multiple VM System IDs found in VM Summary");
					ResponseMapper.MapFail(response, "ALTERR_REST_028", result.ReturnResult);
					return response;
				}
				// Ambiguous UUID inside the given cluster.
				if (multipleFoundInCluster)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Multiple VM System IDs found Cluster in VM Summary");
					ResponseMapper.MapFail(response, "ALTERR_REST_086", result.ReturnResult);
					return response;
				}
				// No summary matched, or the summary call failed.
				if (!foundInDiscovery)
				{
					logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VM not found in discovery");
					ResponseMapper.MapFail(response, "ALTERR_REST_094", result.ReturnResult);
				    return response;
				}

				// A single match was found and creation was attempted but did not succeed.
				ResponseMapper.MapFail(response, "ALTERR_REST_029", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_066", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_030", e);
				return response;
			}
		}

		/// <summary>
		/// Adds the vm to backup location.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <param name="backupLocationId">The backup location id.</param>
		/// <returns></returns>
		public BaseResponse AddVmToLocation(string sessionToken, string lannotoVirtualMachineRef,
			string backupLocationId)
		{
			// Assigns a VM to the pool that owns the given location; the pool type picks which
			// upsert argument carries it.
			var response = new BaseResponse();

			try
			{
				// Holds the last agent call made, reported with the failure code.
				AgentServiceReturn result = null;
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Set only when the upsert succeeds; any earlier failure leaves it false.
				var configUpdated = false;


				// Location lookup, pool lookup and upsert run in sequence on one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, delegate(IAgentService serviceProxy)
				{
					BackupLocation backupLocation;
					// The location is fetched only for its BackupLocationPoolId; the assignment is
					// made to the pool.
					result = serviceProxy.ConfigGetBackupLocation(sessionToken,
						backupLocationId, out backupLocation);

					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && backupLocation != null)
					{
						// Pool ID mapped to a one-item list holding the VM reference.
						var inputVMs = new Dictionary<string, List<string>>
						{
							{
								backupLocation.BackupLocationPoolId, 
								new List<string>
								{
									lannotoVirtualMachineRef
								}
							}
						};

						// Fetched only to read IsPrimary.
						BackupLocationPool backupLocationPool;
						// The false flag is passed to the agent unchanged, as in
						// GetBackupLocations.
						result = serviceProxy.ConfigGetBackupLocationPool(sessionToken, backupLocation.BackupLocationPoolId,
							out backupLocationPool, false);

						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && backupLocationPool != null)
						{
							// Primary pools go in the first dictionary argument and secondary
							// pools in the second; the three trailing lists stay empty.
							result = backupLocationPool.IsPrimary ? serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(sessionToken, inputVMs, new Dictionary<string, List<string>>(), new List<string>(), new List<string>(), new List<string>())
												                              : serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(sessionToken, new Dictionary<string, List<string>>(), inputVMs, new List<string>(), new List<string>(), new List<string>());
							// Success is judged on the upsert's result alone.
							if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
							{
								// Read after OpenConnection returns to choose success or
								// ALTERR_REST_031.
								configUpdated = true;
							}
						}
					}

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				//return the result
				if (!configUpdated)
				{
					// A missing location, missing pool or failed upsert all give this code, with
					// the last result attached.
					ResponseMapper.MapFail(response, "ALTERR_REST_031", result.ReturnResult);
					return response;
				}

				// Success means the agent accepted the upsert.
				ResponseMapper.MapSuccess(response);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_067", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_032", e);
				return response;
			}

		}

		/// <summary>
		/// Removes the vm from backup location.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <param name="backupLocationId">The backup location id.</param>
		/// <returns></returns>
		public BaseResponse RemoveVmFromLocation(string sessionToken, string lannotoVirtualMachineRef,
			string backupLocationId)
		{
			// Removes a VM from the pool that owns the given location, using the same upsert call
			// as AddVmToLocation.
			var response = new BaseResponse();

			try
			{
				// Holds the last agent call made, reported with the failure code.
				AgentServiceReturn result = null;
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Set only when the removal upsert succeeds.
				var configUpdated = false;

				// Location lookup, pool lookup and upsert run in sequence on one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, delegate(IAgentService serviceProxy)
				{
					BackupLocation backupLocation;
					// The location is needed only for its BackupLocationPoolId.
					result = serviceProxy.ConfigGetBackupLocation(sessionToken,
						backupLocationId, out backupLocation);

					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && backupLocation != null)
					{
						// The VM being removed is named in one of the trailing lists below, not in
						// this dictionary.
						var inputVMs = new Dictionary<string, List<string>>
						{
							{
								backupLocation.BackupLocationPoolId,
								new List<string>
								{
									//the entry must be present 
								}
							}
						};

						// Fetched only to read IsPrimary, which decides the argument positions.
						BackupLocationPool backupLocationPool;
						result = serviceProxy.ConfigGetBackupLocationPool(sessionToken, backupLocation.BackupLocationPoolId,
							out backupLocationPool, false);

						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && backupLocationPool != null)
						{
							// For a primary pool the dictionary goes first and the VM reference
							// goes in the second of the three trailing lists.
							if (backupLocationPool.IsPrimary)
							{
								// The first trailing list stays empty; the reference to remove
								// sits in the second.
								result = serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(sessionToken, inputVMs,
									new Dictionary<string, List<string>>(), new List<string>(),
									new List<string>
									{
										lannotoVirtualMachineRef
									}, new List<string>());
							}
							else
							{
								// For a secondary pool the dictionary goes second and the
								// reference goes in the third trailing list.
								result = serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(sessionToken,
									new Dictionary<string, List<string>>(), inputVMs, new List<string>(),
									new List<string>(),
									new List<string>
									{
										lannotoVirtualMachineRef
									});
							}
							// Success is judged on the upsert's result alone.
							if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
							{
								configUpdated = true;
							}
						}
					}

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				//return the result
				if (!configUpdated)
				{
					// A missing location, missing pool or failed upsert all give this code.
					ResponseMapper.MapFail(response, "ALTERR_REST_033", result.ReturnResult);
					return response;
				}

				// Success means the agent accepted the removal upsert.
				ResponseMapper.MapSuccess(response);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_068", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_034", e);
				return response;
			}

		}

		/// <summary>
		/// Adds the vm to schedule.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <param name="scheduleId">The schedule id.</param>
		/// <returns></returns>
		public BaseResponse AddVmToSchedule(string sessionToken, string lannotoVirtualMachineRef,
			string scheduleId)
		{
			// Assigns a VM to a schedule after confirming the schedule exists.
			var response = new BaseResponse();

			try
			{
				// Holds the last agent call made.
				AgentServiceReturn result = null;
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Set only when the upsert succeeds.
				var configUpdated = false;

				// Schedule ID mapped to a one-item list holding the VM reference.
				var scheduleVms = new Dictionary<string, List<string>>
				{
					{
						scheduleId,
						new List<string>
						{
							lannotoVirtualMachineRef
						}
					}
				};

				// The schedule lookup and the upsert share one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, delegate (IAgentService serviceProxy)
				{
					BackupSchedule backupSchedule;
					Dictionary<BackupSchedule, List<VirtualMachine>> assignedVMs;
					// Used only to confirm the schedule exists; the false flag is passed to the
					// agent unchanged.
					result = serviceProxy.ConfigGetBackupSchedule(sessionToken,
						scheduleId, out backupSchedule, out assignedVMs, false);

					// A missing schedule skips the upsert and ends in ALTERR_REST_035.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && backupSchedule != null)
					{
						// The empty list and empty unassignment dictionary mean nothing is removed
						// by this call.
						result = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(
							sessionToken, scheduleVms, new List<string>(), new Dictionary<string, List<string>>());

						// Success is judged on the upsert's result alone.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
						{
							configUpdated = true;
						}
					}

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				//return the result
				if (!configUpdated)
				{
					// A missing schedule or failed upsert both give this code, with the last
					// result attached.
					ResponseMapper.MapFail(response, "ALTERR_REST_035", result.ReturnResult);
					return response;
				}

				// Success means the agent accepted the assignment.
				ResponseMapper.MapSuccess(response);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_069", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_036", e);
				return response;
			}

		}

		/// <summary>
		/// Removes the vm from schedule.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <param name="scheduleId">The schedule id.</param>
		/// <returns></returns>
		public BaseResponse RemoveVmFromSchedule(string sessionToken, string lannotoVirtualMachineRef,
			string scheduleId)
		{
			// Unassigns a VM from a schedule through the same upsert call AddVmToSchedule uses.
			var response = new BaseResponse();

			try
			{
				// Holds the last agent call made.
				AgentServiceReturn result = null;
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Set only when the upsert succeeds.
				var configUpdated = false;

				// The schedule is listed with no VMs to assign.
				var scheduleVms = new Dictionary<string, List<string>>
				{
					{
						scheduleId,
						new List<string>
						{
							//the entry must be present 
						}
					}
				};

				// The VM to unassign is named here, keyed by the same schedule ID.
				var unassignedScheduleVms = new Dictionary<string, List<string>>
				{
					{
						scheduleId,
						new List<string>
						{
							lannotoVirtualMachineRef
						}
					}
				};

				// The schedule lookup and the upsert share one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, delegate(IAgentService serviceProxy)
				{
					BackupSchedule backupSchedule;
					Dictionary<BackupSchedule, List<VirtualMachine>> assignedVMs;
					// Confirms the schedule exists before anything is changed.
					result = serviceProxy.ConfigGetBackupSchedule(sessionToken,
						scheduleId, out backupSchedule, out assignedVMs, false);

					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && backupSchedule != null)
					{
						// Both dictionaries are sent: the empty assignment for the schedule and
						// the unassignment naming the VM.
						result = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(
							sessionToken, scheduleVms, new List<string>(), unassignedScheduleVms);

						// Success is judged on the upsert's result alone.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
						{
							configUpdated = true;
						}
					}

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				//return the result
				if (!configUpdated)
				{
					// A missing schedule or failed upsert both give this code.
					ResponseMapper.MapFail(response, "ALTERR_REST_037", result.ReturnResult);
					return response;
				}

				// Success means the agent accepted the unassignment.
				ResponseMapper.MapSuccess(response);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_070", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_038", e);
				return response;
			}

		}
        
		/// <summary>
		/// Gets the backup locations.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="includeBackupLocations">If the value is the string true.</param>
		/// <param name="includeOffsiteLocations">If the value is the string true.</param>
		/// <returns></returns>
		public BackupLocationsResponse GetBackupLocations(string sessionToken, string includeBackupLocations, string includeOffsiteLocations)
		{
			// Lists every configured location across all pools, primary, secondary or both, as
			// chosen by two URI flags.
			var response = new BackupLocationsResponse();

			try
			{
				// Written inside the delegate and checked once after it returns.
				AgentServiceReturn result = null;

				// Collects mapped locations, primary ones first.
				var backupLocation = new List<Lannoto.RestService.Interface.DTO.BackupLocation>();

				// Both flags false still calls the agent and returns success with an empty list.
				var convertedIncludeBackupLocations = Utilities.ConvertUriStringToBoolean(includeBackupLocations);
				var convertedincludeOffsiteLocations = Utilities.ConvertUriStringToBoolean(includeOffsiteLocations);
                
				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				// Starts empty and is filled by ref.
				IEnumerable<BackupLocationPool> backupLocationPools = new List<BackupLocationPool>();
				// One call returns every pool; the null and false arguments are passed unchanged.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					//get all the backup locations
					result = serviceProxy.ConfigGetBackupLocationPools(sessionToken, ref backupLocationPools, null, false);

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Filtering by pool type happens locally.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					// Filled only when the matching flag is set.
					List<BackupLocationPool> backupLocationPoolPrimary;
					List<BackupLocationPool> backupLocationPoolSecondary;

					if (convertedIncludeBackupLocations)
					{
						// Pools with IsPrimary true count as backup locations and are mapped with
						// true.
						backupLocationPoolPrimary = backupLocationPools.Where(x => x.IsPrimary).ToList();

						// Each primary pool contributes all of its locations.
						foreach (var backupLocationPool in backupLocationPoolPrimary)
						{
							// Locations keep the order the agent returned them in.
							foreach (var location in backupLocationPool.BackupLocations)
							{
								// Mapped with true to mark a primary location, as in
								// GetVirtualMachineBackupLocations.
								backupLocation.Add(BackupLocationMapper.Map(location, true));
							}
						}
					}

					// Offsite entries follow all primary ones.
					if (convertedincludeOffsiteLocations)
					{
						// Every pool with IsPrimary false counts as offsite and is mapped with
						// false.
						backupLocationPoolSecondary = backupLocationPools.Where(x => !x.IsPrimary).ToList();

						// Each secondary pool contributes all of its locations.
						foreach (var backupLocationPool in backupLocationPoolSecondary)
						{
							// Locations keep the order the agent returned them in.
							foreach (var location in backupLocationPool.BackupLocations)
							{
								// Mapped with false to mark an offsite location.
								backupLocation.Add(BackupLocationMapper.Map(location, false));
							}
						}
					}

					// Success even when no pool matches the chosen flags.
					response.BackupLocations = backupLocation;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Only a failed pool listing reaches this code.
				ResponseMapper.MapFail(response, "ALTERR_REST_040", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_071", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_041", e);
				return response;
			}
		}

		/// <summary>
		/// Gets the schedules.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="includeBackupSchedules">If the value is the string true.</param>
		/// <param name="includeSandboxRestoreSchedules">If the value is the string true.</param>
		/// <returns></returns>
		public SchedulesResponse GetSchedules(string sessionToken, string includeBackupSchedules, string includeSandboxRestoreSchedules)
		{
			// Lists backup schedules, sandbox restore schedules, or both, as chosen by two URI
			// flags.
			var response = new SchedulesResponse();

			try
			{
				// Both flags arrive as URI strings and are converted with the shared helper.
				var convertedIncludeBackupSchedules = Utilities.ConvertUriStringToBoolean(includeBackupSchedules);
				var convertedIncludeSandboxRestoreSchedules = Utilities.ConvertUriStringToBoolean(includeSandboxRestoreSchedules);

				//to hold the response slots
				var scheduleSettings = new List<Lannoto.RestService.Interface.DTO.BackupSchedule>();
				// Written by whichever schedule call ran last inside the delegate.
				AgentServiceReturn result = null;

				//validate the session
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// With both flags false no agent call is made; success is returned with
				// BackupSchedules left unassigned. The session lookup above still runs, so an
				// unknown token is rejected first.
				if (!convertedIncludeBackupSchedules && !convertedIncludeSandboxRestoreSchedules)
				{
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Filled by ref when backup schedules are requested.
				IEnumerable<global::Lannoto.Contracts.Data.Config.BackupSchedule> backupSchedules = new List<global::Lannoto.Contracts.Data.Config.BackupSchedule>();
				// Filled by ref when sandbox schedules are requested.
				IEnumerable<global::Lannoto.Contracts.Data.Config.SandboxRestoreSetting> sandboxSchedules = new List<global::Lannoto.Contracts.Data.Config.SandboxRestoreSetting>();

				//get the schedules
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// The assigned VM dictionaries are filled by the agent but are not read here.
					Dictionary<BackupSchedule, List<VirtualMachine>> assignedBackupVms = null;
					if (convertedIncludeBackupSchedules)
					{
						// Only schedules of job type BACKUP are requested; the false flags are
						// passed unchanged.
						result = serviceProxy.ConfigGetSchedules(sessionToken, false, JobOperationType.BACKUP,
							ref backupSchedules, ref assignedBackupVms, false);
					}

					// Sandbox schedules are fetched with a separate call.
					Dictionary<SandboxRestoreSetting, List<VirtualMachine>> assignedSandboxVms = null;
					if (convertedIncludeSandboxRestoreSchedules)
					{
						// When both kinds are requested, this result replaces the backup call's,
						// and that is what the check below tests.
						result = serviceProxy.ConfigGetSandboxRestoreSettings(sessionToken, ref sandboxSchedules, ref assignedSandboxVms, false);
					}
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Reflects only the last call made inside the delegate.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					//backup schedules
					if (convertedIncludeBackupSchedules)
					{
						// Backup schedules are mapped with no sandbox setting.
						foreach (var backupSchedule in backupSchedules)
						{
							// Null as the second argument marks a plain backup schedule, as in
							// GetVirtualMachineSchedules.
							scheduleSettings.Add(ScheduleMapper.MapSchedule(backupSchedule, null));
						}
					}
					//sandbox schedules
					if (convertedIncludeSandboxRestoreSchedules)
					{
						// Each sandbox setting carries its own BackupSchedule, which is mapped
						// together with the setting.
						foreach (var sandboxSchedule in sandboxSchedules)
						{
							// The setting and its schedule are mapped as one entry, after all
							// backup schedules.
							scheduleSettings.Add(ScheduleMapper.MapSchedule(sandboxSchedule.BackupSchedule, sandboxSchedule));
						}
					}

					// Backup entries come first, then sandbox entries.
					response.BackupSchedules = scheduleSettings;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// The failing call's result is attached.
				ResponseMapper.MapFail(response, "ALTERR_REST_039", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_072", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_002", e);
				return response;
			}
		}
        
		/// <summary>
		/// Backups the virtual machine.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <returns></returns>
		public SimpleResponse BackupVirtualMachine(string sessionToken, string lannotoVirtualMachineRef)
		{
			// Queues an immediate backup job for one configured VM and returns the new job's ID.
			var response = new SimpleResponse();

			try
			{
				// Holds the last agent call made.
				AgentServiceReturn result = null;
				// Kept outside the delegate so an unknown VM gets its own code after the call.
				VirtualMachine virtualMachine = null;

				// Set only when AddJobGroup succeeds.
				var operationSuccess = false;
				// Replaced inside the delegate; its ID is read only on success.
				var job = new Job();
                
				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// VM lookup, host lookup and job submission run on one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					List<VirtualMachine> virtualMachines;
					// Single-reference lookup; an unknown reference leaves virtualMachine null.
					result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
						new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

					// A null list is guarded; an empty one gives null from FirstOrDefault below.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && virtualMachines != null)
					{
						// Read after the delegate to tell an unknown VM apart from a later
						// failure.
						virtualMachine = virtualMachines.FirstOrDefault();

						// Nothing further is attempted without a VM.
						if (virtualMachine != null)
						{
							Host host;
							// The host supplies the cluster, label, name and type the job needs.
							result = serviceProxy.ConfigGetHost(sessionToken,
								virtualMachine.HostId, true, out host);

							// A failed host lookup ends in ALTERR_REST_042, since the VM itself
							// was found.
							if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && host != null)
							{
								// The job pairs the host details with the VM's identity; it is
								// queued as a Normal trigger at the local current time with
								// default BackupParameters.
								job = new Job
								{
									ID = Guid.NewGuid().ToString(),
									ClusterId = host.ClusterId,
									HostId = host.ID,
									VmName = virtualMachine.VirtualMachineName,
									VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
									VirtualMachineDbId = virtualMachine.ID,
									HostLabel = host.HostLabel,
									HostName = host.HostName,
									HostType = host.HostType,
									JobType = new Contracts.Data.Jobs.JobType { OperationType = JobOperationType.BACKUP },
									OperationTime = DateTime.Now,
									TriggerType = TriggerType.Normal,
									ScheduledTime = null,
									OperationParameters = new Lannoto.Contracts.Data.Jobs.OperationParameters.BackupParameters()
								};

								// A one-job group with its own GUID; the job's ID, not the
								// group's, is returned to the client.
								var jobGroup = new JobGroup
								{
									ID = Guid.NewGuid().ToString(),
									JobList = new List<Job> { job },
									LastProcessAttempt = null
								};

								// The job may start at once or wait in the queue; either way the
								// job ID is what the client polls with.
								bool startedImmediately;
								// The false flag is passed to the agent unchanged, as in every
								// other AddJobGroup call here.
								result = serviceProxy.AddJobGroup(sessionToken, jobGroup, out startedImmediately, false);
								if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
								{
									// Read after OpenConnection returns.
									operationSuccess = true;
								}
							}
						}
					}
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Checked before operationSuccess so an unknown VM gets ALTERR_REST_096 instead of
				// ALTERR_REST_042.
				if (virtualMachine == null)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_096", result.ReturnResult);
					return response;
				}

				if (operationSuccess)
				{
					// The client passes this ID to GetOperationStatus or AbortOperation.
					response.Data = job.ID;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// A failed host lookup or failed submission.
				ResponseMapper.MapFail(response, "ALTERR_REST_042", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_073", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_043", e);
				return response;
			}

		}

		/// <summary>
		/// Offsites the copy virtual machine.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <returns></returns>
		public SimpleResponse OffsiteCopyVirtualMachine(string sessionToken, string lannotoVirtualMachineRef)
		{
			// SeedToDisk false with no location override makes the shared helper queue an
			// AGENT_OFFSITE_BACKUP job.
			return OffsiteCopyOrSeedVirtualMachine(sessionToken, lannotoVirtualMachineRef,
										new OffsiteCopyParameters
										{ SeedToDisk = false });

		}

		/// <summary>
		/// Seedings to disk virtual machine.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <param name="seedToDiskData">The seed to disk data.</param>
		/// <returns></returns>
		public SimpleResponse SeedToDiskVirtualMachine(string sessionToken, string lannotoVirtualMachineRef,
			SeedToDiskData seedToDiskData)
		{
			// Validation and location resolution run outside any try block, so a null
			// seedToDiskData, an unknown token or an agent failure here is thrown to the caller
			// instead of being mapped.
			var response = new SimpleResponse();

			// The path is the only required field; credentials are only read for network paths.
			if (string.IsNullOrEmpty(seedToDiskData.Path))
			{
				ResponseMapper.MapFail(response, "ALTERR_REST_101");
				return response;
			}

			//resolve the offsite location
			BackupLocation backupLocation = null;
			// A path starting with a backslash, such as \\server\share\seed, is treated as a
			// network share; anything else is matched against local drives.
			if (seedToDiskData.Path.StartsWith("\\")) //unc path
			{
				// The credential is built from the request's username, password and domain with an
				// empty first argument.
				backupLocation = new NetworkBackupLocation
				{
					UncPath = seedToDiskData.Path,
					Credential = new NetworkCredential(string.Empty, seedToDiskData.Username,
						seedToDiskData.Password, seedToDiskData.Domain)
				};

				//validate we are able to connect to this network drive
				var testConnectionSuccessful = false;
				// The session is needed here to test the share before any job is queued.
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Asks the agent to check the candidate location before any job uses it.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					BackupLocationStatus backupLocationStatus;
					// The null first argument and the unsaved location are passed as they are; the
					// location is not stored in the configuration by this call.
					var result = serviceProxy.GetBackupLocationStatus(sessionToken,
						null, backupLocation, out backupLocationStatus);

					// Only an Available status counts; any other status or a failed call rejects
					// the path.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS &&
						backupLocationStatus.BackupLocationAvailablity ==
						BackupLocationAvailablityStatus.Available)
					{
						// Read after OpenConnection returns.
						testConnectionSuccessful = true;
					}

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// An unreachable share stops the request before the helper is called.
				if (!testConnectionSuccessful)
				{
					// No agent result code is attached here.
					ResponseMapper.MapFail(response, "ALTERR_REST_133");
					return response;
				}
			}
			else
			{
				//find the logical drive the path is on
				var logicalDrives = LocalDrives.GetLogicalDrivesSync();
				// The first drive whose DeviceId starts the path, ignoring case, is used; e.g.
				// D:\Seeds\VM1 matches DeviceId D:.
				foreach (var logicalDrive in logicalDrives)
				{
					//check to see if the drive root path (device id) matches the path minus the last slash  
					if (seedToDiskData.Path.StartsWith(logicalDrive.DeviceId, StringComparison.OrdinalIgnoreCase))
					{
						// Logged to show a local drive matched the requested path.
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Logical Drive found");

						// Directory is the path after DeviceId and a backslash, so D:\Seeds\VM1
						// gives Seeds\VM1 and D:\ gives an empty string. A bare D: matches neither
						// form, so Replace leaves D: as the directory. Empty Size or FreeSpace
						// strings become 0.
						backupLocation = new LocalBackupLocation
						{
							DeviceId = logicalDrive.DeviceId, //root path
							Directory = seedToDiskData.Path.StartsWith(logicalDrive.DeviceId + "\\", StringComparison.OrdinalIgnoreCase)
								? seedToDiskData.Path.Substring(logicalDrive.DeviceId.Length + 1)
								: seedToDiskData.Path.Replace(logicalDrive.DeviceId + "\\", string.Empty), //the directory on the drive, if no remaining path will remain if they just want to seed to root
							FileSystem = logicalDrive.FileSystem,
							DriveTypeId = logicalDrive.DriveTypeId,
							Size = !string.IsNullOrEmpty(logicalDrive.Size) ? Convert.ToInt64(logicalDrive.Size) : 0,
							FreeSpace = !string.IsNullOrEmpty(logicalDrive.FreeSpace) ? Convert.ToInt64(logicalDrive.FreeSpace) : 0,
							Name = logicalDrive.Name,
							VolumeSerialNumber = logicalDrive.VolumeSerialNumber,
							VolumeName = logicalDrive.VolumeName,
							Description = seedToDiskData.Path,
							ConnectedToHost = null
						};

						// Logged once the local location is built.
						logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Local backup location built from logical drive");
						// Later drives are not checked once one has matched.
						break;
					}
				}
			}

			//if the backup location is not resolved, don't proceed
			if (backupLocation == null)
			{
				// Reached when a local path matches no logical drive.
				ResponseMapper.MapFail(response, "ALTERR_REST_102");
				return response;
			}

			// The resolved location is handed to the shared helper as OffsiteLocationOverride with
			// SeedToDisk true, which makes the job a SEED_OFFSITE_BACKUP.
			return OffsiteCopyOrSeedVirtualMachine(sessionToken, lannotoVirtualMachineRef,
										new OffsiteCopyParameters
										{ SeedToDisk = true, OffsiteLocationOverride = backupLocation });
		}

		/// <summary>
		/// Verification operation
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="verificationOperationData">The verification operation data.</param>
		/// <returns></returns>
		public SimpleResponse VerifyVirtualMachine(string sessionToken, VerificationOperationData verificationOperationData)
		{
			// Queues a verification job for a backup version stored at a given location,
			// identified by name, UUID and version from the request.
			var response = new SimpleResponse();

			try
			{
				// Set when the location is a server location; such locations are refused.
				var serverBackupLocationFound = false;
				// Set once the verification host is found, so a missing host gets its own code.
				var hostFound = false;

				// Holds the last agent call made.
				AgentServiceReturn result = null;
				// Set only when AddJobGroup succeeds.
				var operationSuccess = false;
				// Replaced inside the delegate; its ID is read only on success.
				var job = new Job();

				//validate request Data
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// The session is resolved before the fields are checked, so an unknown token gets
				// ALTERR_REST_127 first. The fields are then checked in order and the first
				// missing one decides the code.
				if (string.IsNullOrEmpty(verificationOperationData.VirtualMachineName))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_120");
					return response;
				}
				// The UUID becomes the job's VirtualMachineSystemId.
				if (string.IsNullOrEmpty(verificationOperationData.HypervisorVirtualMachineUuid))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_121");
					return response;
				}
				// The version string is parsed later with a fixed pattern; here it is only checked
				// for presence.
				if (string.IsNullOrEmpty(verificationOperationData.VerificationBackupVersion))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_122");
					return response;
				}

				// The location ID selects the configured location whose path is overridden below.
				if (string.IsNullOrEmpty(verificationOperationData.VerificationLocationId))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_123");
					return response;
				}
				// The host ID selects where the verification runs.
				if (string.IsNullOrEmpty(verificationOperationData.VerificationLannotoHostId))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_124");
					return response;
				}

				// Host lookup, location lookup, location edit and job submission share one
				// connection.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					Host host;
					// The true flag is passed unchanged, as in the other ConfigGetHost calls.
					result = serviceProxy.ConfigGetHost(sessionToken,
						verificationOperationData.VerificationLannotoHostId, true, out host);

					// A missing host leaves hostFound false, reported as ALTERR_REST_125.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && host != null)
					{
						// Set before the location lookup, so a later location failure reports
						// ALTERR_REST_126 instead.
						hostFound = true;

						//get the verification location
						BackupLocation backupLocation;
						// The location is fetched so its type decides how BackupFolderPath is
						// applied.
						result = serviceProxy.ConfigGetBackupLocation(sessionToken,
							verificationOperationData.VerificationLocationId, out backupLocation);


						// A failed or null location ends in ALTERR_REST_126.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && backupLocation != null)
						{
							//Server Locations
							if (backupLocation is ServerBackupLocation)
							{
								// return only leaves the delegate; no job is queued and the flag
								// yields ALTERR_REST_132 below.
								serverBackupLocationFound = true;
								return;
							}

							//Local Locations
							if (backupLocation is LocalBackupLocation)
							{
								// Share settings are cleared on the fetched location object, then
								// Directory becomes BackupFolderPath without its first three
								// characters; E:\Backups\VM1 gives Backups\VM1. A path shorter
								// than three characters makes Substring throw, ending in
								// ALTERR_REST_128.
								var localLocation = (LocalBackupLocation) backupLocation;
								if (!string.IsNullOrEmpty(localLocation.SharedAsPath))
								{
									((LocalBackupLocation)backupLocation).SharedAsPath = null;
								}

								// The shared credentials are cleared as well as the shared path.
								if (localLocation.SharedAsCredentials != null)
								{
									((LocalBackupLocation)backupLocation).SharedAsCredentials = null;
								}

								//get the path without the root which we are overwriting
								((LocalBackupLocation)backupLocation).Directory =
									verificationOperationData.BackupFolderPath.Substring(3);

							}

							//Network Locations
							if (backupLocation is NetworkBackupLocation)
							{
								((NetworkBackupLocation)backupLocation).UncPath =
									verificationOperationData.BackupFolderPath;
							}

							// VirtualMachineDbId is null because the VM is identified only by the
							// name and UUID in the request.
							job = new Job
							{
								ID = Guid.NewGuid().ToString(),
								ClusterId = host.ClusterId,
								HostId = host.ID,
								VmName = verificationOperationData.VirtualMachineName,
								VirtualMachineSystemId = verificationOperationData.HypervisorVirtualMachineUuid,
								VirtualMachineDbId = null,
								HostLabel = host.HostLabel,
								HostName = host.HostName,
								HostType = host.HostType,
								JobType = new Contracts.Data.Jobs.JobType { OperationType = JobOperationType.VERIFICATION },
								OperationTime = DateTime.Now,
								TriggerType = TriggerType.Normal,
								ScheduledTime = null
							};

							// Deep verification off and sandbox on; the decryption key comes from
							// the request, not the configuration. The version must match
							// yyyy-MM-dd-HH-mm-ss exactly, or ParseExact throws and the request
							// fails with ALTERR_REST_128 before any job is queued.
							job.OperationParameters =
								new Lannoto.Contracts.Data.Jobs.OperationParameters.VerificationParameters
								{
									DecryptionKey = verificationOperationData.DecryptionKey,
									DeepVerification =
										false,
									Sandbox = true,
									LoadDecryptionKeyFromConfig = false,
									VersionTime =
										DateTime.ParseExact(verificationOperationData.VerificationBackupVersion,
											"yyyy-MM-dd-HH-mm-ss",
											CultureInfo.InvariantCulture),
									VerificationLocation = backupLocation
								};

							// A one-job group; the job's ID is what the client gets back.
							var jobGroup = new JobGroup
							{
								ID = Guid.NewGuid().ToString(),
								JobList = new List<Job> { job },
								LastProcessAttempt = null
							};

							// The job may start at once or wait in the queue; either way its ID is
							// returned.
							bool startedImmediately;
							// The false flag is passed unchanged.
							result = serviceProxy.AddJobGroup(sessionToken, jobGroup, out startedImmediately, false);
							if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
							{
								// Read after OpenConnection returns.
								operationSuccess = true;
							}
                            
						}
					}
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				//not possible to do the operation when the location is a Server location
				if (serverBackupLocationFound)
				{
					// Checked first, so a server location is reported even though the host was
					// found.
					ResponseMapper.MapFail(response, "ALTERR_REST_132");
					return response;
				}

				//if the verification host is not resolved, don't proceed
				if (!hostFound)
				{
					// No host means no job was attempted.
					ResponseMapper.MapFail(response, "ALTERR_REST_125");
					return response;
				}

				if (operationSuccess)
				{
					// The client polls this ID with GetOperationStatus.
					response.Data = job.ID;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// A failed location lookup or failed submission.
				ResponseMapper.MapFail(response, "ALTERR_REST_126", result.ReturnResult);
				return response;

			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_127", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_128", e);
				return response;
			}
		}

		/// <summary>
		/// Sandboxes the restore virtual machine.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="restoreOperationData">The restore operation data.</param>
		/// <returns></returns>
		public SimpleResponse SandboxRestoreVirtualMachine(string sessionToken, FullTestRestoreOperationData restoreOperationData)
		{
			// Queues a sandbox restore of a backup version under a generated name, choosing the
			// job type from the kind of location restored from.
			var response = new SimpleResponse();

			try
			{
				// Holds the last agent call made.
				AgentServiceReturn result = null;
				// Set only when AddJobGroup succeeds.
				var operationSuccess = false;
				// Replaced inside the delegate; its ID is read only on success.
				var job = new Job();

				// The session is resolved before validation, so an unknown token gets
				// ALTERR_REST_130 first.
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Fields are checked in order; RestoreToLannotoHostId is not checked here and is
				// passed to ConfigGetHost as it is.
				if (string.IsNullOrEmpty(restoreOperationData.OriginalVirtualMachineName))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_115");
					return response;
				}
				// The UUID becomes the job's VirtualMachineSystemId.
				if (string.IsNullOrEmpty(restoreOperationData.HypervisorVirtualMachineUuid))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_116");
					return response;
				}
				// Only presence is checked here; the format is checked when the version is parsed.
				if (string.IsNullOrEmpty(restoreOperationData.RestoreBackupVersion))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_117");
					return response;
				}
				// RestoreToLocation later fills the datastore name and both restore paths.
				if (string.IsNullOrEmpty(restoreOperationData.RestoreToLocation))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_118");
					return response;
				}
				// The location ID selects the configured location whose path is overridden below.
				if (string.IsNullOrEmpty(restoreOperationData.RestoreFromLocationId))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_119");
					return response;
				}

                // Host lookup, location lookup, job build and submission share one connection.
                proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					Host restoreToLannotoHost;
					
					// The target host of the sandbox restore.
					result = serviceProxy.ConfigGetHost(sessionToken,
						restoreOperationData.RestoreToLannotoHostId, true, out restoreToLannotoHost);

					// A missing host skips everything and ends in ALTERR_REST_129.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && restoreToLannotoHost != null)
					{
                        // Fetched by ID, then its path is overridden for local and network types.
                        BackupLocation restoreFromLocation;
                        
						// The location whose type decides the job type and whose path is
						// overridden.
						result = serviceProxy.ConfigGetBackupLocation(sessionToken,
							restoreOperationData.RestoreFromLocationId, out restoreFromLocation);
                        
						// A failed or null location also ends in ALTERR_REST_129.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && restoreFromLocation != null)
						{
							// Server locations get AGENT_OFFSITE_RESTORE with
							// OffsiteRestoreParameters; every other type gets RESTORE with
							// RestoreParameters.
							var isServerLocation = restoreFromLocation is ServerBackupLocation;
							
							// Same treatment as in VerifyVirtualMachine: share settings cleared,
							// Directory set to BackupFolderPath without its first three
							// characters.
							if (restoreFromLocation is LocalBackupLocation)
							{
								// Cast once to read the share settings before clearing them.
								var localLocation = (LocalBackupLocation)restoreFromLocation;
								if (!string.IsNullOrEmpty(localLocation.SharedAsPath))
								{
									((LocalBackupLocation) restoreFromLocation).SharedAsPath = null;
								}

								// Shared credentials are cleared as well as the shared path.
								if (localLocation.SharedAsCredentials != null)
								{
									((LocalBackupLocation) restoreFromLocation).SharedAsCredentials = null;
								}

								//get the path without the root which we are overwriting
								((LocalBackupLocation) restoreFromLocation).Directory = restoreOperationData.BackupFolderPath.Substring(3);
							}
							else if (restoreFromLocation is NetworkBackupLocation)
							{
								((NetworkBackupLocation)restoreFromLocation).UncPath = restoreOperationData.BackupFolderPath;
							}
							
							// VmName is the original name; the restored VM's name is built below
							// and only goes into the parameters.
							job = new Job
							{
								ID = Guid.NewGuid().ToString(),
								ClusterId = restoreToLannotoHost.ClusterId,
								HostId = restoreToLannotoHost.ID,
								VmName = restoreOperationData.OriginalVirtualMachineName,
								VirtualMachineSystemId = restoreOperationData.HypervisorVirtualMachineUuid,
								VirtualMachineDbId = null,
								HostLabel = restoreToLannotoHost.HostLabel,
								HostName = restoreToLannotoHost.HostName,
								HostType = restoreToLannotoHost.HostType,
								JobType = new Contracts.Data.Jobs.JobType
								{
									OperationType = isServerLocation ? JobOperationType.AGENT_OFFSITE_RESTORE : JobOperationType.RESTORE,
									SubOperationType = JobSubOperationType.SANDBOX
								},
								OperationTime = DateTime.Now,
								TriggerType = TriggerType.Normal,
								ScheduledTime = null
							};

							// ParseExact throws FormatException on any other layout, ending in
							// ALTERR_REST_131.
							var backupVersion = DateTime.ParseExact(restoreOperationData.RestoreBackupVersion, "yyyy-MM-dd-HH-mm-ss",
									CultureInfo.InvariantCulture);
							// Starts from the original name, then may be shortened and always gets
							// a suffix.
							var restoredVmName = restoreOperationData.OriginalVirtualMachineName;

							//if VMware the name is limited to 43 chars before the suffix
							if (job.HostType == HostType.VMWARE && restoreOperationData.OriginalVirtualMachineName.Length > 43)
							{
								// Only VMWARE hosts are shortened; e.g. a 50-character name keeps
								// its first 43 characters.
								restoredVmName = restoredVmName.Substring(0, 43);
							}

							// The suffix is -Sandbox- plus the version as yyyy-MM-dd HH-mm,
							// dropping seconds; with a 43-character base the final name is 68
							// characters.
							restoredVmName = restoredVmName + "-Sandbox-" + backupVersion.ToString("yyyy-MM-dd HH-mm");

							
							// The two parameter sets carry the same values; DataStoreName,
							// MainRestorePath and VhdRestorePath all take RestoreToLocation,
							// Overwrite is off and checksum verification is on.
							if (isServerLocation)
							{
								job.OperationParameters =
									new OffsiteRestoreParameters
									{
										RestoreToHost = restoreToLannotoHost,
										RestoreFromLocation = restoreFromLocation,
										DecryptionKey = restoreOperationData.DecryptionKey,
										DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
										LoadDecryptionKeyFromConfig = false,
										Overwrite = false,
										OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                        NewRestoreVmName = restoredVmName,
										DataStoreName = restoreOperationData.RestoreToLocation,
										MainRestorePath = restoreOperationData.RestoreToLocation,
										VhdRestorePath = restoreOperationData.RestoreToLocation,
										VersionTime = backupVersion,
										SandboxRestore = true,
										RestoreWithChecksumVerifications = true
									};
							}
							else
							{
								// Same values as the server branch, in the parameter type used for
								// a RESTORE job.
								job.OperationParameters =
									new RestoreParameters
									{
										RestoreToHost = restoreToLannotoHost,
										RestoreFromLocation = restoreFromLocation,
										DecryptionKey = restoreOperationData.DecryptionKey,
										DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
										LoadDecryptionKeyFromConfig = false,
										Overwrite = false,
										OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
                                        NewRestoreVmName = restoredVmName,
										DataStoreName = restoreOperationData.RestoreToLocation,
										MainRestorePath = restoreOperationData.RestoreToLocation,
										VhdRestorePath = restoreOperationData.RestoreToLocation,
										VersionTime = backupVersion,
										SandboxRestore = true,
										RestoreWithChecksumVerifications = true
									};
							}

							// A one-job group; the job's ID is returned to the client.
							var jobGroup = new JobGroup
							{
								ID = Guid.NewGuid().ToString(),
								JobList = new List<Job> { job },
								LastProcessAttempt = null
							};

							// The job may start at once or wait in the queue; either way its ID is
							// returned.
							bool startedImmediately;
							// The false flag is passed unchanged.
							result = serviceProxy.AddJobGroup(sessionToken, jobGroup, out startedImmediately, false);
							if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
							{
								// Read after OpenConnection returns.
								operationSuccess = true;
							}
						}
					}

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				if (operationSuccess)
				{
					// The client polls this ID with GetOperationStatus.
					response.Data = job.ID;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Every failure after validation shares this code; the last result tells them
				// apart.
				ResponseMapper.MapFail(response, "ALTERR_REST_129", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_130", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_131", e);
				return response;
			}
			
		}

		/// <summary>
		/// Gets the virtual machine restoreable versions.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine REF.</param>
		/// <param name="backupLocationId">The backup location id.</param>
		/// <returns></returns>
		public VirtualMachineRestoreDetailsResponse GetVirtualMachineRestoreableVersions(string sessionToken,
			string lannotoVirtualMachineRef, string backupLocationId)
		{
			// Lists the restorable versions of one VM held in one of its configured locations.
			var response = new VirtualMachineRestoreDetailsResponse();

			try
			{
				// Kept outside the delegate so a location that is not in the VM's pools gets its
				// own code.
				BackupLocation backupLocation = null;
				// Response DTOs built from the matched versions after the delegate.
				var virtualMachineRestoreDetails = new List<Lannoto.RestService.Interface.DTO.VirtualMachineRestoreDetails>();


				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Collects matching versions from whichever pool held the location.
				List<VirtualMachineRestoreDetails> restoreableVersions = new List<VirtualMachineRestoreDetails>();
                
				// VM lookup, host lookup and version query share one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					List<VirtualMachine> virtualMachines;
					// Single-reference lookup; an empty list skips everything below.
					var result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
						new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

					// An empty list leaves backupLocation null, reported as ALTERR_REST_044.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && virtualMachines.Any())
					{
						// The first VM returned is the only one used.
						var vm = virtualMachines.First();
						Host host;

						// The host is needed for its ClusterId, which filters the versions below.
						result = serviceProxy.ConfigGetHost(sessionToken, vm.HostId, true, out host);

						// A failed host lookup leaves backupLocation null as well.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && host != null)
						{
							// Ends true when the location came from the primary pool and false
							// when from the secondary; the value picks which branch runs, and the
							// branches differ only in the flag passed to the agent.
							bool searchOffsite = true;

							//find the backup location in the primary repository
							backupLocation = vm.PrimaryRepositoryPool.BackupLocations.FirstOrDefault(
								bl => bl.ID.Equals(backupLocationId, StringComparison.OrdinalIgnoreCase));

							//if not found, find the backup location in the secondary repository
							if (backupLocation == null)
							{
								// Searched only when the primary pool has no location with that
								// ID, compared ignoring case.
								backupLocation = vm.SecondaryRepositoryPool.BackupLocations.FirstOrDefault(
								bl => bl.ID.Equals(backupLocationId, StringComparison.OrdinalIgnoreCase));

								// Finding it here flips the flag to false.
								if (backupLocation != null)
								{
									searchOffsite = false;
								}
							}
                           
							// A location in neither pool leaves backupLocation null.
							if (backupLocation != null)
							{
								//get versions from the backup location                       
								if (searchOffsite)
								{
									// Filled by ref with every version the agent finds at the
									// location.
									List<VirtualMachineRestoreDetails> allVersions = null;
									// true here for a primary pool location; the null argument is
									// passed unchanged.
									result = serviceProxy.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(sessionToken,
										backupLocation, true, null, ref allVersions);

									//backup locations are agent specific so we have to filter on that
									if (result.ReturnResult == AgentServiceReturnResult.SUCCESS &&
										allVersions.Any())
									{
										// Keeps versions whose ClusterId and
										// VirtualMachineSystemId both equal the VM's host cluster
										// and system ID, ignoring case; an empty value on either
										// side excludes the version.
										foreach (var restoreableVersion in allVersions)
										{
											if (!string.IsNullOrEmpty(restoreableVersion.ClusterId) &&
												!string.IsNullOrEmpty(restoreableVersion.VirtualMachineSystemId) &&
												!string.IsNullOrEmpty(host.ClusterId) &&
												!string.IsNullOrEmpty(vm.VirtualMachineSystemId)
												&&
												restoreableVersion.ClusterId.Equals(host.ClusterId,
													StringComparison.OrdinalIgnoreCase)
												&&
												restoreableVersion.VirtualMachineSystemId.Equals(vm.VirtualMachineSystemId,
													StringComparison.OrdinalIgnoreCase))
											{
												// Matched versions keep the agent's order.
												restoreableVersions.Add(restoreableVersion);
											}
										}
									}
								}
								else
								{
									// Filled by ref for the secondary pool location.
									List<VirtualMachineRestoreDetails> allVersions = null;
									// false here for a secondary pool location; the rest of the
									// call is the same as above.
									result = serviceProxy.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(sessionToken,
										backupLocation, false, null, ref allVersions);

									//backup locations are agent specific so we have to filter on that
									if (result.ReturnResult == AgentServiceReturnResult.SUCCESS &&
										allVersions.Any())
									{
										// Same filter as the primary branch.
										foreach (var restoreableVersion in allVersions)
										{
											if (!string.IsNullOrEmpty(restoreableVersion.ClusterId) &&
												!string.IsNullOrEmpty(restoreableVersion.VirtualMachineSystemId) &&
												!string.IsNullOrEmpty(host.ClusterId) &&
												!string.IsNullOrEmpty(vm.VirtualMachineSystemId)
												&&
												restoreableVersion.ClusterId.Equals(host.ClusterId,
													StringComparison.OrdinalIgnoreCase)
												&&
												restoreableVersion.VirtualMachineSystemId.Equals(vm.VirtualMachineSystemId,
													StringComparison.OrdinalIgnoreCase))
											{
												// Matched versions keep the agent's order.
												restoreableVersions.Add(restoreableVersion);
											}
										}
									}
								}
							}
						}
					}
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Only an unresolved location fails; a failed version query or no matching
				// versions still gives success with an empty list.
				if (backupLocation == null)
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_044");
					return response;
				}

				foreach (var restoreableVersion in restoreableVersions)
				{
					// Each version is mapped with the location ID from the request.
					virtualMachineRestoreDetails.Add(VirtualMachineMapper.MapVirtualMachineRestoreDetails(restoreableVersion, backupLocationId));
				}

				// Empty when nothing matched the VM's cluster and system ID.
				response.VirtualMachineRestoreDetails = virtualMachineRestoreDetails;
				ResponseMapper.MapSuccess(response);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_074", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_045", e);
				return response;
			}
		}
        
		/// <summary>
		/// Restores the virtual machine.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="restoreOperationData">The restore operation data.</param>
		/// <returns></returns>
		public SimpleResponse RestoreVirtualMachine(string sessionToken, RestoreOperationData restoreOperationData)
		{
			// Queues a normal restore of a backup version under the name the client supplies.
			var response = new SimpleResponse();

			try
			{
				// Holds the last agent call made.
				AgentServiceReturn result = null;
				// Set only when AddJobGroup succeeds.
				var operationSuccess = false;
				// Replaced inside the delegate; its ID is read only on success.
				var job = new Job();

				// The session is resolved before validation, so an unknown token gets
				// ALTERR_REST_075 first.
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Unlike the sandbox restore, the restored name is required here rather than
				// generated.
				if (string.IsNullOrEmpty(restoreOperationData.OriginalVirtualMachineName))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_109");
					return response;
				}
				// The restored name becomes both the job's VmName and NewRestoreVmName.
				if (string.IsNullOrEmpty(restoreOperationData.RestoredVirtualMachineName))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_110");
					return response;
				}
				// The UUID becomes the job's VirtualMachineSystemId.
				if (string.IsNullOrEmpty(restoreOperationData.HypervisorVirtualMachineUuid))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_111");
					return response;
				}
				// Only presence is checked here; the format is checked when the version is parsed.
				if (string.IsNullOrEmpty(restoreOperationData.RestoreBackupVersion))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_112");
					return response;
				}
				// RestoreToLocation later fills the datastore name and both restore paths.
				if (string.IsNullOrEmpty(restoreOperationData.RestoreToLocation))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_113");
					return response;
				}
				// RestoreToLannotoHostId is not checked and goes to ConfigGetHost as it is.
				if (string.IsNullOrEmpty(restoreOperationData.RestoreFromLocationId))
				{
					ResponseMapper.MapFail(response, "ALTERR_REST_114");
					return response;
				}

				// Same flow as SandboxRestoreVirtualMachine: host, location, path override, job,
				// submission.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					Host restoreToLannotoHost;

					// The target host of the restore.
					result = serviceProxy.ConfigGetHost(sessionToken,
						restoreOperationData.RestoreToLannotoHostId, true, out restoreToLannotoHost);
                    
					// A missing host ends in ALTERR_REST_046.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && restoreToLannotoHost != null)
					{
						// Fetched by ID, then its path is overridden for local and network types.
						BackupLocation restoreFromLocation;

						// The location whose type decides the job type.
						result = serviceProxy.ConfigGetBackupLocation(sessionToken,
							restoreOperationData.RestoreFromLocationId, out restoreFromLocation);

						// A failed or null location also ends in ALTERR_REST_046.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && restoreFromLocation != null)
						{
							// Server locations get AGENT_OFFSITE_RESTORE with
							// OffsiteRestoreParameters; the rest get RESTORE with
							// RestoreParameters.
							var isServerLocation = restoreFromLocation is ServerBackupLocation;

							// Share settings cleared and Directory set to BackupFolderPath without
							// its first three characters, as in the sandbox restore.
							if (restoreFromLocation is LocalBackupLocation)
							{
								// Cast once to read the share settings before clearing them.
								var localLocation = (LocalBackupLocation)restoreFromLocation;
								if (!string.IsNullOrEmpty(localLocation.SharedAsPath))
								{
									((LocalBackupLocation)restoreFromLocation).SharedAsPath = null;
								}

								// Shared credentials are cleared as well as the shared path.
								if (localLocation.SharedAsCredentials != null)
								{
									((LocalBackupLocation)restoreFromLocation).SharedAsCredentials = null;
								}

								//get the path without the root which we are overwriting
								((LocalBackupLocation)restoreFromLocation).Directory = restoreOperationData.BackupFolderPath.Substring(3);
							}
							else if (restoreFromLocation is NetworkBackupLocation)
							{
								((NetworkBackupLocation)restoreFromLocation).UncPath = restoreOperationData.BackupFolderPath;
							}

							// No SubOperationType is set, which separates this job from the
							// SANDBOX restore.
							job = new Job
							{
								ID = Guid.NewGuid().ToString(),
								ClusterId = restoreToLannotoHost.ClusterId,
								HostId = restoreToLannotoHost.ID,
								VmName = restoreOperationData.RestoredVirtualMachineName,
								VirtualMachineSystemId = restoreOperationData.HypervisorVirtualMachineUuid,
								VirtualMachineDbId = null,
								HostLabel = restoreToLannotoHost.HostLabel,
								HostName = restoreToLannotoHost.HostName,
								HostType = restoreToLannotoHost.HostType,
								JobType = new Contracts.Data.Jobs.JobType
								{
									OperationType = isServerLocation ? JobOperationType.AGENT_OFFSITE_RESTORE : JobOperationType.RESTORE
								},
								OperationTime = DateTime.Now,
								TriggerType = TriggerType.Normal,
								ScheduledTime = null
							};
                            


							// The version is parsed inside each parameter block; a bad format
							// throws before submission and ends in ALTERR_REST_047. Sandbox and
							// checksum verification are both off.
							if (isServerLocation)
							{
								job.OperationParameters =
									new OffsiteRestoreParameters
									{
										RestoreToHost = restoreToLannotoHost,
										RestoreFromLocation = restoreFromLocation,
										DecryptionKey = restoreOperationData.DecryptionKey,
										DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
										LoadDecryptionKeyFromConfig = false,
										Overwrite = false,
										OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
										NewRestoreVmName = restoreOperationData.RestoredVirtualMachineName,
										DataStoreName = restoreOperationData.RestoreToLocation,
										MainRestorePath = restoreOperationData.RestoreToLocation,
										VhdRestorePath = restoreOperationData.RestoreToLocation,
										VersionTime =
											DateTime.ParseExact(restoreOperationData.RestoreBackupVersion, "yyyy-MM-dd-HH-mm-ss",
												CultureInfo.InvariantCulture),
										SandboxRestore = false,
										RestoreWithChecksumVerifications = false
									};
							}
							else
							{
								// Same values as the server branch, in the parameter type used for
								// a RESTORE job.
								job.OperationParameters =
									new RestoreParameters
									{
										RestoreToHost = restoreToLannotoHost,
										RestoreFromLocation = restoreFromLocation,
										DecryptionKey = restoreOperationData.DecryptionKey,
										DisableNicCard = restoreOperationData.DisableNicOnRestoredVirtualMachine,
										LoadDecryptionKeyFromConfig = false,
										Overwrite = false,
										OldRestoreVmName = restoreOperationData.OriginalVirtualMachineName,
										NewRestoreVmName = restoreOperationData.RestoredVirtualMachineName,
										DataStoreName = restoreOperationData.RestoreToLocation,
										MainRestorePath = restoreOperationData.RestoreToLocation,
										VhdRestorePath = restoreOperationData.RestoreToLocation,
										VersionTime =
											DateTime.ParseExact(restoreOperationData.RestoreBackupVersion, "yyyy-MM-dd-HH-mm-ss",
												CultureInfo.InvariantCulture),
										SandboxRestore = false,
										RestoreWithChecksumVerifications = false
									};
							}

							// A one-job group; the job's ID is returned to the client.
							var jobGroup = new JobGroup
							{
								ID = Guid.NewGuid().ToString(),
								JobList = new List<Job> { job },
								LastProcessAttempt = null
							};

							// The job may start at once or wait in the queue; either way its ID is
							// returned.
							bool startedImmediately;
							// The false flag is passed unchanged.
							result = serviceProxy.AddJobGroup(sessionToken, jobGroup, out startedImmediately, false);
							if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
							{
								// Read after OpenConnection returns.
								operationSuccess = true;
							}
						}
					}

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				if (operationSuccess)
				{
					// The client polls this ID with GetOperationStatus.
					response.Data = job.ID;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Every failure after validation shares this code.
				ResponseMapper.MapFail(response, "ALTERR_REST_046", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_075", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_047", e);
				return response;
			}
		}

		/// <summary>
		/// Gets the operation status.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="operationGuid">The operation unique identifier.</param>
		/// <returns></returns>
		public JobStatusesResponse GetOperationStatus(string sessionToken, string operationGuid)
		{
			// Reports progress for one job, or for every job the agent reports when no ID is
			// given, with the archived outcome of finished jobs.
			var response = new JobStatusesResponse();

			try
			{
				// Result of the progress call, which decides success.
				AgentServiceReturn progressResult = null;
				// Stays null unless at least one finished job was looked up; it then holds the
				// last lookup's result.
				AgentServiceReturn processedResult = null;
				// One entry per progress container.
				var jobStatuses = new List<JobStatus>();

				// Starts true; only a single null progress entry turns it false.
				var operationExists = true;

				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Progress and archived results are read on one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// Filled by ref for all jobs, or given a single entry for one job.
					var operationls = new List<ProgressContainer>();

					//if this is for all operations of an agent
					if (string.IsNullOrEmpty(operationGuid))
					{
						// An empty or null ID lists every job's progress.
						progressResult = serviceProxy.GetProgress(sessionToken, ref operationls);
					}
					else
					{
						ProgressContainer op;
						// A single-job lookup; an unknown ID yields a null container.
						progressResult = serviceProxy.GetProgressForJob(sessionToken, operationGuid, out op);

						// Added even when null, which the check below relies on.
						operationls.Add(op);
					}

					// A single null entry means the job was not found; an empty list is not
					// treated as missing and gives success with no statuses.
					if (operationls.Count == 1 && operationls.First() == null)
					{
						operationExists = false;
					}

					//for each operation
					if (operationExists && progressResult.ReturnResult == AgentServiceReturnResult.SUCCESS)
					{
						// Each container becomes one status entry.
						foreach (var operation in operationls)
						{
							//Get the job for this operation				
							var job = operation.Job;

							//get the progress for this operation
							var progress = operation.Progress;

							// Percentage is truncated: Current 37 of Total 150 gives 24.66,
							// reported as 24; a zero Total gives 0. Without progress data, Status,
							// Operation and SubOperation are null.
							var jobStatus = new JobStatus
							{
								JobId = job?.ID,
                                Abortable = progress != null && progress.AllowAbort,
								Percentage = progress != null && progress.Total > 0
									? ((int)(((double)progress.Current / (double)progress.Total) * 100))
									: 0,
								Status = progress != null ? operation.Status.ToString() : null,
								Operation = progress != null ? progress.CurrentOperationCode : null,
								SubOperation = progress != null ? progress.CurrentSubOperationCode : null
							};

							// Only FINISHED jobs with a Job attached are looked up in the archive.
							if (operation.Status == OperationControllerStatus.FINISHED && job != null)
							{
								ArchivedJob archivedJob = null;
								// Each lookup overwrites processedResult.
								processedResult = serviceProxy.GetJobResult(sessionToken, job.ID, ref archivedJob);
								if (processedResult.ReturnResult == AgentServiceReturnResult.SUCCESS)
								{
									// The archived result and the version time, in the same
									// yyyy-MM-dd-HH-mm-ss layout the restore endpoints accept.
									jobStatus.Result = archivedJob.OperationResult.JobResult.ToString();
                                    // Formatted with the invariant culture so the layout matches
                                    // the one the restore and verify endpoints parse.
                                    jobStatus.BackupVersionTime = archivedJob.OperationTime.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
								}
							}

							// Added whether or not the archive lookup succeeded.
							jobStatuses.Add(jobStatus);
						}
					}



				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

			    // An unknown job ID gives ALTERR_REST_081.
			    if (!operationExists)
			    {
                    // No agent code is attached to the not-found case.
                    ResponseMapper.MapFail(response, "ALTERR_REST_081");
                    return response;
			    }

				// The progress call must have succeeded.
				if (progressResult.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
				    // With no finished jobs processedResult is null and the statuses are returned;
				    // otherwise the last archive lookup must have succeeded as well.
				    if (processedResult == null ||
				        (processedResult != null && processedResult.ReturnResult == AgentServiceReturnResult.SUCCESS))
				    {
				        // Every collected status is returned, including ones whose archive lookup
				        // failed before the last.
				        response.Statuses = jobStatuses;
				        ResponseMapper.MapSuccess(response);
				        return response;
				    }
				}

				// Carries the progress call's code even when the archive lookup is what failed.
				ResponseMapper.MapFail(response, "ALTERR_REST_048", progressResult.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_076", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_049", e);
				return response;
			}
		}


		/// <summary>
		/// Aborts the operation.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="operationGuid">The operation unique identifier.</param>
		/// <returns></returns>
		public BaseResponse AbortOperation(string sessionToken, string operationGuid)
		{
			// Asks the agent to abort a job by the ID the operation endpoints returned.
			var response = new BaseResponse();

			try
			{
				// Written inside the delegate and checked once after it returns.
				AgentServiceReturn result = null;

				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// The operation ID is passed to the agent as it is.
					result = serviceProxy.AbortJob(sessionToken, operationGuid);

				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);


				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					// Success means the agent accepted the abort request.
					ResponseMapper.MapSuccess(response);
					return response;
				}
				
				// The agent's code tells why the abort was refused.
				ResponseMapper.MapFail(response, "ALTERR_REST_050", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				// Reached when the session token is not in connections.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_077", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_051", e);
				return response;
			}
		}

		
		/// <summary>
		/// Gets the last backup details.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine reference.</param>
		/// <param name="filter">The filter.</param>
		/// <param name="topItemsCount">The top items count.</param>
		/// <param name="dateTimeFrom">The date time from.</param>
		/// <param name="dateTimeTo">The date time to.</param>
		/// <returns></returns>
		public OperationBackupDetailsResponse GetLastBackupDetails(string sessionToken, string lannotoVirtualMachineRef,
			string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo)
		{
			// Reports BACKUP jobs through the shared backup report helper.
			return GetBackupReport(sessionToken, lannotoVirtualMachineRef, filter, topItemsCount, dateTimeFrom,
				dateTimeTo, JobOperationType.BACKUP);
		}

		/// <summary>
		/// Gets the last offsite backup details.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine reference.</param>
		/// <param name="filter">The filter.</param>
		/// <param name="topItemsCount">The top items count.</param>
		/// <param name="dateTimeFrom">The date time from.</param>
		/// <param name="dateTimeTo">The date time to.</param>
		/// <returns></returns>
		public OperationBackupDetailsResponse GetLastOffsiteDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo)
		{
			// Same helper as backups, restricted to AGENT_OFFSITE_BACKUP jobs.
			return GetBackupReport(sessionToken, lannotoVirtualMachineRef, filter, topItemsCount, dateTimeFrom,
				dateTimeTo, JobOperationType.AGENT_OFFSITE_BACKUP);
		}

		/// <summary>
		/// Gets the last restore details.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine reference.</param>
		/// <param name="filter">The filter.</param>
		/// <param name="topItemsCount">The top items count.</param>
		/// <param name="dateTimeFrom">The date time from.</param>
		/// <param name="dateTimeTo">The date time to.</param>
		/// <returns></returns>
		public OperationRestoreDetailsResponse GetLastRestoreDetails(string sessionToken, string lannotoVirtualMachineRef,
			string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo)
		{
			// Restores use their own helper and response type, restricted to RESTORE jobs.
			return GetRestoreReport(sessionToken, lannotoVirtualMachineRef, filter, topItemsCount, dateTimeFrom,
				dateTimeTo, JobOperationType.RESTORE);
		}


		/// <summary>
		/// Tests the connection to the MSP.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="portalAuthenticationData">The portal authentication data.</param>
		/// <returns></returns>
		public BaseResponse TestConnectionToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData)
		{
			// Tests the MSP credentials without connecting.
			var response = new BaseResponse();

			try
			{
				// Resolved before the proxy opens, so an unknown token gets ALTERR_REST_136.
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				AgentServiceReturn result = null;
				MspStatus mspStatus = null;

				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// A null or empty key and password are both sent as string.Empty.
					result = serviceProxy.MspTestConnection(sessionToken,
						!string.IsNullOrEmpty(portalAuthenticationData.PortalKeyOrUsername)
							? portalAuthenticationData.PortalKeyOrUsername
							: string.Empty,
						!string.IsNullOrEmpty(portalAuthenticationData.PortalPassword)
							? portalAuthenticationData.PortalPassword
							: string.Empty,
						ref mspStatus);
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Success is judged on the agent's result code only.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// ALTERR_REST_141, ALTERR_REST_136 and ALTERR_REST_137 are shared by every MSP
				// endpoint, so the caller must know which request it sent.
				ResponseMapper.MapFail(response, "ALTERR_REST_141", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				// Reached when the session token is not in connections.
				ResponseMapper.MapFail(response, "ALTERR_REST_136", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_137", e);
				return response;
			}
		}

		/// <summary>
		/// Connects to the MSP.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="portalAuthenticationData">The portal authentication data.</param>
		/// <returns></returns>
		public BaseResponse ConnectToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData)
		{
			// Connects the agent to the MSP with the supplied entity and credentials.
			var response = new BaseResponse();

			try
			{
				// Written inside the delegate and checked once after it returns.
				AgentServiceReturn result = null;

				// An unknown token throws here, mapped to ALTERR_REST_136.
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// EntityId and AllowManagement are passed through unchanged; the key and
					// password get the same empty-string fallback as in the test call.
					result = serviceProxy.MspConnect(sessionToken,
						portalAuthenticationData.EntityId,
						!string.IsNullOrEmpty(portalAuthenticationData.PortalKeyOrUsername)
							? portalAuthenticationData.PortalKeyOrUsername
							: string.Empty,
						!string.IsNullOrEmpty(portalAuthenticationData.PortalPassword)
							? portalAuthenticationData.PortalPassword
							: string.Empty,
						portalAuthenticationData.AllowManagement);
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Success is judged on the agent's result code only.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Same shared MSP failure code as the other MSP endpoints.
				ResponseMapper.MapFail(response, "ALTERR_REST_141", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_136", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_137", e);
				return response;
			}
		}

		/// <summary>
		/// Unregisters from the MSP.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <returns></returns>
		public BaseResponse UnregisterFromMsp(string sessionToken)
		{
			// Asks the agent to unregister from the MSP.
			var response = new BaseResponse();

			try
			{
				// Written inside the delegate and checked once after it returns.
				AgentServiceReturn result = null;
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// Only the session token is sent.
					result = serviceProxy.MspUnregister(sessionToken);
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Success is judged on the agent's result code only.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Same shared MSP failure code as the other MSP endpoints.
				ResponseMapper.MapFail(response, "ALTERR_REST_141", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_136", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_137", e);
				return response;
			}
		}
        
		/// <summary>
		/// Gets the Status of the MSP connection.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="portalAuthenticationData">The portal authentication data.</param>
		/// <returns></returns>
		public BaseResponse GetMspStatus(string sessionToken, PortalAuthenticationData portalAuthenticationData)
		{
			// Reports whether the agent could read its MSP status.
			var response = new BaseResponse();

			try
			{
				// An unknown token throws here, mapped to ALTERR_REST_136.
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				AgentServiceReturn result = null;
				MspStatus mspStatus = null;

				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// The status is filled by ref.
					result = serviceProxy.MspGetStatus(sessionToken, ref mspStatus);
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Success is judged on the agent's result code only.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// Same shared MSP failure code as the other MSP endpoints.
				ResponseMapper.MapFail(response, "ALTERR_REST_141", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_136", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_137", e);
				return response;
			}
		}

		/// <summary>
		/// Sends the infrastructure to the MSP.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <returns></returns>
		public BaseResponse SendInfrastructureToMsp(string sessionToken)
		{
			// Asks the agent to send its infrastructure to the MSP.
			var response = new BaseResponse();

			try
			{
				// Written inside the delegate and checked once after it returns.
				AgentServiceReturn result = null;
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					// The agent method returns an AgentServiceReturn directly, which is checked
					// like every other call.
					result = serviceProxy.MspSendInfrastructureAsync(sessionToken);
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Success is judged on the agent's result code only.
				if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
				{
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// This endpoint uses its own codes, ALTERR_REST_138 to ALTERR_REST_140.
				ResponseMapper.MapFail(response, "ALTERR_REST_138", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_139", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_140", e);
				return response;
			}
		}
        
		/// <summary>
		/// Gets the protocol version.
		/// </summary>
		/// <returns></returns>
		public SimpleResponse GetProtocolVersion()
		{
			// Needs no session and makes no agent call.
			var response = new SimpleResponse();

			try
			{
				// The same constant logged by the constructor.
				response.Data = ProtocolVersion;
				ResponseMapper.MapSuccess(response);
				return response;
			}
			catch (Exception e)
			{
				// Only reachable through the response mapping itself throwing.
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_052", e);
				return response;
			}
		}


		#region Private Methods
        
		/// <summary>
		/// Gets the agent service connection details from session token.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <returns></returns>
		/// <exception cref="AuthenticationException"></exception>
		private AgentServiceConnectionDetails GetConnectionFromSessionToken(string sessionToken)
		{
			// Held only for the scan; the returned details object is used by the caller after the
			// lock is released.
			lock (connections)
			{
				// Linear scan comparing tokens ignoring case; the first match wins. A null token
				// never equals a stored one and falls through to the exception.
				foreach (var conn in connections.Where(conn => conn.SessionToken.Equals(sessionToken, StringComparison.OrdinalIgnoreCase)))
				{
					// Returned by reference, so later changes such as EndSession's Remove act on
					// this same entry.
					return conn;
				}
			}

			// Each public caller catches this type separately and maps it to its own session error
			// code.
			throw new AuthenticationException();
		}

		/// <summary>
		/// Offsites the copy or seed the virtual machine.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine reference.</param>
		/// <param name="offsiteCopyParameters">The offsite copy parameters.</param>
		/// <returns></returns>
		private SimpleResponse OffsiteCopyOrSeedVirtualMachine(string sessionToken, string lannotoVirtualMachineRef, Lannoto.Contracts.Data.Jobs.OperationParameters.OffsiteCopyParameters offsiteCopyParameters)
		{
			// Shared by the offsite copy and seed endpoints: builds one offsite job for the VM
			// from the given parameters and queues it.
			var response = new SimpleResponse();

			try
			{
				// Holds the last agent call made.
				AgentServiceReturn result = null;
				// Set only when AddJobGroup succeeds.
				var operationSuccess = false;
				// Replaced inside the delegate; its ID is read only on success.
				var job = new Job();

				// Resolved inside the try, so an unknown token gets ALTERR_REST_078.
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
				// VM lookup, host lookup and submission share one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					List<VirtualMachine> virtualMachines;
					// Single-reference lookup for the VM to copy.
					result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
						new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

					// A null list is guarded, but an empty one makes First() throw, ending in
					// ALTERR_REST_001.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && virtualMachines != null)
					{
						// The first VM returned is the only one used.
						var virtualMachine = virtualMachines.First();
						Host host;

						// The host supplies the cluster, label, name and type the job needs.
						result = serviceProxy.ConfigGetHost(sessionToken,
							virtualMachine.HostId, true, out host);

						// A failed host lookup ends in ALTERR_REST_054.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && host != null)
						{
							// SeedToDisk picks SEED_OFFSITE_BACKUP or AGENT_OFFSITE_BACKUP, and
							// the parameter object, with any location override, is attached to the
							// job unchanged.
							job = new Job
							{
								ID = Guid.NewGuid().ToString(),
								ClusterId = host.ClusterId,
								HostId = host.ID,
								VmName = virtualMachine.VirtualMachineName,
								VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
								VirtualMachineDbId = virtualMachine.ID,
								HostLabel = host.HostLabel,
								HostName = host.HostName,
								HostType = host.HostType,
								JobType = new Contracts.Data.Jobs.JobType { OperationType = offsiteCopyParameters.SeedToDisk ?
											JobOperationType.SEED_OFFSITE_BACKUP : JobOperationType.AGENT_OFFSITE_BACKUP },
								OperationTime = DateTime.Now,
								TriggerType = TriggerType.Normal,
								ScheduledTime = null,
								OperationParameters = offsiteCopyParameters
							};

							// A one-job group; the job's ID is returned to the client.
							var jobGroup = new JobGroup
							{
								ID = Guid.NewGuid().ToString(),
								JobList = new List<Job> { job },
								LastProcessAttempt = null
							};

							// The job may start at once or wait in the queue; either way its ID is
							// returned.
							bool startedImmediately;
							// The false flag is passed unchanged.
							result = serviceProxy.AddJobGroup(sessionToken, jobGroup, out startedImmediately, false);
							if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
							{
								// Read after OpenConnection returns.
								operationSuccess = true;
							}
						}
					}
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				if (operationSuccess)
				{
					// The client polls this ID with GetOperationStatus.
					response.Data = job.ID;
					ResponseMapper.MapSuccess(response);
					return response;
				}

				// A failed VM lookup, host lookup or submission.
				ResponseMapper.MapFail(response, "ALTERR_REST_054", result.ReturnResult);
				return response;
			}
			catch (AuthenticationException e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				// Reached when the session token is not in connections.
				ResponseMapper.MapFail(response, "ALTERR_REST_078", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_001", e);
				return response;
			}

		}

		/// <summary>
		/// Allows to get the backup reports for a vm in a particular operation type
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine reference.</param>
		/// <param name="filter">The filter.</param>
		/// <param name="topItemsCount">The top items count.</param>
		/// <param name="dateTimeFrom">The date time from.</param>
		/// <param name="dateTimeTo">The date time to.</param>
		/// <param name="jobOperationType">Type of the job operation.</param>
		/// <returns></returns>
		private OperationBackupDetailsResponse GetBackupReport(string sessionToken, string lannotoVirtualMachineRef,
			string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo,
			JobOperationType jobOperationType)
		{
			// Runs a paged job history query for one VM and one job type, optionally filtered by
			// outcome and date range.
			var response = new OperationBackupDetailsResponse();

			try
			{
				// Holds the last agent call made, reported with failure codes.
				AgentServiceReturn result = null;

				// filter 1 keeps successes, 2 keeps failures, any other number applies no outcome
				// filter. Convert.ToInt16 turns null into 0 and throws on text such as abc, ending
				// in ALTERR_REST_056.
				var filterInteger = Convert.ToInt16(filter);
				// Used both as the page size and as the stop count; null becomes 0.
				var topItemsCountInteger = Convert.ToInt32(topItemsCount);
				DateTime? convertedDateTimeFrom = null;
				DateTime? convertedDateTimeTo = null;
				VirtualMachine resolvedVirtualMachine = null;

				// Either date may be empty, leaving that end of the range open.
				if (!string.IsNullOrEmpty(dateTimeFrom))
				{
					// The same fixed layout the restore endpoints use; any other layout throws and
					// ends in ALTERR_REST_056.
					convertedDateTimeFrom = DateTime.ParseExact(dateTimeFrom, "yyyy-MM-dd-HH-mm-ss",
						CultureInfo.InvariantCulture);
				}

				if (!string.IsNullOrEmpty(dateTimeTo))
				{
					// The upper bound uses the same layout as the lower one.
					convertedDateTimeTo = DateTime.ParseExact(dateTimeTo, "yyyy-MM-dd-HH-mm-ss",
						CultureInfo.InvariantCulture);
				}
                  
				// Set by any failed page, failed end call or failed begin call.
				var failed = false;


				// Collects mapped entries from every page fetched.
				var details = new List<OperationBackupDetails>();
				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Filled inside the delegate once the VM is known.
				var queryParams = new ArchivedJobQueryParameters();

				// The VM lookup and every query step share one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{
					//get the vm
					List<VirtualMachine> virtualMachines;
					// Single-reference lookup; the history is queried by the VM's host and system
					// ID, not by the reference.
					result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
						new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

					// A failed or empty lookup leaves the VM null and skips the query.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && virtualMachines.Any())
					{
						// The first VM returned is the only one used.
						resolvedVirtualMachine = virtualMachines.First();
					}

					//if the vm was resolved
					if (resolvedVirtualMachine != null)
					{
						//build query parameters
						queryParams.HostVmIdentifiers = new List<HostVmIdentifier>
						{
							new HostVmIdentifier
							{
								// The history is keyed by host and system ID together.
								HostId = resolvedVirtualMachine.HostId,
								VirtualMachineSystemId = resolvedVirtualMachine.VirtualMachineSystemId
							}
						};
						// Restricts the query to the job type the public endpoint chose.
						queryParams.JobType = new Contracts.Data.Jobs.JobType { OperationType = jobOperationType };
						// Values other than 1 and 2 leave ResultTypes unset.
						switch (filterInteger)
						{
							// Keeps only successful jobs.
							case 1: //Filter to successful backups
								queryParams.ResultTypes = new List<BaseResult> { BaseResult.SUCCESS };
								break;
							// Keeps only failed jobs.
							case 2: //Filter to failed backups
								queryParams.ResultTypes = new List<BaseResult> { BaseResult.FAILURE };
								break;
						}

						// Identifies this query in the page and end calls below.
						string queryGuid;
						// Null dates are sent as they are, leaving that end of the range open.
						result = serviceProxy.BeginJobHistoryQuery(sessionToken, out queryGuid, convertedDateTimeFrom,
							convertedDateTimeTo, queryParams);
						// Pages are fetched only when the query started.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
						{
							List<ArchivedJob> jobs = null;
							bool hasMoreJobs = false;
							// At least one page is fetched. The count is checked after a whole
							// page is added, so the total can pass topItemsCount; with
							// topItemsCount 0 the loop stops after the first page.
							do
							{
								// The agent fills jobs and hasMoreJobs by ref; the page size is
								// topItemsCount.
								result = serviceProxy.GetNextJobHistoryEntries(sessionToken, queryGuid, ref jobs,
									ref hasMoreJobs, topItemsCountInteger);

								// A failed page is recorded but the loop goes on; if jobs is null
								// the foreach throws, ending in ALTERR_REST_056.
								if (result.ReturnResult != AgentServiceReturnResult.SUCCESS)
								{
									failed = true;
								}

								foreach (var archivedJob in jobs)
								{
									// Each archived job is mapped with the product name and the
									// log provider.
									details.Add(JobMapper.MapBackup(archivedJob, providerFactory.ProductBrandManager.ProductName, logProvider));
								}
							} while (hasMoreJobs && details.Count < topItemsCountInteger);

							// Called whenever the query began, even after a failed page.
							result = serviceProxy.EndJobHistoryQuery(sessionToken, queryGuid);
							if (result.ReturnResult != AgentServiceReturnResult.SUCCESS)
							{
								// A failed end call also marks the report as failed.
								failed = true;
							}
						}
						else
						{
							// The query never started, so no pages were read.
							failed = true;
						}
					}
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);


				// Checked first, so an unknown VM gets ALTERR_REST_095 even if other steps also
				// failed.
				if (resolvedVirtualMachine == null)
				{
					//failed as vm not configured and data cannot be resolved
					ResponseMapper.MapFail(response, "ALTERR_REST_095", result.ReturnResult);
					return response;
				}

				// Any failed query step discards the collected entries.
				if (failed)
				{
					//else if not successful
					ResponseMapper.MapFail(response, "ALTERR_REST_055", result.ReturnResult);
					return response;
				}
				else
				{
					//return the backup report
					details = new List<OperationBackupDetails>(details);
					response.BackupReports = details;

					// Success once the VM resolved and every query step succeeded.
					ResponseMapper.MapSuccess(response);
					return response;
				}

			}
			catch (AuthenticationException e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				// Reached when the session token is not in connections.
				ResponseMapper.MapFail(response, "ALTERR_REST_079", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_056", e);
				return response;
			}
		}


		/// <summary>
		/// Gets the restore report.
		/// </summary>
		/// <param name="sessionToken">The session token.</param>
		/// <param name="lannotoVirtualMachineRef">The lannoto virtual machine reference.</param>
		/// <param name="filter">The filter.</param>
		/// <param name="topItemsCount">The top items count.</param>
		/// <param name="dateTimeFrom">The date time from.</param>
		/// <param name="dateTimeTo">The date time to.</param>
		/// <param name="jobOperationType">Type of the job operation.</param>
		/// <returns></returns>
		private OperationRestoreDetailsResponse GetRestoreReport(string sessionToken, string lannotoVirtualMachineRef,
			string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo,
			JobOperationType jobOperationType)
		{
			// Same flow as GetBackupReport, mapping entries with JobMapper.MapRestore and using
			// codes ALTERR_REST_103 to ALTERR_REST_106.
			var response = new OperationRestoreDetailsResponse();

			try
			{
				// Holds the last agent call made.
				AgentServiceReturn result = null;

				// filter 1 keeps successes, 2 keeps failures, any other number applies no outcome
				// filter; null becomes 0.
				var filterInteger = Convert.ToInt16(filter);
				// Used both as the page size and as the stop count; null becomes 0.
				var topItemsCountInteger = Convert.ToInt32(topItemsCount);
				DateTime? convertedDateTimeFrom = null;
				DateTime? convertedDateTimeTo = null;
				VirtualMachine resolvedVirtualMachine = null;

				// Either date may be empty, leaving that end of the range open.
				if (!string.IsNullOrEmpty(dateTimeFrom))
				{
					// The same fixed layout as the other endpoints; any other layout throws.
					convertedDateTimeFrom = DateTime.ParseExact(dateTimeFrom, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
				}

				if (!string.IsNullOrEmpty(dateTimeTo))
				{
					// The upper bound uses the same layout as the lower one.
					convertedDateTimeTo = DateTime.ParseExact(dateTimeTo, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
				}

				

                // Set by any failed page, failed end call or failed begin call.
                var failed = false;

				// Collects mapped entries from every page fetched.
				var details = new List<OperationRestoreDetails>();
				//get the connection for the session information
				var agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

				// Filled inside the delegate once the VM is known.
				var queryParams = new ArchivedJobQueryParameters();

				// The VM lookup and every query step share one connection.
				proxy.OpenConnection(agentServiceConnectionDetails, serviceProxy =>
				{


					//get the vm
					List<VirtualMachine> virtualMachines;
					// Single-reference lookup; the history is queried by host and system ID.
					result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
						new List<string> { lannotoVirtualMachineRef }, out virtualMachines);

					// A failed or empty lookup leaves the VM null and skips the query.
					if (result.ReturnResult == AgentServiceReturnResult.SUCCESS && virtualMachines.Any())
					{
						// The first VM returned is the only one used.
						resolvedVirtualMachine = virtualMachines.First();
					}

					//if the vm was resolved
					if (resolvedVirtualMachine != null)
					{
						//build query parameters
						queryParams.HostVmIdentifiers = new List<HostVmIdentifier>
						{
							new HostVmIdentifier
							{
								// The history is keyed by host and system ID together.
								HostId = resolvedVirtualMachine.HostId,
								VirtualMachineSystemId = resolvedVirtualMachine.VirtualMachineSystemId
							}
						};
						// Only RESTORE is passed in by the public endpoint.
						queryParams.JobType = new Contracts.Data.Jobs.JobType { OperationType = jobOperationType };
						// Values other than 1 and 2 leave ResultTypes unset.
						switch (filterInteger)
						{
							// Keeps only successful jobs.
							case 1: //Filter to successful restores
								queryParams.ResultTypes = new List<BaseResult> { BaseResult.SUCCESS };
								break;
							// Keeps only failed jobs.
							case 2: //Filter to failed restores
								queryParams.ResultTypes = new List<BaseResult> { BaseResult.FAILURE };
								break;
						}

						// Identifies this query in the page and end calls below.
						string queryGuid;
						// Null dates are sent as they are.
						result = serviceProxy.BeginJobHistoryQuery(sessionToken, out queryGuid, convertedDateTimeFrom,
							convertedDateTimeTo, queryParams);
						// Pages are fetched only when the query started.
						if (result.ReturnResult == AgentServiceReturnResult.SUCCESS)
						{
							List<ArchivedJob> jobs = null;
							bool hasMoreJobs = false;
							// Same stop rule as the backup report: at least one page, then more
							// while the agent has more and the count is below topItemsCount.
							do
							{
								// The agent fills jobs and hasMoreJobs by ref; the page size is
								// topItemsCount.
								result = serviceProxy.GetNextJobHistoryEntries(sessionToken, queryGuid, ref jobs,
									ref hasMoreJobs, topItemsCountInteger);

								// A failed page is recorded but the loop goes on.
								if (result.ReturnResult != AgentServiceReturnResult.SUCCESS)
								{
									failed = true;
								}

								foreach (var archivedJob in jobs)
								{
									// Each archived job is mapped as a restore entry.
									details.Add(JobMapper.MapRestore(archivedJob, providerFactory.ProductBrandManager.ProductName, logProvider));
								}
							} while (hasMoreJobs && details.Count < topItemsCountInteger);

							// Called whenever the query began, even after a failed page.
							result = serviceProxy.EndJobHistoryQuery(sessionToken, queryGuid);
							if (result.ReturnResult != AgentServiceReturnResult.SUCCESS)
							{
								// A failed end call also marks the report as failed.
								failed = true;
							}
						}
						else
						{
							// The query never started.
							failed = true;
						}
					}
				}, null, AgentServiceClientManager.AgentServiceTimeoutType.Small);

				// Checked first, so an unknown VM gets ALTERR_REST_103.
				if (resolvedVirtualMachine == null)
				{
					//failed as vm not configured and data cannot be resolved
					ResponseMapper.MapFail(response, "ALTERR_REST_103", result.ReturnResult);
					return response;
				}

				// Any failed query step discards the collected entries.
				if (failed)
				{
					//else if not successful
					ResponseMapper.MapFail(response, "ALTERR_REST_104", result.ReturnResult);
					return response;
				}
				else
				{
					//return the restore report
					details = new List<OperationRestoreDetails>(details);
					response.RestoreReports = details;

					// Success once the VM resolved and every query step succeeded.
					ResponseMapper.MapSuccess(response);
					return response;
				}

			}
			catch (AuthenticationException e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				// Reached when the session token is not in connections.
				ResponseMapper.MapFail(response, "ALTERR_REST_105", e);
				return response;
			}
			catch (Exception e)
			{
				logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
				ResponseMapper.MapFail(response, "ALTERR_REST_106", e);
				return response;
			}
		}
		#endregion
	}

}
