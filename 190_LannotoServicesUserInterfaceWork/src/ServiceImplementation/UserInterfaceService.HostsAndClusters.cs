/*
 * Handles host, cluster, datastore and dashboard requests from the user interface by forwarding
 * each one to the agent service through proxy.OpenConnection and turning the outcome into a
 * SimpleResponse. Each method records service results in local variables inside the connection
 * callback, then inspects them once the callback has finished. It returns either a JSON payload
 * through ResponseMapper.MapSuccess or an alert code through ResponseMapper.MapFail. Every public
 * method wraps its work in a catch-all that traces the exception through logProvider and answers
 * with UnknownError instead of throwing. Every agent call reads its connection details and session
 * token from Session.Instance.
 */
#region Using

using System;
using System.ServiceModel;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Microsoft.Win32;
using LannotoConstants = Lannoto.Constants;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;

#endregion

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Hosts + Clusters

        /// <summary>
        /// Looks up the host by address and returns the stored host if one exists; otherwise it
        /// maps the brief to a new host, resolves its cluster when it is a managed cluster member,
        /// and creates it. The flags set inside the callback are read afterwards in a fixed order:
        /// existing host, lookup failure, cluster failure, several clusters, create failure, and
        /// finally success with the first created host.
        /// </summary>
        public SimpleResponse SaveUnconfiguredHostToSession(HostBrief hostBrief)
        {
            try
            {
                var hostsToCreate = new List<HostDei>();
                // clusterError and createError start as failures, so any path that leaves the
                // callback before reaching its success point is reported as an error.
                bool clusterError = true;
                bool createError = true;
                bool differentClusters = false;
                bool existsError = false;
                ServiceReturn<IEnumerable<HostDei>> clusterResult = null;
                ServiceReturn createResult = null;
                IEnumerable<HostDei> createdHosts = new List<HostDei>();
                bool isNewCluster = false;
                // Defaults to a Standalone cluster that carries only the name, so a brief without
                // a Cluster gives a null ClusterName.
                var hostCluster = new HostClusterDei { ClusterName = hostBrief.Cluster?.ClusterName, ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType.Standalone};
                // Only managed hosts of type cluster with cluster data get the full connection
                // details and the HyperVCluster type.
                if (hostBrief.Cluster != null && hostBrief.HostType == HostType.cluster && hostBrief.IsManaged)
                {
                    hostCluster.Id = hostBrief.Cluster.Id;
                    hostCluster.ClusterAddress = hostBrief.Cluster.ClusterAddress;
                    hostCluster.ClusterPorts = hostBrief.Cluster.ClusterPorts;
                    hostCluster.ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType.HyperVCluster;
                    hostCluster.CredentialsId = hostBrief.Cluster.CredentialsId;
                    hostCluster.Domain = hostBrief.Cluster.Domain;
                    hostCluster.Username = hostBrief.Cluster.Username;
                    hostCluster.Password = hostBrief.Cluster.Password;
                    hostCluster.SsoAddress = hostBrief.Cluster.SsoAddress;
                };

                // Unlike the test above, this does not look at whether Cluster is null; it decides
                // whether cluster discovery runs and what ConfigCreateHosts receives as its
                // standalone flag.
                bool isStandAlone = hostBrief.HostType != HostType.cluster || !hostBrief.IsManaged;

                ServiceReturn<Lannoto.Vmb.SharedContracts.Data.Config.Host> existsResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    existsResult = serviceProxy.ConfigHostExistsByAddress(Session.Instance.SessionToken, hostBrief.HostAddress, true);

                    // When the lookup fails, nothing in this block runs, so the flags keep their
                    // failure defaults and the check after the callback reports the lookup result.
                    if (existsResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        if (existsResult.ReturnData == null)
                        {
                            // The host does not exist in the database so create it
                            var newHost = Mappers.HostMapper.Map(hostBrief, null);
                            // Every host created through this path is flagged RestoreOnly.
                            newHost.RestoreOnly = true;

                            if (!isStandAlone)
                            {
                                // Discovery is keyed by the host name from the brief, not its
                                // address.
                                IEnumerable<IHostCluster> discoveredClusters;
                                // ReSharper disable once PossibleMultipleEnumeration

                                clusterResult = serviceProxy.ConfigGetClusters(Session.Instance.SessionToken, new List<string> { hostBrief.HostName }, out discoveredClusters);
                                // Try to find the cluster
                                if (clusterResult.ReturnResult == ServiceReturnResult.Success)
                                {
                                    // Cleared as soon as discovery succeeds, even when it finds no
                                    // cluster at all.
                                    clusterError = false;

                                    // ReSharper disable once PossibleMultipleEnumeration
                                    discoveredClusters = discoveredClusters.ToList();

                                    // ReSharper disable once PossibleMultipleEnumeration
                                    if (discoveredClusters.Any())
                                    {
                                        // ReSharper disable once PossibleMultipleEnumeration
                                        if (discoveredClusters.Count() > 1)
                                        {
                                            // For example, two clusters returned for one host name
                                            // sets this flag, which skips creation and produces
                                            // ALTERR_USERINTERFACESERVICE_050.
                                            differentClusters = true;
                                        }

                                        // ReSharper disable once PossibleMultipleEnumeration
                                        var id = discoveredClusters.First().ID;
                                        // With exactly one cluster found, the new host joins that
                                        // cluster's ID.
                                        newHost.ClusterId = id;
                                    }

                                    // ReSharper disable once PossibleMultipleEnumeration
                                    isNewCluster = !discoveredClusters.Any();
                                }
                            }
                            else
                            {
                                // Standalone hosts skip discovery, so the cluster step always
                                // counts as passed for them.
                                clusterError = false;
                            }

                            // The list holds just this one host, so createdHosts is expected to
                            // hold at most the one created entry.
                            hostsToCreate.Add(newHost);
                            // Creation happens only when the cluster step passed and did not find
                            // more than one cluster.
                            if (!clusterError && !differentClusters)
                            {
                                // Save to database
                                createResult = serviceProxy.ConfigCreateHosts(Session.Instance.SessionToken, hostsToCreate, isStandAlone, isNewCluster, out createdHosts, hostCluster);
                                // On success createdHosts has been filled through the out
                                // parameter and is what the method finally serializes.
                                if (createResult.ReturnResult == ServiceReturnResult.Success)
                                {
                                    createError = false;
                                    // Returns from the callback only, not from the method.
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // An existing host clears every failure flag and sets existsError,
                            // which here means "already stored" and leads to returning that host
                            // as a success.
                            existsError = true;
                            clusterError = false;
                            differentClusters = false;
                            createError = false;

                        }
                        // Leaves the callback after a successful lookup, whichever branch ran.
                        return;
                    }
                }, timeoutType: ServiceTimeoutType.Medium);
                // An already existing host is answered with success, serialized after conversion
                // with ToHostDei.
                if (existsError)
                {
                    if (existsResult != null)
                    {
                        return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(existsResult.ReturnData.ToHostDei()));
                    }
                }

                // Checked before the cluster and create flags because those still hold their
                // failure defaults whenever the lookup did not succeed.
                if (existsResult != null && existsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_049", existsResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: existsResult);
                }

                // Reached when discovery itself returned a failure, so clusterResult carries the
                // status to report.
                if (clusterError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_049", clusterResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: clusterResult);
                }
                if (differentClusters)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_050", clusterResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: clusterResult);
                }
                // Reached when ConfigCreateHosts returned a failure, since the earlier checks have
                // already handled every other path.
                if (createError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_051",
                        createResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: createResult);
                }
                // Only the first created host is serialized back to the caller.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(createdHosts.First()));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // The exception is traced on the line above; this response carries only the
                // generic UnknownError status.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_052", ServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, null);
            }
        }

        /// <summary>
        /// Gathers the datastores of every host into (host ID, datastore name) pairs and keeps each
        /// datastore name once. For example, host A with [ds1, ds2] and host B with [ds2, ds3],
        /// enumerated in that order, give (A, ds1), (A, ds2), (B, ds3), so a shared datastore is
        /// credited to whichever host comes first.
        /// </summary>
        public SimpleResponse GetHostsDatastores()
        {
            try
            {
                ServiceReturn storeResult = null;
                var allDataStores = new List<KeyValuePair<string, string>>();
                
                logProvider.Trace("GetHostsDatastores", "Called GetHostsDatastores");
                // Filled through the out parameter of the agent call; it is read only after a
                // successful result.
                Dictionary<HostBase, List<string>> dataStores = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    storeResult = serviceProxy.GetHostsDatastores(Session.Instance.SessionToken, out dataStores);
                });

                // The null test covers a callback that never set storeResult; only on success is
                // the dictionary walked.
                if (storeResult != null && storeResult.ReturnResult == ServiceReturnResult.Success)
                {
                    foreach (var dataStore in dataStores)
                    {
                        foreach (var store in dataStore.Value)
                        {
                            // A linear scan of the collected pairs performs the de-duplication, so
                            // the work grows with the square of the datastore count.
                            if (allDataStores.All(x => x.Value != store))
                            {
                                allDataStores.Add(new KeyValuePair<string, string>(dataStore.Key.ID, store));
                            }
                        }
                    }
                }

                // Failures reach this point after the loop was skipped and map to alert 339.
                if (storeResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_339", storeResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: storeResult);
                }
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(allDataStores));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_340", ServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Lists the datastores of the single host described by the brief as (host ID, datastore
        /// name) pairs, dropping repeated names. All pairs use the brief's Id as the key, because
        /// the agent returns names only.
        /// </summary>
        public SimpleResponse GetHostDatastores(HostBrief hostBrief)
        {
            try
            {
                ServiceReturn storeResult = null;
                var allDataStores = new List<KeyValuePair<string, string>>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    List<string> dataStores;
                    storeResult = serviceProxy.GetHostDatastores(Session.Instance.SessionToken, hostBrief.MapHost(), out dataStores);

                    // The list is walked inside the callback before the result status is checked,
                    // so it relies on the out parameter being assigned.
                    foreach (var dataStore in dataStores)
                    {
                        // Same linear de-duplication by name as the all-hosts variant; for
                        // example, [ds1, ds1, ds2] becomes two pairs.
                        if (allDataStores.All(x => x.Value != dataStore))
                        {
                            allDataStores.Add(new KeyValuePair<string, string>(hostBrief.Id, dataStore));
                        }
                    }
                });

                if (storeResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_339", storeResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: storeResult);
                }
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(allDataStores));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_340", ServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Asks the agent to discover the environment reachable from the given host and returns the
        /// discovered hosts, mapped to user-interface DTOs, as JSON.
        /// </summary>
        public SimpleResponse DiscoverEnvironment(HostBrief hostBrief)
        {
            try
            {
                ServiceReturn environmentResult = null;
                // Passed by ref, so the agent call receives this empty list and may replace or
                // fill it.
                var hosts = new List<Lannoto.Vmb.SharedContracts.Data.Config.Host>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    environmentResult = serviceProxy.DiscoverEnvironment(Session.Instance.SessionToken, hostBrief.MapHost(), ref hosts);
                });

                // Mapping runs before the status check, so hosts are converted even when discovery
                // reports a failure; only the success path uses them.
                var hostsMapped = hosts.Select(Mappers.HostMapper.Map).ToList();

                // A failed discovery produces alert 342 instead of the mapped list.
                if (environmentResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_342", environmentResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: environmentResult);
                }
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(hostsMapped));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_343", ServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        #endregion
        #region Dashboard

        /// <summary>
        /// Builds the dashboard list of hosts with their virtual-machine and license information by
        /// fetching hosts, licenses and virtual-machine summaries in one connection and combining
        /// them per host.
        /// </summary>
        public SimpleResponse GetHostsWithVirtualMachineLicenses()
        {
            try
            {
                ServiceReturn<IEnumerable<HostBase>> hostsResult = null;
                ServiceReturn<List<LicenseDetails>> licenseResult = null;
                ServiceReturn summaryResult = null;
                var hostLicenseSummaries = new List<HostsWithVirtualMachineLicensesBrief>();
                IEnumerable<VirtualMachineSummary> summaryVirtualMachines = new List<VirtualMachineSummary>();

                // All three calls share a single connection opened with the Medium timeout.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    hostsResult = serviceProxy.ConfigGetHostsBase(Session.Instance.SessionToken, false);
                    licenseResult = serviceProxy.GetLicenses(Session.Instance.SessionToken, false);
                    summaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<ClusterVmIdentifier>(), out summaryVirtualMachines);

                }, timeoutType: ServiceTimeoutType.Medium);

                // Per-host briefs are built only when both the host list and the summary call
                // succeeded; the license data is passed whatever the license call returned.
                if (hostsResult.ReturnResult == ServiceReturnResult.Success && summaryResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // Each host is combined with the full summary collection and license list,
                    // leaving the per-host matching to MapHostsWithVirtualMachineLicensesBrief.
                    hostLicenseSummaries.AddRange(hostsResult.ReturnData.Select(host => host.MapHostsWithVirtualMachineLicensesBrief(summaryVirtualMachines, licenseResult.ReturnData)));
                }

                // Only a host-list failure is reported; a failed summary call still answers with
                // success and an empty list.
                if (hostsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_519", hostsResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name);
                }
                // Serializes the briefs in the order the agent returned the hosts.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(hostLicenseSummaries));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_520", ServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        #endregion
    }
}
