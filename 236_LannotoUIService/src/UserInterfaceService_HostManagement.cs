/*
 * Exposes the UI service's host-management operations: creating hosts (standalone or in clusters),
 * adding one host to an existing cluster, deleting hosts, flagging a host as stale, and updating a
 * host or its label. Each public method opens an agent-service connection through
 * proxy.OpenConnection with the session's connection details, makes its agent calls inside the
 * callback and records their results in captured locals. After the callback it turns those results
 * into a SimpleResponse through ResponseMapper. Every agent call passes
 * Session.Instance.SessionToken, and each method traces any exception through logProvider before
 * returning a fixed failure code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.DataState;
using Lannoto.Contracts.Data.Scheduling;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Enumerations;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Lannoto.UI.Service.Validators;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Licensing;
using System.ServiceModel.Web;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService
    {

        /// <summary>
        /// hostBriefs must hold at least one entry, because the cluster template and the standalone
        /// test read First(); an empty list throws, which the outer catch turns into code 052. The
        /// first brief decides cluster settings for the whole batch.
        /// </summary>
        public SimpleResponse CreateHost(List<HostBrief> hostBriefs, List<String> pushNotifications)
        {
            try
            {
                var hostsToCreate = new List<HostDei>();

                // clusterError and createError start true, so any path that never reaches a
                // successful agent call still reports a failure; each branch clears its flag only
                // once its step succeeds.
                var clusterError = true;
                var createError = true;
                var differentClusters = false;
                var existsError = false;

                AgentServiceReturn clusterResult = null;
                AgentServiceReturn createResult = null;
                IEnumerable<HostDei> createdHosts = new List<HostDei>();

                bool isStandAlone = false;
                bool isNewCluster = false;

                // The cluster template is built only from the first brief's Cluster, with Generic
                // type by default; cluster data on later briefs is ignored.
                HostClusterDei hostCluster = new HostClusterDei()
                {
                    ClusterName = hostBriefs.First().Cluster != null ? hostBriefs.First().Cluster.ClusterName : null,
                    ClusterType = Contracts.Data.HostManagement.ClusterType.Generic
                };

                // Only when the first brief is a managed VMware host with a cluster are address,
                // ports, credentials and SSO address copied over and the type switched to VMware.
                if (hostBriefs.First().Cluster != null && hostBriefs.First().HostType == Contracts.Enumerations.HostType.VMware && hostBriefs.First().IsManaged)
                {
                    hostCluster.Id = hostBriefs.First().Cluster.Id;
                    hostCluster.ClusterAddress = hostBriefs.First().Cluster.ClusterAddress;
                    hostCluster.ClusterPorts = hostBriefs.First().Cluster.ClusterPorts;
                    hostCluster.ClusterType = Contracts.Data.HostManagement.ClusterType.VMware;
                    hostCluster.CredentialsId = hostBriefs.First().Cluster.CredentialsId;
                    hostCluster.Domain = hostBriefs.First().Cluster.Domain;
                    hostCluster.Username = hostBriefs.First().Cluster.Username;
                    hostCluster.Password = hostBriefs.First().Cluster.Password;
                    hostCluster.SsoAddress = hostBriefs.First().Cluster.SsoAddress;
                }

                // Standalone means exactly one brief that is not a managed VMware host. Example: a
                // single unmanaged Hyper-V brief gives true, a single managed VMware brief gives
                // false, and any batch of two or more gives false.
                if (hostBriefs.Count == 1)
                {
                    isStandAlone = true;

                    if (hostBriefs.First().HostType == Contracts.Enumerations.HostType.VMware && hostBriefs.First().IsManaged)
                    {
                        isStandAlone = false;
                    }
                }

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    Dictionary<Int32, Contracts.Data.Config.Host> existingHosts;

                    // The existence check sends every brief's host name, and the returned
                    // dictionary is matched against brief positions in the next step.
                    AgentServiceReturn result = serviceProxy.ConfigHostExists(Session.Instance.SessionToken, hostBriefs.Select(brief => brief.HostName).ToList(), out existingHosts);

                    if (result.ReturnResult == AgentServiceReturnResult.ReturnedSuccess)
                    {
                        // Briefs are filtered by position, not by name: a brief is kept when its
                        // index is not a key of existingHosts. Example: briefs [a, b, c] with
                        // existing keys {1} create a and c only.
                        hostsToCreate.AddRange(hostBriefs.Where((t, i) => !existingHosts.Keys.Contains(i)).Select(t => HostMapper.Map(t)));
                        
                        if (hostsToCreate.Any())
                        {
                            // The cluster lookup uses the names of all briefs, including those
                            // already registered, so an existing host can decide which cluster the
                            // new ones join.
                            if (!isStandAlone)
                            {                               
                                // check if the host exists in a cluster
                                clusterResult = serviceProxy.ConfigGetClusters(Session.Instance.SessionToken, hostBriefs.Select(brief => brief.HostName).ToList(), out IEnumerable<HostCluster> clusters);

                                if (clusterResult.ReturnResult == AgentServiceReturnResult.ReturnedSuccess)
                                {
                                    clusterError = false;
                                    // Materialising the list lets Any, Count and First below read
                                    // the same data without enumerating the agent result again.
                                    clusters = clusters.ToList();

                                    if (clusters.Any())
                                    {
                                        // found new hosts (hostnames) in one existing cluster
                                        if (clusters.Count() > 1)
                                        {
                                            // More than one matching cluster stops creation and
                                            // produces the code 050 response.
                                            differentClusters = true;
                                        }

                                        // Every host to be created takes the first cluster's ID;
                                        // with several clusters this value is set but never sent,
                                        // because creation is skipped.
                                        var clusterId = clusters.First().ID;

                                        foreach (var h in hostsToCreate)
                                        {
                                            h.ClusterId = clusterId;
                                        }
                                    }

                                    // No matching cluster means the agent is told to create a new
                                    // one from the hostCluster template.
                                    isNewCluster = !clusters.Any();
                                }
                            }
                            else
                            {
                                // Standalone creation needs no cluster lookup, so the cluster step
                                // counts as passed.
                                clusterError = false;
                            }                          

                            // most of the times we will create/add a standalone host
                            // or add new hosts to existing clusters
                            if (!clusterError && !differentClusters)
                            {
                                // hostCluster, the standalone and new-cluster flags, and the hosts
                                // still to be created all go to the agent, which hands back the
                                // created hosts used for trial keys and the response.
                                createResult = serviceProxy.ConfigCreateHosts(Session.Instance.SessionToken, hostsToCreate, isStandAlone, isNewCluster, out createdHosts, hostCluster);

                                if (createResult.ReturnResult == AgentServiceReturnResult.ReturnedSuccess)
                                {
                                    // A trial licence key is requested for each created host; the
                                    // return of GenerateAndAssignTrialKey is not checked, so a
                                    // failed key does not turn the response into a failure.
                                    foreach (var hostToCreate in createdHosts)
                                    {
                                        var host = HostMapper.MapHost(hostToCreate);
                                        LicenseDetails license;
                                        serviceProxy.GenerateAndAssignTrialKey(Session.Instance.SessionToken, host, out license);
                                    }

                                    createError = false;
                                }
                            }

                            // The SPLA licence call runs whenever there were hosts to create, even
                            // if creation failed. Its own try block keeps a failure here to a
                            // trace entry rather than a failed response.
                            try
                            {
                                var mspLinkResult = serviceProxy.HandleSplaLicense(Session.Instance.SessionToken, true);

                                if (mspLinkResult.ReturnResult != AgentServiceReturnResult.ReturnedSuccess)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Handle SPLA License forced Failed.");
                                }
                            }
                            catch (Exception ex)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                            }

                            // Send push notifications to the host clients
                            IEnumerable<Contracts.Data.Config.Host> hosts;

                            // Hosts named in pushNotifications are looked up and notified whatever
                            // the create result was; a failed lookup only skips the notification.
                            AgentServiceReturn pushNotificationResult = serviceProxy.ConfigGetHostsByNames(Session.Instance.SessionToken, out hosts, pushNotifications);

                            if (pushNotificationResult.ReturnResult == AgentServiceReturnResult.ReturnedSuccess)
                            {
                                serviceProxy.NotifyHostPushed(Session.Instance.SessionToken, hosts.ToList());
                            }
                        }
                        else
                        {
                            // Every brief already exists, so all other flags are cleared and only
                            // the exists warning is reported.
                            existsError = true;
                            clusterError = false;
                            differentClusters = false;
                            createError = false;
                        }
                    }
                }, null);
                
                // The checks run in a fixed order, exists, cluster, different clusters, then
                // create, so only the first matching problem is reported.
                if(existsError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_048", AgentServiceReturnResult.GenericFailed,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, "");
                }

                if (clusterError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_049", clusterResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name, agentServiceReturn: clusterResult);
                }

                if (differentClusters)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_050", clusterResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name, agentServiceReturn: clusterResult);
                }

                if (createError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_051", createResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name, agentServiceReturn: createResult);
                }

                // The success payload is a JSON list of the IDs of the hosts the agent created.
                return ResponseMapper.MapSuccess((new JsonSerializer().Serialize(createdHosts.Select(x => x.Id).ToList())));
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_052", AgentServiceReturnResult.GenericFailed,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// The target cluster is found by the brief's host name, so this succeeds only when the
        /// agent already links that name to a cluster; a single host is created in it, with no
        /// trial key or notification step.
        /// </summary>
        public SimpleResponse AddHostToCluster(HostBrief hostBrief)
        {
            try
            {
                // Both results start as fresh objects rather than null, so the final check can
                // read ReturnResult even when the create call was never made.
                var queryResult = new AgentServiceReturn();
                var dbResult = new AgentServiceReturn();

                var clusterError = false;
                var success = false;

                var hostId = string.Empty;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    IEnumerable<HostCluster> clusters;

                    queryResult = serviceProxy.ConfigGetClusters(Session.Instance.SessionToken, new List<string>() { hostBrief.HostName }, out clusters);

                    if (queryResult.ReturnResult == AgentServiceReturnResult.ReturnedSuccess)
                    {
                        // If the name matches several clusters, the first one returned is used.
                        var cluster = clusters.FirstOrDefault();

                        if (cluster != null)
                        {
                            var host = HostMapper.Map(hostBrief);

                            host.ClusterId = cluster.ID;

                            HostDei hostToCreate;

                            dbResult = serviceProxy.ConfigCreateHost(Session.Instance.SessionToken, host, out hostToCreate);

                            if (dbResult.ReturnResult == AgentServiceReturnResult.ReturnedSuccess)
                            {
                                hostId = hostToCreate.Id;
                                success = true;
                            }
                        }
                        else
                        {
                            clusterError = true;
                        }
                    }
                }, null);

                if (clusterError)
                {
                    // A missing cluster maps to code 050 for Hyper-V hosts and 348 for every other
                    // host type.
                    return ResponseMapper.MapFail(hostBrief.HostType == HostType.HyperV ? "ALTERR_USERINTERFACESERVICE_050" : "ALTERR_USERINTERFACESERVICE_348",
                        AgentServiceReturnResult.GenericFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // This covers a failed cluster query, a failed create call, and a create that
                // never ran, in which case success is still false.
                if (queryResult.ReturnResult != AgentServiceReturnResult.ReturnedSuccess || dbResult.ReturnResult != AgentServiceReturnResult.ReturnedSuccess || !success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_349",
                        AgentServiceReturnResult.GenericFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // The new host's ID is returned as a one-element JSON list, the same shape
                // CreateHost returns.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(new List<string>() { hostId }));
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_347",
                        AgentServiceReturnResult.GenericFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Only hostIds reach the agent; session state is cleaned up only after the agent reports
        /// success.
        /// </summary>
        public SimpleResponse DeleteHost(List<string> hostIds, List<string> clusterIds)
        {
            try
            {
                AgentServiceReturn result = null;
                Boolean success = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The success out value from the agent is passed back to the caller unchanged
                    // as text.
                    result = serviceProxy.ConfigRemoveHosts(Session.Instance.SessionToken, hostIds, out success);
                }, null);

                if (result.ReturnResult != AgentServiceReturnResult.ReturnedSuccess)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_053", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name, agentServiceReturn: result);
                }
                else
                {
                    // Cleanup runs per host: discovery tracking is closed, stored discrepancies
                    // are dropped and the FLR link is cleared, so the session keeps no state for a
                    // host the agent no longer holds.
                    foreach (var hostId in hostIds)
                    {
                        // Each host is reported to HostIssue in its own one-element list.
                        HostIssue.DiscoveryFinished(new List<String>(new string[] { hostId }));

                        // discard all discrepancies found for this host
                        if (Session.Instance.HostDiscrepancies.ContainsKey(hostId))
                        {
                            Session.Instance.HostDiscrepancies.Remove(hostId);
                        }

                        // we have rescanned and deleted the host with the open flr session
                        if (Session.Instance.FlrConnectedToHost != null && Session.Instance.FlrConnectedToHost.ID == hostId)
                        {
                            Session.Instance.FlrConnectedToHost = null;
                        }
                    }

                    // success.ToString() yields "True" or "False", so the caller gets the agent's
                    // flag as text.
                    return ResponseMapper.MapSuccess(success.ToString());
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_054",
                        AgentServiceReturnResult.GenericFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }
        /// <summary>
        /// Two agent calls run in order on the same connection: related data is removed first, then
        /// the host is flagged stale. The second call runs whatever the first returned.
        /// </summary>
        public SimpleResponse FlagStaleHost(string hostId)
        {
            try
            {
                AgentServiceReturn result = null;
                AgentServiceReturn resultQuery = null;
                Boolean success = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    resultQuery = serviceProxy.RemoveRelatedData(Session.Instance.SessionToken, hostId);
                    result = serviceProxy.ConfigFlagStaleHost(Session.Instance.SessionToken, hostId, out success);
                }, null);

                // Both calls must succeed before session state is cleared; the cleanup matches the
                // one DeleteHost does for each removed host.
                if (resultQuery.ReturnResult == AgentServiceReturnResult.ReturnedSuccess && result.ReturnResult == AgentServiceReturnResult.ReturnedSuccess)
                {
                    HostIssue.DiscoveryFinished(new List<String>(new string[] { hostId }));

                    // discard all discrepancies found for this host
                    if (Session.Instance.HostDiscrepancies.ContainsKey(hostId))
                    {
                        Session.Instance.HostDiscrepancies.Remove(hostId);
                    }

                    // we have rescanned and deleted the host with the open flr session
                    if (Session.Instance.FlrConnectedToHost != null && Session.Instance.FlrConnectedToHost.ID == hostId)
                    {
                        Session.Instance.FlrConnectedToHost = null;
                    }
                    // The stale flag's success value is returned as "True" or "False".
                    return ResponseMapper.MapSuccess(success.ToString());
                }
                else
                {
                    // The failure response carries the stale-flag call's result, even when the
                    // related-data removal was the call that failed.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_401", result.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name, agentServiceReturn: result);
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_402",
                        AgentServiceReturnResult.GenericFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// The brief is mapped to a host and sent as a whole update; the response carries the
        /// agent's update flag as text.
        /// </summary>
        public SimpleResponse UpdateHost(HostBrief hostBrief, List<string> pushNotifications)
        {
            try
            {
                AgentServiceReturn result = null;
                Boolean updateSuccess = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Mapping happens inside the connection callback, so it runs only once a
                    // connection has been opened.
                    var host = HostMapper.Map(hostBrief);

                    result = serviceProxy.ConfigUpdateHost(Session.Instance.SessionToken, host, out updateSuccess);
                }, null);

                // A non-success agent result maps to code 055 with the agent return attached for
                // logging.
                if (result.ReturnResult != AgentServiceReturnResult.ReturnedSuccess)
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_055", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);

                return ResponseMapper.MapSuccess(updateSuccess.ToString());

            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_056", AgentServiceReturnResult.GenericFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Only the label changes; the failure codes 055 and 056 are the same as UpdateHost's, so
        /// both report the same messages.
        /// </summary>
        public SimpleResponse UpdateHostLabel(string hostId, string newLabel)
        {
            try
            {
                AgentServiceReturn updateRequest = null;
                Boolean updatedHost = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The agent sets updatedHost to show whether the label change was applied.
                    updateRequest = serviceProxy.ConfigUpdateHostLabel(Session.Instance.SessionToken, hostId, newLabel, out updatedHost);
                }, null);

                if (updateRequest.ReturnResult != AgentServiceReturnResult.ReturnedSuccess)
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_055", updateRequest.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, updateRequest);

                // updatedHost is returned as "True" or "False", so a successful call can still
                // report that nothing was updated.
                return ResponseMapper.MapSuccess(updatedHost.ToString());

            }
            catch (Exception e)
            {
                // Any exception, including one raised while opening the connection, is traced and
                // mapped to the generic code 056.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_056", AgentServiceReturnResult.GenericFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }
    }
}
