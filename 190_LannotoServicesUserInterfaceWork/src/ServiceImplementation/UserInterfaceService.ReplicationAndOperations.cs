/*
 * Serves the replication and operation-history views of the user interface by forwarding requests
 * to the agent service and turning its answers into JSON. Each public method opens one proxy
 * connection using the session's agent connection details and token. Inside that callback it
 * gathers one or more ServiceReturn results, and it inspects them only after the callback returns.
 * The results are mapped into brief DTOs by mapper helpers, serialized with Json.NET and wrapped
 * by ResponseMapper as a success or as a failure carrying an ALTERR code. Exceptions are caught in
 * each method, traced through logProvider and reported as a failure with the same or a sibling
 * code.
 */
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Compression;
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Store.Contracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using Lannoto.Common.Error;
using Lannoto.Constants;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HostManagement;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using System.Runtime.CompilerServices;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using JsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using InfrastructureSummary = Lannoto.Contracts.Data.HostManagement.InfrastructureSummary;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService :
        IUserInterfaceService,
        IUserInterfaceProduct,
        IUserInterfaceConnectivity,
        IUserInterfaceJobHandling,
        IUserInterfaceDashboard,
        IUserInterfaceHosts,
        IUserInterfaceVirtualMachineSummary,
        IUserInterfaceReporting,
        IUserInterfaceNotifications,
        IUserInterfaceBackupScheduling,
        IUserInterfaceSandboxRestore,
        IUserInterfaceBackupLocationPools,
        IUserInterfaceBackupLocations,
        IUserInterfaceBackupRetention,
        IUserInterfaceDriveExclusion,
        IUserInterfaceFileExplorer,
        IUserInterfaceMasterEncryptionKey,
        IUserInterfaceRestore,
        IUserInterfaceFileLevelRestore,
        IUserInterfaceInstantBoot,
        IUserInterfaceExchangeItemLevelRestore,
        IUserInterfaceNotificationSettings,
        IUserInterfaceOffsiteCopySettings,
        IUserInterfaceStartFromScratch,
        IUserInterfaceFreeSpaceWizard,
        IUserInterfaceRdfShrink,
        IUserInterfaceLicensing,
        IUserInterfaceCentralMonitoringConsole,
        IUserInterfaceLiveChat,
        IUserInterfaceErrorReporting,
        IUserInterfaceAdvancedSettings,
        IUserInterfaceCloudManagementConsole,
        IUserInterfaceDataVerification,
        IUserInterfaceMaintenance,
        IUserInterfaceReplication,
        IUserInterfaceProxySettings,
        IUserInterfaceProfileMigration
    {

        /// <summary>
        /// Builds two views for the replication page in one response: a flat list of infrastructure
        /// nodes, and a list of hosts that each hold their replicated virtual machines. All five
        /// agent calls run inside a single connection. Failures of the cluster, replication-summary
        /// and infrastructure-summary calls decide which error is returned, while failures of the
        /// advanced-settings and host-detail calls only leave their data out.
        /// </summary>
        public SimpleResponse GetReplicationInfrastructureTree()
        {
            try
            {
                // These lists start empty, so a failed agent call leaves an empty list rather than
                // null for the lookups below; the ?? fallbacks keep that when a call succeeds but
                // returns no data.
                var clusters = new List<HostCluster>();
                var hostsBrief = new List<SummaryHostReplicationBrief>();
                var nodes = new List<InfrastructureNodeBrief>();
                var virtualMachinesBrief = new List<SummaryVirtualMachineReplicationBrief>();
                var summaryInfrastructure = new List<InfrastructureSummary>();
                var vmBackupAdvancedSettings = new List<VirtualMachine>();
                // These are the ids of the two root nodes; they become ParentId values for hosts
                // and clusters below and are passed to AddRoots at the end.
                var hyperVRoot = UiStrings.str_HyperV_Infrastructure_Id;
                var vmwareRoot = UiStrings.str_VmWare_Infrastructure_Id;

                // These are declared outside the callback because the lambda assigns them and the
                // code after OpenConnection reads them; the untyped ServiceReturn variables hold
                // typed results and are cast when their data is read.
                ServiceReturn<List<VirtualMachineReplicationSummary>> summaryResult = new ServiceReturn<List<VirtualMachineReplicationSummary>>();
                ServiceReturn infrastructureResult = new ServiceReturn();
                ServiceReturn clusterResult = new ServiceReturn();
                ServiceReturn vmAdvanvedSettignsResult = new ServiceReturn();
                ServiceReturn<List<HostBase>> hostsDetailResult = new ServiceReturn<List<HostBase>>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The second argument is false; clusters stays empty unless the call succeeds,
                    // and the cast to the typed return is made only on success.
                    clusterResult = serviceProxy.GetClusters(Session.Instance.SessionToken, false);
                    if (clusterResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        clusters = ((ServiceReturn<List<HostCluster>>)clusterResult).ReturnData;
                    }

                    // The summary result is not checked here: host grouping reads its ReturnData
                    // under the cluster check alone, and the infrastructure tree requires its
                    // success.
                    summaryResult = serviceProxy.GetVirtualMachinesReplicationInformation(Session.Instance.SessionToken);
                    infrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken);
                    if (infrastructureResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        summaryInfrastructure = ((ServiceReturn<List<InfrastructureSummary>>)infrastructureResult).ReturnData ?? summaryInfrastructure;
                    }
                    vmAdvanvedSettignsResult = serviceProxy.GetVirtualMachinesBackupAdvancedSettings(Session.Instance.SessionToken);
                    if (vmAdvanvedSettignsResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        vmBackupAdvancedSettings = ((ServiceReturn<List<VirtualMachine>>)vmAdvanvedSettignsResult).ReturnData ?? vmBackupAdvancedSettings;
                    }
                    // This requests active hosts with an empty string filter and both flags true;
                    // the result is read only as a fallback source of host labels, and its failure
                    // does not fail the response.
                    hostsDetailResult = serviceProxy.GetHosts(Session.Instance.SessionToken, string.Empty, HostStatus.Active, true, true);
                });

                // Host grouping depends only on the cluster call succeeding, so the host list can
                // be filled even when the infrastructure summary later fails and the tree stays
                // empty.
                if (clusterResult.ReturnResult == ServiceReturnResult.Success)
                {
                    foreach (VirtualMachineReplicationSummary virtualMachineReplicationSummary in summaryResult.ReturnData)
                    {
                        // One brief is created per distinct HostId. With three VMs on host A and
                        // two on host B, only two briefs are added, each mapped from the first
                        // summary seen for that host.
                        if (!hostsBrief.Any(h => h.Id == virtualMachineReplicationSummary.HostId))
                        {
                            // parentCluster is null when the VM has no ClusterId or no cluster
                            // matches it; the mapper receives it as is.
                            HostCluster parentCluster = clusters.FirstOrDefault(c => c.ID == virtualMachineReplicationSummary.ClusterId);

                            SummaryHostReplicationBrief hostToAdd = VirtualMachineSummaryMapper.MapHost(virtualMachineReplicationSummary, parentCluster);

                            // When the mapped host has no label, the label is taken from the first
                            // replication summary whose HostId equals the mapped host's Id, if
                            // such a summary exists.
                            if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                            {
                                VirtualMachineReplicationSummary vmRepSummaryForHost = summaryResult.ReturnData.FirstOrDefault(v => v.HostId == hostToAdd.Id);
                                if (vmRepSummaryForHost != null)
                                {
                                    hostToAdd.HostLabel = vmRepSummaryForHost.HostLabel;
                                }
                            }

                            hostsBrief.Add(hostToAdd);
                        }
                    }

                    foreach (SummaryHostReplicationBrief host in hostsBrief)
                    {
                        string targetHostId = host.Id;
                        // The VMs of each host are attached in node-name order. The default string
                        // comparer sorts null first, but here a null NodeName is treated as "z",
                        // which places those VMs among names starting with z instead.
                        foreach (VirtualMachineReplicationSummary virtualMachine in summaryResult.ReturnData
                                                                                                 .Where(v => v.HostId == targetHostId)
                                                                                                 .OrderBy(v => (v.NodeName == null ? "z" : v.NodeName)))
                        {
                            SummaryVirtualMachineReplicationBrief summaryVirtualMachineReplicationBrief = VirtualMachineSummaryMapper.MapVirtualMachineReplciationSummary(virtualMachine, logProvider);

                            // replication paused / target host id values are passed on from the backup settings (displayed right on top of the header).
                            VirtualMachine advancedSettings = vmBackupAdvancedSettings.FirstOrDefault(v => v.Id == virtualMachine.VirtualMachineId);
                            // A VM without advanced settings, or whose ReplicationActive has no
                            // value, keeps the ReplicationPaused and target host values the mapper
                            // produced. For example, ReplicationActive false gives
                            // ReplicationPaused true and copies the settings' target host id.
                            if (advancedSettings != null)
                            {
                                if (advancedSettings.BackupSettings.ReplicationActive.HasValue)
                                {
                                    summaryVirtualMachineReplicationBrief.ReplicationPaused = !advancedSettings.BackupSettings.ReplicationActive.Value;
                                    summaryVirtualMachineReplicationBrief.BackupSettingsReplicationTargetHostId = advancedSettings.BackupSettings.ReplicationTargetHostId;
                                }
                            }
                            host.VirtualMachines.Add(summaryVirtualMachineReplicationBrief);
                        }
                    }
                }

                // The infrastructure tree is built only when clusters, replication summaries and
                // the infrastructure summary all succeeded; otherwise nodes is still empty when
                // AddRoots runs.
                if (clusterResult.ReturnResult == ServiceReturnResult.Success && summaryResult.ReturnResult == ServiceReturnResult.Success && infrastructureResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // This copies the list, so nodes added for orphan hosts and clusters do not
                    // change summaryInfrastructure.
                    List<InfrastructureSummary> summaryInfrastructureList = summaryInfrastructure.ToList();

                    // special handling for VMware hosts (because we don't always know their cluster ID):
                    List<VirtualMachineReplicationSummary> vmwareOrphans = summaryResult.ReturnData.Where(v => v.HostType == HostType.VMWare && v.ClusterId == null).ToList();
                    foreach (VirtualMachineReplicationSummary orphan in vmwareOrphans)
                    {
                        // try and find the cluster that the orphan might be a part of...
                        HostCluster cluster = clusters.FirstOrDefault(c => c.ClusterResources != null && c.ClusterResources.Any(cr => cr.HostId == orphan.HostId));
                        // An orphan whose host appears in no cluster's ClusterResources is skipped
                        // and gets no node from this loop.
                        if (cluster != null)
                        {
                            //also make sure to add the host to the list as those clusters might not be part of the clusters
                            //we will then set the cluster as a parent of the host
                            InfrastructureSummary host = new InfrastructureSummary
                            {
                                Id = orphan.HostId,
                                ClusterId = cluster.ID,
                                HostId = orphan.HostId,
                                Configured = true,
                                Label = orphan.HostLabel,
                                ParentId = orphan.HostType == HostType.HyperV ? hyperVRoot : vmwareRoot,
                                LastUpdated = DateTime.Now,
                                NodeType = NodeType.HOST,
                                Platform = orphan.HostType,
                                Status = InfrastructureStatus.Yellow
                            };

                            // Because the orphan filter keeps only VMware summaries, the host
                            // built above starts with vmwareRoot as its ParentId; for any cluster
                            // type other than NTServerCluster, that parent is replaced by the
                            // cluster's node.
                            if (cluster.ClusterType != ClusterType.NTServerCluster) // set hyper-v (standard) cluster as children of hyper-v (standard) host (parent of hyper-v root)
                            {
                                //do not do for HyperV single server clusters
                                InfrastructureSummary hostClusterSummaryInformation = summaryInfrastructureList.FirstOrDefault(i => i.Id == cluster.ID);

                                // When the infrastructure summary lacks this cluster, a Yellow
                                // cluster node is created. It goes under the Hyper-V root for
                                // HyperVCluster and under the VMware root for any other type, so
                                // the host has a parent. A later orphan in the same cluster then
                                // finds this node in the list and reuses it.
                                if (hostClusterSummaryInformation == null)
                                {
                                    InfrastructureSummary clusterInformation = new InfrastructureSummary
                                    {
                                        Id = cluster.ID,
                                        ClusterId = cluster.ID,
                                        HostId = null,
                                        Configured = true,
                                        Label = cluster.ClusterName,
                                        ParentId = cluster.ClusterType == ClusterType.HyperVCluster ? hyperVRoot : vmwareRoot,
                                        LastUpdated = DateTime.Now,
                                        NodeType = cluster.ClusterType == ClusterType.HyperVCluster ? NodeType.CLUSTER_HYPERV : NodeType.CLUSTER,
                                        Platform = cluster.ClusterType == ClusterType.HyperVCluster ? HostType.HyperV : HostType.VMWare,
                                        Status = InfrastructureStatus.Yellow
                                    };
                                    summaryInfrastructureList.Add(clusterInformation);
                                    host.ParentId = clusterInformation.Id;
                                }
                                else
                                {
                                    host.ParentId = hostClusterSummaryInformation.Id;
                                }
                            }

                            // Each host is added once: an id already in the list, whether from the
                            // agent summary or an earlier orphan on the same host, is not
                            // duplicated. A cluster with an empty ID leaves the host out.
                            if (!string.IsNullOrEmpty(host.ClusterId) && !summaryInfrastructureList.Any(h => h.Id == host.Id))
                            {
                                summaryInfrastructureList.Add(host);
                            }
                        }
                    }

                    // Every replication summary is mapped here, independently of the per-host
                    // briefs built earlier, so that host nodes below can take labels from it.
                    virtualMachinesBrief.AddRange(summaryResult.ReturnData.Select(v => VirtualMachineSummaryMapper.MapVirtualMachineReplciationSummary(v, logProvider)));

                    foreach (InfrastructureSummary summary in summaryInfrastructureList)
                    {
                        InfrastructureNodeBrief infrastructureNode = InfrastructureNodeMapper.Map(summary);
                        // For host nodes the display text is replaced first from a VM brief whose
                        // VirtualMachineId equals the node's Id, then from the active-host details
                        // when that call succeeded; if neither matches, the mapper's text stays.
                        if (infrastructureNode.nodeType == (int)NodeType.HOST)
                        {
                            SummaryVirtualMachineReplicationBrief vm = virtualMachinesBrief.FirstOrDefault(v => v.VirtualMachineId == summary.Id);
                            if (vm != null)
                            {
                                infrastructureNode.text = vm.HostLabel;
                            }
                            else
                            {
                                if (hostsDetailResult.ReturnResult == ServiceReturnResult.Success && hostsDetailResult.ReturnData != null)
                                {
                                    HostBase host = hostsDetailResult.ReturnData.FirstOrDefault(o => o.Id == summary.Id);
                                    if (host != null)
                                    {
                                        infrastructureNode.text = host.HostLabel;
                                    }
                                }
                            }
                        }

                        nodes.Add(infrastructureNode);
                    }
                }

                // Roots are added whether or not the tree was built, with false as the last
                // argument.
                nodes = InfrastructureNodeMapper.AddRoots(nodes, hyperVRoot, vmwareRoot, false);

                ServiceReturn returnMessage = new ServiceReturn();

                // Failures are reported in the order clusters, then replication summaries, then
                // infrastructure summary, and only the first one found is reported. The summary
                // result's fields are copied into a fresh ServiceReturn instead of assigning the
                // typed object.
                if (clusterResult.ReturnResult != ServiceReturnResult.Success)
                {
                    returnMessage = clusterResult;
                }
                else if (summaryResult.ReturnResult != ServiceReturnResult.Success)
                {
                    returnMessage.ReturnResult = summaryResult.ReturnResult;
                    returnMessage.ReturnMessage = summaryResult.ReturnMessage;
                }
                else if (infrastructureResult.ReturnResult != ServiceReturnResult.Success)
                {
                    returnMessage = infrastructureResult;
                }

                if (returnMessage.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_405", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", this.logProvider, MethodInfo.GetCurrentMethod().Name, returnMessage);
                }

                // On success the JSON is a serialized KeyValuePair, an object whose Key holds the
                // infrastructure nodes and whose Value holds the hosts sorted by HostMapper.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(new KeyValuePair<List<InfrastructureNodeBrief>, List<SummaryHostReplicationBrief>>(nodes, HostMapper.Sort(hostsBrief))));
            }
            catch (Exception ex)
            {
                // The exception is only traced; the returned failure passes no log provider,
                // method name or agent result, unlike the handled failure above.
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_405", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null, null);
            }
        }
        /// <summary>
        /// Fetches the replication summary of one VM, converting the UI brief with
        /// ToVirtualMachineDei before the agent call, and returns the mapped brief as JSON. Both a
        /// non-success result and an exception give code 454 without the agent's message.
        /// </summary>
        public SimpleResponse GetVirtualMachineReplicationSummary(VirtualMachineBrief vm)
        {
            try
            {
                ServiceReturn<VirtualMachineReplicationSummary> result = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy => { result = serviceProxy.GetVirtualMachineReplicationInfo(Session.Instance.SessionToken, vm.ToVirtualMachineDei()); });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(VirtualMachineSummaryMapper.MapVirtualMachineReplciationSummary(result.ReturnData, logProvider)));
                }
                else
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_454", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null, null);
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_454", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null, null);
            }
        }

        /// <summary>
        /// Returns the replication history chart data for one VM; virtualMachineId and onlyRecent
        /// are forwarded to the agent unchanged.
        /// </summary>
        public SimpleResponse GetReplicationHistory(string virtualMachineId, bool onlyRecent)
        {
            try
            {
                ServiceReturn<List<ReplicationHistoryChart>> archivedReplicationJobs = new ServiceReturn<List<ReplicationHistoryChart>>();
                ServiceReturn result = new ServiceReturn();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    archivedReplicationJobs = serviceProxy.GetReplicationHistory(Session.Instance.SessionToken, virtualMachineId, onlyRecent);
                    // The result and message are copied into an untyped ServiceReturn so that it
                    // can be handed to MapFail as the underlying result.
                    result.ReturnResult = archivedReplicationJobs.ReturnResult;
                    result.ReturnMessage = archivedReplicationJobs.ReturnMessage;
                });

                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    // A failure is reported as a Warning with code 121 and carries the whole
                    // serialized agent return as detail; exceptions use code 122 instead.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_121", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(archivedReplicationJobs), this.logProvider, MethodInfo.GetCurrentMethod().Name, result);
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(archivedReplicationJobs.ReturnData));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_122", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null, null);
            }
        }

        /// <summary>
        /// Serves a paged table of archived operations. options is a JSON array of table
        /// parameters, which are mapped into query parameters and sent to the agent, and the
        /// returned jobs are mapped into a DataTableResponse. response is declared outside the try
        /// block so the catch can serialize it.
        /// </summary>
        public SimpleResponse GetArchivedOperations(string options, bool includeVmWare, bool includeHyperV)
        {
            DataTableResponse response = new DataTableResponse();

            try
            {
                JsonSerializer serializer = new JsonSerializer();

                List<DataTablesParametersItem> dataTablesParameters = serializer.Deserialize<List<DataTablesParametersItem>>(options);

                ArchivedOperationsQueryParameters optionsObj = new ArchivedOperationsQueryParameters();
                ArchivedOperationsQueryParametersMapper.Map(ref optionsObj, dataTablesParameters);
                // Operation types 19 and 16 are excluded from every query, in addition to whatever
                // the mapped parameters contain.
                optionsObj.ExcludedOperationTypes.Add(19);
                optionsObj.ExcludedOperationTypes.Add(16);

                int totalRecords = 0;
                int totalFilteredRecords = 0;

                List<ArchivedJob> archivedJobs = new List<ArchivedJob>();
                ServiceReturn archivedJobsResult = null;

                HostType hostType = default(HostType);  //default value, don't filter on hosttype
                // When both flags are true or both are false, the default value is kept. When only
                // includeVmWare is true, HostType.HyperV is sent; when only includeHyperV is true,
                // HostType.VMWare is sent.
                if (!includeVmWare || !includeHyperV)
                {
                    if (includeVmWare)
                    {
                        hostType = HostType.HyperV;
                    }
                    else if (includeHyperV)
                    {
                        hostType = HostType.VMWare;
                    }
                }

                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // The equipment status filter comes from the cached landing page's ShowStatus,
                    // so this list follows the status chosen there.
                    archivedJobsResult = serviceProxy.GetArchivedOperations(Session.Instance.SessionToken, optionsObj, hostType, Utility.ConvertToEuqipmentInterfaceFilterType(cachedEqipmentLandingPage.ShowStatus.ToInterfaceTypeEnum()));
                    if (archivedJobsResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        // The jobs and both counts are read only on success; otherwise the list
                        // stays empty and the counts stay zero.
                        archivedJobs = ((ServiceReturn<ArchivedJobs>)archivedJobsResult).ReturnData.Jobs;
                        totalRecords = ((ServiceReturn<ArchivedJobs>)archivedJobsResult).ReturnData.TotalRecords;
                        totalFilteredRecords = ((ServiceReturn<ArchivedJobs>)archivedJobsResult).ReturnData.FilteredRecords;
                    }
                });

                if (archivedJobsResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // The agent's TotalRecords is replaced by the number of jobs returned, so ten
                    // returned jobs give a total of 10 while the filtered count keeps the agent's
                    // value. SEcho from the parsed options is passed back with the reply.
                    totalRecords = archivedJobs.Count();
                    response = DataTablesResponseMapper.MapArchivedOperationsList(archivedJobs.ToList(), totalRecords, totalFilteredRecords, optionsObj.SEcho, this.logProvider);

                }

                // A failure returns code 117 as a Warning with the serialized response, which is
                // still the empty one created at the start; exceptions return code 118 with
                // whatever response held at that point.
                if (archivedJobsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_117", archivedJobsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(response), this.logProvider, MethodInfo.GetCurrentMethod().Name, archivedJobsResult);
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(response));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_118", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(response));
            }
        }
    }
}
