/*
 * Connects the UI to the agent service for cluster detection, environment discovery, datastore
 * listing, VM counts and named boolean flags. Most methods open a connection through proxy with
 * the session's connection details and token. Inside the callback they store the agent's
 * AgentServiceReturn and out values in locals, and only after the connection call returns do they
 * turn them into a SimpleResponse. Success data is serialized to JSON for
 * ResponseMapper.MapSuccess. A failed result goes to MapFail with a method-specific error code,
 * and a caught exception is traced through logProvider and mapped to a second code. The Session
 * singleton is the shared state: it supplies connection details and token and holds an
 * unconfigured host.
 */
namespace Lannoto.UI.Service
{
    using Lannoto.Agent.Interface;
    using Lannoto.Agent.Interface.Data;
    using Lannoto.Agent.Proxy;
    using Lannoto.Base.Utilities.DataSerializers;
    using Lannoto.Base.Utilities.Networking;
    using Lannoto.Contracts.Data;
    using Lannoto.Contracts.Data.Backup;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Resources.Strings;
    using Lannoto.UI.Service.Helpers;
    using Lannoto.UI.Service.Interface;
    using Lannoto.UI.Service.Interface.Dto;
    using Lannoto.UI.Service.Mappers;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.ServiceModel;
    using Lannoto.Contracts.Data.HostManagement;

    /// <summary>
    /// Representation of UserInterfaceService and contains service logic
    /// </summary>
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Public Methods
        /// <summary>
        /// Asks the agent to detect the cluster at the given address, keeps only Hyper-V hosts,
        /// maps them to briefs and marks which ones are already configured, then returns the briefs
        /// as JSON. The response succeeds or fails on the detection result alone, so a failed
        /// ConfigGetHosts call only leaves AlreadyExists unset.
        /// </summary>
        public SimpleResponse DetectCluster(HostBrief hostBrief)
        {
            try
            {
                List<HostBrief> outputHostBriefs = new List<HostBrief>();
                HostCluster cluster = new HostCluster();
                AgentServiceReturn clusterResult = new AgentServiceReturn();
                AgentServiceReturn existsResult = new AgentServiceReturn();
                Dictionary<int, Host> existingHosts = new Dictionary<int, Host>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => clusterResult = serviceProxy.ConfigDetectCluster(Session.Instance.SessionToken, hostBrief.Address, 0, new Lannoto.Contracts.Data.Config.NetworkCredential(null, hostBrief.Username, hostBrief.Password, hostBrief.Domain), out cluster), ConnectionTimeout: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // If either check fails, outputHostBriefs stays empty and clusterResult alone
                // decides the response.
                if (clusterResult.ReturnResult == AgentServiceReturnResult.Success && cluster != null)
                {
                    // A host is dropped when it is not Hyper-V or when its address contains a
                    // colon. The matches are copied into a list first, because removing items from
                    // cluster.Hosts while a query over that same collection is still being
                    // enumerated would modify the collection under the enumerator.
                    List<Host> junkHosts = cluster.Hosts.Where(x => x.GuestHostingType != GuestHostingType.Hyper_V || x.HostAddress.Contains(":")).ToList();
                    foreach (Host junkHost in junkHosts)
                    {
                        cluster.Hosts.Remove(junkHost);
                    }

                    // The same credential object is used below to set the hypervisor login fields
                    // on hosts that are already configured.
                    Lannoto.Contracts.Data.Config.NetworkCredential credential = new Lannoto.Contracts.Data.Config.NetworkCredential(null, hostBrief.Username, hostBrief.Password, hostBrief.Domain);

                    //Set cluster name
                    if (cluster.ClusterType == ClusterType.VCenter)
                    {
                        // Only vCenter clusters are renamed, and the whole text is uppercased, so
                        // a cluster address of "abc" gives "VCENTER (ABC)".
                        cluster.ClusterName = string.Format("vCenter ({0})", cluster.ClusterAddress).ToUpper();
                    }
                    outputHostBriefs = HostMapper.MapCluster(cluster, credential);

                    //Set hosts that already exist
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                    {
                        IEnumerable<Host> configuredHosts;
                        existsResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out configuredHosts);
                        if (existsResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            existingHosts = configuredHosts.Select((h, i) => new { h, i }).ToDictionary(x => x.i, x => x.h);
                        }
                    });

                    if (existsResult.ReturnResult == AgentServiceReturnResult.Success && existingHosts.Count > 0)
                    {
                        foreach (KeyValuePair<int, Host> existingHost in existingHosts)
                        {
                            // Addresses are compared after ToUpper on both sides, so "Node1"
                            // matches "NODE1". Only the first brief with that address is updated,
                            // and configured hosts that have no match in the detected cluster are
                            // ignored.
                            HostBrief matchingHost = outputHostBriefs.FirstOrDefault(x => x.Address.ToUpper() == existingHost.Value.HostAddress.ToUpper());
                            if (matchingHost != null)
                            {
                                // Matched hosts take the detection credentials as their hypervisor
                                // login and are flagged AlreadyExists.
                                matchingHost.HypervisorDomain = credential.Domain;
                                matchingHost.HypervisorUsername = credential.Username;
                                matchingHost.HypervisorPassword = credential.Password;
                                matchingHost.AlreadyExists = true;

                                // IsEsxiStandalone is set only when the configured host has a
                                // cluster. It becomes true only for an ESXi host whose cluster is
                                // of ESXi type; otherwise it keeps the value from mapping.
                                if (existingHost.Value.Cluster != null)
                                {
                                    matchingHost.IsEsxiStandalone = existingHost.Value.HostType == HostType.ESXi && existingHost.Value.Cluster.ClusterType == ClusterType.ESXi;
                                }
                            }
                        }
                    }
                }
                
                // On success the briefs are serialized, which is an empty list when cluster was
                // null. On failure, code 081 carries the agent's return result and the full
                // clusterResult for logging.
                return clusterResult.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(outputHostBriefs)) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_081", clusterResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty, logProvider, MethodBase.GetCurrentMethod().Name, clusterResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_082", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }

        /// <summary>
        /// Returns, as an invariant-culture string, the number of VM IDs the agent lists for the
        /// host whose address equals hostBrief.Address. One connection serves both the host lookup
        /// and the VM query.
        /// </summary>
        public SimpleResponse GetVirtualMachineCount(HostBrief hostBrief)
        {
            try
            {
                int count = 0;
                AgentServiceReturn countResult = new AgentServiceReturn();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    IEnumerable<Host> hosts;
                    AgentServiceReturn hostResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out hosts);

                    string hostId = null;
                    if (hostResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        // Unlike DetectCluster, this address comparison is exact and
                        // case-sensitive. Single throws when no configured host, or more than one,
                        // has that address. If ConfigGetHosts fails, hostId stays null and is
                        // still passed to ConfigGetHostVms.
                        hostId = hosts.Where(x => x.HostAddress == hostBrief.Address).Single().ID;
                    }

                    List<Guid> hostVms;
                    countResult = serviceProxy.ConfigGetHostVms(Session.Instance.SessionToken, hostId, out hostVms);

                    // count stays 0 unless the VM query succeeds.
                    if (countResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        count = hostVms.Count;
                    }
                }, ConnectionTimeout: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // Invariant culture keeps the number free of locale grouping, so 1500 stays
                // "1500". On failure the warning still carries the count, which is always 0 on
                // that path.
                return countResult.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(count.ToString(CultureInfo.InvariantCulture)) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_083", countResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, count.ToString(CultureInfo.InvariantCulture), logProvider, MethodBase.GetCurrentMethod().Name, countResult);

            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_084", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }

        /// <summary>
        /// Reads a named boolean flag from the agent and returns it serialized as JSON. The two
        /// wrapper methods below call it with fixed names from Globals.
        /// </summary>
        public SimpleResponse GetGlobalState(string name)
        {
            try
            {
                AgentServiceReturn result = new AgentServiceReturn();
                bool state = false;
       
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => result = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, name, out state));
                
                // On failure, state still holds false unless the agent assigned the out value, and
                // that serialized value travels with the warning as its data.
                return result.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(state)) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_085", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, new JsonSerializer().Serialize(state), logProvider, MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_086", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }

        /// <summary>
        /// Writes a named boolean flag through the agent. The returned data is the agent's own
        /// success flag, not the value that was written.
        /// </summary>
        public SimpleResponse SetGlobalState(string name, bool state)
        {
            try
            {
                AgentServiceReturn result = new AgentServiceReturn();
                bool success = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => result = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, name, state, out success));

                // As in GetGlobalState, a failed call still sends the serialized success value
                // along with a warning severity.
                return result.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(success)) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_087", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, new JsonSerializer().Serialize(success), logProvider, MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_088", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }
        /// <summary>
        /// Shortcut for the flag named by Globals.AlreadyAutoCreatedHost; results and error codes
        /// come from GetGlobalState.
        /// </summary>
        public SimpleResponse GetGlobalStateAlreadyAutoCreatedHost()
        {
            return GetGlobalState(Globals.AlreadyAutoCreatedHost);
        }

        /// <summary>
        /// Likewise returns the Globals.RequireClusterNodesCredentials flag as a JSON boolean.
        /// </summary>
        public SimpleResponse RequireClusterNodesCredentials()
        {
            return GetGlobalState(Globals.RequireClusterNodesCredentials);
        }

        /// <summary>
        /// Applies one set of credentials to every configured host that is not a local address and
        /// tests the connection to each. The sub-agent is pushed only to hosts that both connect
        /// and authenticate.
        /// </summary>
        public SimpleResponse ProcessClusterNodesCredentials(string domain, string username, string password)
        {
            try
            {
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (IAgentService serviceProxy) =>
                {
                    IEnumerable<Host> hosts;
                    AgentServiceReturn environmentConfigResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out hosts);
                    if (environmentConfigResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        foreach (var fetchedHost in hosts)
                        {
                            // Hosts whose address is local to this machine are skipped, so they
                            // are neither tested nor pushed.
                            var isLocalHost = NetworkingUtilities.IsLocalIpAddress(fetchedHost.HostAddress);
                            if (!isLocalHost)
                            {
                                var host = HostMapper.Map(fetchedHost);
                                host.HypervisorDomain = domain;
                                host.HypervisorUsername = username;
                                host.HypervisorPassword = password;

                                // The test result is a SimpleResponse whose Data is a serialized
                                // HostBrief. A failed test, or a host that connects but does not
                                // authenticate, is passed over silently and the loop moves to the
                                // next host.
                                var testStatus = TestMachineConnectionStatus(host);
                                if (testStatus.Success)
                                {
                                    var connectionStatus = new JsonSerializer().Deserialize<HostBrief>(testStatus.Data);
                                    if (connectionStatus.ConnectionSuccess && connectionStatus.Authenticated)
                                    {
                                        PushSubAgent(host);
                                    }
                                }
                            }
                        }
                    }
                });
                // The response is success with "True" whether or not ConfigGetHosts succeeded and
                // however many hosts received the sub-agent. Within this method, only an exception
                // yields code 089.
                return ResponseMapper.MapSuccess(bool.TrueString);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_089", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        /// <summary>
        /// Stores the brief in the Session singleton, replacing any earlier one, and returns
        /// success with null data. The brief is neither validated nor sent to the agent here.
        /// </summary>
        public SimpleResponse SaveUnconfiguredHostToSession(HostBrief hostBrief)
        {
            try
            {
                Session.Instance.UnconfiguredHost = hostBrief;
                return ResponseMapper.MapSuccess(null);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_291", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        /// <summary>
        /// Collects the datastores of every configured ESXi host as (host ID, datastore name) pairs
        /// and returns them as JSON.
        /// </summary>
        public SimpleResponse GetHostsDatastores()
        {
            try
            {
                AgentServiceReturn hostResult = null;
                AgentServiceReturn storeResult = null;
                List<KeyValuePair<string, string>> allDataStores = new List<KeyValuePair<string, string>>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    IEnumerable<Host> hosts;
                    hostResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out hosts, true, false);
                    if (hostResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        Dictionary<Host, List<string>> dataStores;
                        // Only ESXi hosts are sent to GetHostsDatastores. storeResult is assigned
                        // only when the host listing succeeded; otherwise it stays null.
                        storeResult = serviceProxy.GetHostsDatastores(Session.Instance.SessionToken, hosts.Where(x => x.HostType == HostType.ESXi).ToList(), out dataStores);
                        foreach (KeyValuePair<Host, List<string>> dataStore in dataStores)
                        {
                            foreach (string store in dataStore.Value)
                            {
                                // Duplicates are removed per pair, so the same store name under
                                // two hosts is kept once per host. For example, host A with
                                // "ds1","ds1" and host B with "ds1" gives (A, ds1) and (B, ds1).
                                if (!allDataStores.Any(x => x.Key == dataStore.Key.ID && x.Value == store))
                                {
                                    allDataStores.Add(new KeyValuePair<string, string>(dataStore.Key.ID, store));
                                }
                            }
                        }
                    }
                }, ConnectionTimeout: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // The failure message uses the datastore call's result when that call was made,
                // and the host listing's result otherwise.
                AgentServiceReturn failedResult = storeResult ?? hostResult;
                return hostResult.ReturnResult == AgentServiceReturnResult.Success && storeResult.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(allDataStores)) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_339", failedResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty, logProvider, MethodBase.GetCurrentMethod().Name, failedResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_340", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }

        /// <summary>
        /// Lists the datastores of a single host given as a brief. It returns (hostBrief.Id,
        /// datastore name) pairs as JSON under the same error codes as GetHostsDatastores.
        /// </summary>
        public SimpleResponse GetHostDatastores(HostBrief hostBrief)
        {
            try
            {
                AgentServiceReturn storeResult = null;
                List<KeyValuePair<string, string>> allDataStores = new List<KeyValuePair<string, string>>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    List<string> dataStores;
                    storeResult = serviceProxy.GetHostDatastores(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), out dataStores);
                    foreach (string dataStore in dataStores)
                    {
                        // Every pair has the same key, so duplicates are removed by name alone and
                        // the first occurrence keeps its position: "ds1","ds2","ds1" gives two
                        // pairs.
                        if (allDataStores.All(x => x.Value != dataStore))
                        {
                            allDataStores.Add(new KeyValuePair<string, string>(hostBrief.Id, dataStore));
                        }
                    }
                }, ConnectionTimeout: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                return storeResult.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(allDataStores)) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_339", storeResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty, logProvider, MethodBase.GetCurrentMethod().Name, storeResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_340", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }

        /// <summary>
        /// Asks the agent to discover the environment reachable from the given address with the
        /// supplied user account, and returns the hosts it finds, mapped to briefs, as JSON.
        /// </summary>
        public SimpleResponse DiscoverEnvironment(HostBrief hostBrief)
        {
            try
            {
                AgentServiceReturn environmentResult = null;
                List<Host> hosts = new List<Host>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => environmentResult = serviceProxy.ConfigDiscoverEnvironment(Session.Instance.SessionToken, hostBrief.Address, HostType.UNKNOWN, new Credentials() {UserAccountCredential = new Lannoto.Contracts.Data.Config.NetworkCredential(null, hostBrief.Username, hostBrief.Password, hostBrief.Domain)},  out hosts), ConnectionTimeout: AgentServiceClientManager.AgentServiceTimeoutType.Long);
               
                // The mapping runs before the result is checked, so it uses whatever hosts list
                // the out parameter returned, even when discovery failed.
                List<HostBrief> outputHosts = hosts.Select(HostMapper.Map).ToList();

                // On failure the mapped hosts are discarded, and code 342 is returned with the
                // agent's result.
                return environmentResult.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(outputHosts)) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_342", environmentResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty, logProvider, MethodBase.GetCurrentMethod().Name, environmentResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_343", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }
        #endregion
    }
}
