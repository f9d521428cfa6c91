/*
 * Each method forwards a user-interface request to the agent service and turns the result into a
 * SimpleResponse. The call runs inside proxy.OpenConnection, using the connection details and
 * session token held by Session.Instance. Values come back through out parameters that the lambda
 * copies into captured locals, which are read only after OpenConnection returns. Success yields a
 * string or JSON payload from ResponseMapper.MapSuccess; an agent failure yields MapFail with a
 * per-method error code, and any thrown exception is traced and mapped to a second code. Cluster
 * detection also trims, maps and annotates the detected hosts, and credential processing loops
 * over the configured hosts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Newtonsoft.Json;
using Lannoto.Contracts.Interfaces.Proxy;
using System.Linq;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Base.Utilities.Networking;
using System.Globalization;
using Lannoto.Base.Utilities;
using Lannoto.Store.Contracts;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Security.Policy;
using Lannoto.Base;
using Lannoto.Base.Security;
using Lannoto.Services.Agent.Interface;
using WelleRix.Contracts.Dto;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        #region IUserInterfaceProfileMigration

        /// <summary>
        /// Detects the cluster reachable with the brief's hypervisor credentials and returns its
        /// hosts as a JSON list of HostBrief. Hosts the agent already has configured are flagged
        /// AlreadyExists and given the detection credentials.
        /// </summary>
        public SimpleResponse DetectCluster(HostBrief hostBrief)
        {
            try
            {
                var cluster = new HostCluster();
                var clusterResult = new ServiceReturn();
                var existsResult = new ServiceReturn();
                var existingHosts = new Dictionary<int, Host>();
                var hostBriefs = new List<HostBrief> ();
                // Both agent calls share one connection. The existing-hosts lookup runs whatever
                // the detection result is, but it is used only when detection succeeds.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    clusterResult = serviceProxy.DetectCluster(Session.Instance.SessionToken, hostBrief.HypervisorAddress, hostBrief.HypervisorPort, hostBrief.Username, hostBrief.Password, hostBrief.Domain, hostBrief.ClusterRole.ToString(),out cluster);
                    existsResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out existingHosts);
                });
                if (clusterResult.ReturnResult == ServiceReturnResult.Success && cluster != null)
                {
                    // ToList snapshots the non-IPv4 hosts first, so Remove does not change the
                    // sequence being enumerated. Hosts listed by name or IPv6 address are dropped
                    // from the result.
                    foreach (var host in cluster.Hosts.Where(host => !host.HostAddress.IsValidIpv4()).ToList())
                    {
                        cluster.Hosts.Remove(host);
                    }
                    var credentials = new NetworkCredential(null, hostBrief.Username, hostBrief.Password, hostBrief.Domain);
        // A vCenter cluster gets a display name built from its address and upper-cased. For
        // example, address "vc01.lab" becomes "VCENTER (VC01.LAB)".
        if (cluster.ClusterType == ClusterType.vCenter)
                    {
                        cluster.ClusterName = ("vCenter (" + cluster.ClusterAddress + ")").ToUpper();
                    }
                    hostBriefs = HostMapper.MapCluster(cluster, credentials);
                    // If the host lookup failed or returned nothing, the briefs are returned as
                    // mapped, with no host marked as existing.
                    if (existsResult.ReturnResult == ServiceReturnResult.Success && existingHosts.Count > 0)
                    {
                        foreach (var existingHost in existingHosts)
                        {
                            // A configured host matches a brief by name or by hypervisor address,
                            // both compared lower-cased. Only the first matching brief is updated
                            // for each configured host.
                            var matchingHostBrief = hostBriefs.FirstOrDefault(i => i.Name.ToLower() == existingHost.Value.Name.ToLower() || i.HypervisorAddress.ToLower() == existingHost.Value.HostAddress.ToLower());
                            if (matchingHostBrief != null)
                            {
                                // The matched brief takes the credentials that were just used for
                                // detection, not any stored for the configured host.
                                matchingHostBrief.HypervisorDomain = credentials.Domain;
                                matchingHostBrief.HypervisorUsername = credentials.Username;
                                matchingHostBrief.HypervisorPassword = credentials.Password;
                                matchingHostBrief.AlreadyExists = true;
                                // IsEsxiStandalone is recomputed only when the configured host has
                                // a cluster record; otherwise the mapper's value stays.
                                if (existingHost.Value.Cluster != null)
                                {
                                    var esxiStandaloneOverride = false;
                                    // If reading the override fails, the error is only traced and
                                    // the flag stays false, so detection carries on.
                                    try
                                    {
                                        if (overrideProvider.GetOverrides().AllowManagedExsiAsStandalone.FileExists())
                                        {
                                            esxiStandaloneOverride = true;
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to check for 'AllowManagedExsiAsStandalone' override", exception);
                                    }
                                    // Example: with no override file, an ESXi host whose cluster
                                    // type is Unclustered gets true. If the override file exists,
                                    // the result is false whatever the host type.
                                    matchingHostBrief.IsEsxiStandalone = !esxiStandaloneOverride && existingHost.Value.HostType == HostType.ESXi && existingHost.Value.Cluster.ClusterType == ClusterType.Unclustered;
                                }
                            }
                        }
                    }
                }

                // Only the detection result decides success. If detection succeeded but returned a
                // null cluster, hostBriefs is still the empty list and the payload is "[]".
                return clusterResult.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_081", clusterResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, clusterResult)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(hostBriefs));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_082",
                    ServiceReturnResult.InvalidLicensing, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
        #endregion IUserInterfaceProfileMigration
        #region IUserInterfaceFileLevelRestore
        /// <summary>
        /// Asks the agent how many virtual machines the hypervisor holds, using the brief's address
        /// and credentials. The count is returned as an invariant-culture string.
        /// </summary>
        public SimpleResponse GetVirtualMachineCount(HostBrief hostBrief)
        {
            try
            {
                var count = 0;
                var countResult = new ServiceReturn();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    countResult = serviceProxy.GetVirtualMachineCount(Session.Instance.SessionToken, hostBrief.HypervisorAddress, hostBrief.Username, hostBrief.Password, hostBrief.Domain, out count);
                });

                // On failure the count is also passed to MapFail as data, so a caller sees the
                // value the agent left, or 0 if it set none.
                return countResult.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_083", countResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, count.ToString(CultureInfo.InvariantCulture), logProvider,
                        MethodBase.GetCurrentMethod().Name, countResult)
                    : ResponseMapper.MapSuccess(count.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_084",
                    ServiceReturnResult.InvalidLicensing, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
        #endregion IUserInterfaceFileLevelRestore

        #region IUserInterfaceNotificationSettings

        /// <summary>
        /// Reads a named boolean global from the agent over a short-timeout connection. The value
        /// is returned as JSON, "true" or "false".
        /// </summary>
        public SimpleResponse GetGlobalState(string name)
        {
            ServiceReturn result = new ServiceReturn();
            bool state = false;

            try
            {
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    result = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, name, out state);
                }, timeoutType: ServiceTimeoutType.Short);

                // State starts as false, so a failure response carries "false" unless the agent
                // set the out value.
                return result.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_085", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(state), logProvider,
                        MethodBase.GetCurrentMethod().Name, result)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(state));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_086",
                    ServiceReturnResult.InvalidLicensing, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Stores a boolean global and returns the agent's own success flag as JSON. A Success
        /// result can therefore still carry "false" if the agent reports it did not apply the
        /// change.
        /// </summary>
        public SimpleResponse SetGlobalState(string name, bool state)
        {
            try
            {
                ServiceReturn result = new ServiceReturn();
                bool success = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    result = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, name, state, out success);
                }, timeoutType: ServiceTimeoutType.Short);


                return result.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_087", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(success), logProvider,
                        MethodBase.GetCurrentMethod().Name, result)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(success));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_088",
                    ServiceReturnResult.InvalidLicensing, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
        /// <summary>
        /// Stores a string global by wrapping the name and value in a Global key/value record. It
        /// uses the same short timeout and response shape as SetGlobalState.
        /// </summary>
        public SimpleResponse SetGlobalValue(string name, string state)
        {
            try
            {
                ServiceReturn result = new ServiceReturn();
                bool success = false;
                var global = new Lannoto.Contracts.Data.Config.Global
                {
                    Key = name,
                    Value = state
                };
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    result = serviceProxy.ConfigSetGlobalValue(Session.Instance.SessionToken, global, out success);
                }, timeoutType: ServiceTimeoutType.Short);


                return result.ReturnResult != ServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_087", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(success), logProvider,
                        MethodBase.GetCurrentMethod().Name, result)
                    : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(success));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_088",
                    ServiceReturnResult.InvalidLicensing, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Reads the global named by the RequireClusterNodesCredentials resource key through
        /// GetGlobalState, so it returns "true" or "false" as JSON.
        /// </summary>
        public SimpleResponse RequireClusterNodesCredentials()
        {
            return GetGlobalState(Lannoto.Resources.Strings.Globals.RequireClusterNodesCredentials);
        }

        /// <summary>
        /// Applies one set of domain credentials to every configured host that is not local. Each
        /// host is connection-tested, and the sub-agent is pushed only to hosts that connect and
        /// authenticate.
        /// </summary>
        public SimpleResponse ProcessClusterNodesCredentials(string domain, string username, string password)
        {
            try
            {
                logProvider.Trace("ProcessClusterNodesCredentials", "Called ProcessClusterNodesCredentials");
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    IEnumerable<Host> allHosts;
                    // If the host list cannot be read, the loop is skipped and the method still
                    // reports success.
                    if (serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out allHosts, false, false, false, true).ReturnResult == ServiceReturnResult.Success)
                    {
                        foreach (var host in allHosts)
                        {
                            //If machine is not local
                            if (!NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                            {
                                //Convert to a HostBrief and reuse TestMachineConnectionStatus logic
                                var hostBrief = HostMapper.Map(host);
                                // The supplied credentials replace whatever the mapper produced,
                                // so the test and the push both use them.
                                hostBrief.HypervisorDomain = domain;
                                hostBrief.HypervisorUsername = username;
                                hostBrief.HypervisorPassword = password;
                                // TestMachineConnectionStatus returns a SimpleResponse whose Data
                                // holds a serialized HostBrief with the test outcome. That
                                // HostBrief is deserialized next.
                                var connectionTest = TestMachineConnectionStatus(hostBrief);
                                if (connectionTest.Success)
                                {
                                    // Both ConnectionSuccess and Authenticated must be true. A
                                    // host that connects but rejects the credentials is skipped.
                                    var testResult = new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Deserialize<HostBrief>(connectionTest.Data);
                                    if (testResult.ConnectionSuccess && testResult.Authenticated)
                                    {
                                        //Push subagent with credentials to the remote machine
                                        PushSubAgent(hostBrief);
                                    }
                                }
                            }
                        }
                    }
                }, timeoutType: ServiceTimeoutType.Short);
                // The response is always "True" after the loop, whatever each host's outcome was.
                // Per-host results are not reported to the caller.
                return ResponseMapper.MapSuccess(true.ToString());
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_089",
                    ServiceReturnResult.InvalidLicensing, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
        #endregion IUserInterfaceNotificationSettings
    }
}
