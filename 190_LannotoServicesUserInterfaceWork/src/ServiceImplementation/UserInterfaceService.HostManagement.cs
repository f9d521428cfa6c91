/*
 * Host-management operations of the user-interface service. Each public method opens a connection
 * to the agent service through proxy.OpenConnection and runs its agent calls inside the callback.
 * The callback records outcomes in local flags and ServiceReturn variables that it captures, and
 * after it returns the method turns them into a SimpleResponse through ResponseMapper. On success,
 * creation returns host ids as a JSON array; deletion, stale-flagging and update return a boolean
 * as text. Deletion and stale-flagging also clear per-host state held in Session.Instance and
 * HostIssue. Exceptions are traced and mapped to a generic failure code for that method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Newtonsoft.Json;
using WelleRix.Contracts.Dto;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Host Properties

        /// <summary>
        /// Creates the hosts in hostBriefs that the agent doesn't already know, attaching them to a
        /// cluster when they aren't stand-alone. It then runs license handling and push
        /// notification. Cluster details are read from the first brief only.
        /// </summary>
        public SimpleResponse CreateHost(
            List<HostBrief> hostBriefs, List<string> pushNotifications)
        {
            try
            {
                var hostsToCreate = new List<HostDei>();
                // clusterError and createError start true, so each must be cleared by a step that
                // succeeds before the method can report success.
                var clusterError = true;
                var createError = true;
                var differentClusters = false;
                var existsError = false;
                ServiceReturn clusterResult = null;
                ServiceReturn createResult = null;
                IEnumerable<HostDei> createdHosts = new List<HostDei>();
                var isStandAlone = false;
                var isNewCluster = false;
                // The cluster description comes only from the first brief; ClusterName is null
                // when that brief has no cluster, and ClusterType stays Unknown unless the managed
                // Hyperv branch below fills it in.
                var hostCluster = new HostClusterDei
                {
                    ClusterName = hostBriefs.First().Cluster != null
                        ? hostBriefs.First().Cluster.ClusterName
                        : null,
                    ClusterType = ClusterType.Unknown,
                };
                // Full connection details, credentials included, are copied only when the first
                // brief has a cluster, is HostType.Hyperv and is managed; the type is then set to
                // Hyperv.
                if (hostBriefs.First().Cluster != null &&
                    hostBriefs.First().HostType.Equals(HostType.Hyperv) &&
                    hostBriefs.First().IsManaged)
                {
                    hostCluster.Id = hostBriefs.First().Cluster.Id;
                    hostCluster.ClusterAddress = hostBriefs.First().Cluster.ClusterAddress;
                    hostCluster.ClusterPorts = hostBriefs.First().Cluster.ClusterPorts;
                    hostCluster.ClusterType = ClusterType.Hyperv;
                    hostCluster.CredentialsId = hostBriefs.First().Cluster.CredentialsId;
                    hostCluster.Domain = hostBriefs.First().Cluster.Domain;
                    hostCluster.Username = hostBriefs.First().Cluster.Username;
                    hostCluster.Password = hostBriefs.First().Cluster.Password;
                    hostCluster.SsoAddress = hostBriefs.First().Cluster.SsoAddress;
                }

                // A single brief is stand-alone unless it is a managed Hyperv host, and two or
                // more briefs are never stand-alone. For example, one unmanaged brief gives
                // isStandAlone true, so the cluster lookup below is skipped.
                if (hostBriefs.Count == 1)
                {
                    isStandAlone = true;
                    if (hostBriefs.First().HostType.Equals(HostType.Hyperv) &&
                        hostBriefs.First().IsManaged)
                    {
                        isStandAlone = false;
                    }
                }

                // Everything that talks to the agent happens inside this callback; results reach
                // the checks after it only through the captured locals.
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                    {
                        // If the existence check itself fails, nothing else runs and every flag
                        // keeps its initial value.
                        if (serviceProxy.ConfigHostExists(
                                Session.Instance.SessionToken,
                                hostBriefs.Select(brief => brief.HostName).ToList(),
                                out var existingHosts).ReturnResult == ServiceReturnResult.Success)
                        {
                            // The filter treats existingHosts keys as positions in hostBriefs. For
                            // example, briefs A, B, C with keys {1} leave A and C to be mapped and
                            // created.
                            hostsToCreate.AddRange(
                                hostBriefs.Where((t, i) => !existingHosts.Keys.Contains(i))
                                          .Select(t => HostMapper.Map(t)));
                            // When every brief already exists, only existsError remains set, so
                            // the warning response is returned and nothing is created.
                            if (!hostsToCreate.Any())
                            {
                                existsError = true;
                                clusterError = false;
                                differentClusters = false;
                                createError = false;
                            }
                            else
                            {
                                if (!isStandAlone)
                                {
                                    // The lookup uses every brief's host name, including names
                                    // that already exist, not just the hosts about to be created.
                                    clusterResult = serviceProxy.ConfigGetClusters(
                                        Session.Instance.SessionToken,
                                        hostBriefs.Select(brief => brief.HostName).ToList(),
                                        out IEnumerable<IHostCluster> clusters);
                                    if (clusterResult.ReturnResult== ServiceReturnResult.Success)
                                    {
                                        clusterError = false;
                                        // The clusters are materialised once, so the Any, Count
                                        // and First calls below don't enumerate the agent's
                                        // sequence again.
                                        clusters = clusters.ToList();
                                        if (clusters.Any())
                                        {
                                            // More than one cluster among the names sets
                                            // differentClusters, which blocks creation below and
                                            // leads to the 050 response.
                                            if (clusters.Count() > 1)
                                            {
                                                differentClusters = true;
                                            }

                                            // Every new host gets the first cluster's ID. When no
                                            // cluster is found, isNewCluster becomes true and the
                                            // hosts keep the ClusterId set by the mapper.
                                            var clusterId = clusters.First().ID;
                                            foreach (var h in hostsToCreate)
                                            {
                                                h.ClusterId = clusterId;
                                            }
                                        }

                                        isNewCluster = !clusters.Any();
                                    }
                                }
                                else
                                {
                                    // Stand-alone creation needs no cluster lookup, so the cluster
                                    // step counts as passed.
                                    clusterError = false;
                                }

                                // Creation runs only when the cluster step passed and at most one
                                // cluster was found.
                                if (!clusterError && !differentClusters)
                                {
                                    // The agent receives the cluster description built from the
                                    // first brief, together with the stand-alone and new-cluster
                                    // flags.
                                    createResult = serviceProxy.ConfigCreateHosts(Session.Instance.SessionToken,
                                        hostsToCreate, isStandAlone, isNewCluster, out createdHosts, hostCluster);
                                    if (createResult.ReturnResult== ServiceReturnResult.Success)
                                    {
                                        // Each created host is mapped to the agent's host type and
                                        // given a trial key. The key call's result isn't
                                        // inspected, so it has no effect on createError.
                                        foreach (var host in createdHosts)
                                        {
                                            var agentHost = HostMapper.MapHost(host);
                                            serviceProxy.GenerateAndAssignTrialKey(
                                                Session.Instance.SessionToken, agentHost, out var licenseDetails);
                                        }

                                        createError = false;
                                    }
                                }

                                // License handling runs even when creation was skipped or failed.
                                // A failed result or an exception here is only traced and never
                                // changes the response.
                                try
                                {
                                    if (serviceProxy.HandleSubscriptionLicense(Session.Instance.SessionToken, forceSplaLicenseCheck: true).ReturnResult!= ServiceReturnResult.Success)
                                    {
                                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Handle SPLA License forced Failed.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                                }

                                // Hosts named in pushNotifications are fetched and reported as
                                // pushed, whatever the creation outcome; this result doesn't
                                // affect the response either.
                                if (
                                    serviceProxy.ConfigGetHostsByNames(Session.Instance.SessionToken,
                                            out IEnumerable<Host> hosts, pushNotifications, false,
                                            false)
                                        .ReturnResult== ServiceReturnResult.Success)
                                {
                                    serviceProxy.NotifyHostPushed(Session.Instance.SessionToken, hosts.ToList<Host>());
                                }
                            }
                        }
                    });

                // The order of checks decides which error wins: existing hosts, then the cluster
                // lookup, then mixed clusters, then creation.
                if (existsError)
                {
                    return ResponseMapper
                        .MapFail("ALTERR_USERINTERFACESERVICE_048",
                            ServiceReturnResult.GeneralFailure,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Warning);
                }

                if (clusterError)
                {
                    return ResponseMapper
                        .MapFail("ALTERR_USERINTERFACESERVICE_049",
                            clusterResult.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error,
                            null,
                            logProvider,
                            MethodBase.GetCurrentMethod().Name,
                            clusterResult);
                }

                if (differentClusters)
                {
                    return ResponseMapper
                        .MapFail("ALTERR_USERINTERFACESERVICE_050",
                            clusterResult.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error,
                            null,
                            logProvider,
                            MethodBase.GetCurrentMethod().Name,
                            clusterResult);
                }

                if (createError)
                {
                    return ResponseMapper
                        .MapFail("ALTERR_USERINTERFACESERVICE_051",
                            createResult.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error,
                            null,
                            logProvider,
                            MethodBase.GetCurrentMethod().Name,
                            createResult);
                }

                // The success payload is a JSON array of the created host ids, for example
                // ["h1","h2"].
                return ResponseMapper
                    .MapSuccess(JsonConvert.SerializeObject(createdHosts.Select(x => x.Id).ToList()));
            }
            catch (Exception e)
            {
                // An empty hostBriefs makes First() throw, so that case also ends here with the
                // generic failure.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper
                    .MapFail("ALTERR_USERINTERFACESERVICE_052",
                        ServiceReturnResult.GeneralFailure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Adds one host either to the cluster the agent already associates with its name or, when
        /// there is none, to a new cluster built around the created host.
        /// </summary>
        public SimpleResponse AddHostToCluster(HostBrief hostBrief)
        {
            try
            {
                var clusterError = false;

                // Both results start as non-null instances, so the check after the callback can
                // read them on every path.
                var queryResult = new ServiceReturn();
                var dbResult = new ServiceReturn();
                // success is set only when a branch runs to its end; an early return or a failed
                // cluster lookup leaves it false, which leads to 349.
                var success = false;
                var hostId = string.Empty;
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "AddHostToCluster");

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // get existing cluster, if any
                    var clusterResult = serviceProxy.ConfigGetClusters(Session.Instance.SessionToken,
                        new List<string>
                        {
                            hostBrief.HostName
                        },
                        out var clusters
                    );
                    if (clusterResult.ReturnResult== ServiceReturnResult.Success)
                    {
                        clusters = clusters.ToList();
                        // check if cluster exists
                        if (clusters.Any())
                        {
                            // if host is standalone error, return
                            if (hostBrief.HostType == HostType.Vmware)
                            {
                                // A Vmware host with an existing cluster is rejected; the caller
                                // maps this case to 050.
                                clusterError = true;
                                return;
                            }
                            //host will just be added to the cluster
                            var clusterId = clusters.First().ID;
                            var host = HostMapper.Map(hostBrief);
                            host.ClusterId = clusterId;
                            dbResult = serviceProxy.ConfigCreateHost(Session.Instance.SessionToken, host,
                                out var createdHost);
                            // hostId is captured so the response can return it after the callback.
                            hostId = createdHost.Id;

                            // fire discovery for newly, cluster-added host
                            queryResult = serviceProxy.EngineGblDiscoveryStart(Session.Instance.SessionToken);

                            // success marks only that the branch completed; the create and
                            // discovery results are still checked after the callback.
                            success = true;
                        }
                        else
                        {
                            // if host is a hyper-V cluster error, return
                            if (hostBrief.HostType == HostType.Hyperv)
                            {
                                // A Hyperv host with no existing cluster is rejected; the caller
                                // maps this case to 348.
                                clusterError = true;
                                return;
                            }

                            // create cluster, and add host to cluster
                            var host = HostMapper.Map(hostBrief);
                            dbResult = serviceProxy.ConfigCreateHost(Session.Instance.SessionToken, host,
                                out var createdHost);
                            hostId = createdHost.Id;
                            // The new cluster takes its address, ports and credentials id from the
                            // created host and uses the host name as its name. Its type is Vmware
                            // for Vmware hosts and Hyperv otherwise.
                            var hostCluster = new HostCluster
                            {
                                Hosts = new List<string>
                                {
                                    createdHost.Id
                                },
                                ClusterAddress = createdHost.ApiAddress,
                                CredentialsId = createdHost.CredentialsId.ToString(),
                                ClusterPorts = createdHost.ApiPorts,
                                Name = hostBrief.HostName,
                                Domain = host.Domain,
                                Username = host.Username,
                                Password = host.Password,
                                ClusterType = hostBrief.HostType == HostType.Vmware
                                    ? ClusterType.Vmware
                                    : ClusterType.Hyperv,
                            };
                            // createdCluster.ID is then written onto the host. The final check
                            // relies on dbResult from the update that follows, not on
                            // createClusterResult.
                            var createClusterResult = serviceProxy.ConfigCreateCluster(Session.Instance.SessionToken, hostCluster, out var createdCluster);

                            // update host that was created without cluster
                            var updatedHost = HostMapper.MapHost(createdHost);
                            updatedHost.ClusterId = createdCluster.ID;
                            // dbResult is overwritten here, so the earlier create result is not
                            // what gets checked. In this branch no discovery is started, and
                            // queryResult keeps its initial value.
                            dbResult = serviceProxy.ConfigUpdateHost(Session.Instance.SessionToken, updatedHost);
                            success = true;
                        }
                    }
                }, null);
                if (clusterError)
                {
                    // The error code follows the host type: Vmware means a cluster already
                    // existed, anything else means none did.
                    return ResponseMapper.MapFail(hostBrief.HostType == HostType.Vmware
                        ? "ALTERR_USERINTERFACESERVICE_050"
                        : "ALTERR_USERINTERFACESERVICE_348", ServiceReturnResult.GeneralFailure,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // All three must pass: discovery (or its initial value), the last database result,
                // and completion of a branch.
                if (queryResult.ReturnResult!= ServiceReturnResult.Success ||
                    dbResult.ReturnResult!= ServiceReturnResult.Success || !success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_349",
                        ServiceReturnResult.GeneralFailure, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // The success payload is a one-element JSON array holding the new host's id.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(new List<string> { hostId }));
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_347", ServiceReturnResult.GeneralFailure,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Deletes the given hosts through the agent, passing the cluster ids along, then clears
        /// session state held for each deleted host.
        /// </summary>
        public SimpleResponse DeleteHost(List<string> hostIds, List<string> clusterIds)
        {
            try
            {
                ServiceReturn result = null;
                var success = false;
                // An empty hostIds skips the agent call entirely.
                if (hostIds.Any())
                {
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                    {
                        result = serviceProxy.ConfigDeleteHosts(Session.Instance.SessionToken, hostIds, out success,
                            clusterIds);
                    }, null);
                    if (result.ReturnResult== ServiceReturnResult.Success)
                    {
                        // For each deleted id, discovery is marked finished, any stored
                        // discrepancy is dropped, and FlrConnectedToHost is cleared if it points
                        // at that host. After this, no session state refers to a removed host.
                        foreach (var hostId in hostIds)
                        {
                            HostIssue.DiscoveryFinished(new List<string>{hostId});
                            if (Session.Instance.HostDiscrepancies.ContainsKey(hostId))
                            {
                                Session.Instance.HostDiscrepancies.Remove(hostId);
                            }

                            if (Session.Instance.FlrConnectedToHost != null &&
                                Session.Instance.FlrConnectedToHost.ID == hostId)
                            {
                                Session.Instance.FlrConnectedToHost = null;
                            }
                        }

                        // The response succeeds whenever the agent call succeeded, and carries the
                        // agent's success flag as "True" or "False".
                        return ResponseMapper.MapSuccess(success.ToString());
                    }
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_053", result.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                    MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_054", ServiceReturnResult.GeneralFailure,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Starts config discovery for one host and, only if that succeeds, asks the agent to flag
        /// the host for removal.
        /// </summary>
        public SimpleResponse FlagStaleHost(string hostId)
        {
            try
            {
                ServiceReturn query = null;
                ServiceReturn result = null;
                var success = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    query = serviceProxy.EngineHostConfigDiscoveryStart(Session.Instance.SessionToken, hostId);
                    if (query.ReturnResult == ServiceReturnResult.Success)
                    {
                        result = serviceProxy.ConfigFlagForRemovalHost(
                            Session.Instance.SessionToken,
                            hostId,
                            out success);
                    }
                });
                // Both the discovery start and the flagging must succeed before session state is
                // cleared the same way DeleteHost clears it.
                if (query.ReturnResult == ServiceReturnResult.Success &&
                    result.ReturnResult == ServiceReturnResult.Success)
                {
                    HostIssue.DiscoveryFinished(new List<string>{hostId});
                    if (Session.Instance.HostDiscrepancies.ContainsKey(hostId))
                    {
                        Session.Instance.HostDiscrepancies.Remove(hostId);
                    }

                    if (Session.Instance.FlrConnectedToHost != null &&
                        Session.Instance.FlrConnectedToHost.ID == hostId)
                    {
                        Session.Instance.FlrConnectedToHost = null;
                    }

                    // As in DeleteHost, the returned text is the agent's boolean flag, which can
                    // be "False" even on a successful response.
                    return ResponseMapper.MapSuccess(success.ToString());
                }

                // The failure carries the flagging call's result and return code.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_401",
                    result.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                    logProvider, MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_402", ServiceReturnResult.GeneralFailure,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Maps the brief to a host and sends the update and the push notifications in one agent
        /// call.
        /// </summary>
        public SimpleResponse UpdateHost(HostBrief hostBrief, List<string> pushNotifications)
        {
            try
            {
                ServiceReturn result = null;
                var updateSuccess = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    result = serviceProxy.ConfigUpdateHostAndPush(Session.Instance.SessionToken,
                        HostMapper.Map(hostBrief), pushNotifications, out updateSuccess);
                });
                // Success returns the agent's updateSuccess flag as text; failure carries the
                // agent's return code and result for logging.
                return result.ReturnResult == ServiceReturnResult.Success
                    ? ResponseMapper.MapSuccess(updateSuccess.ToString())
                    : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_055", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider,
                        MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_056", ServiceReturnResult.GeneralFailure,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
        #endregion
    }
}
