/*
 * Exposes replication actions and views as authenticated Web API endpoints under api/Replication,
 * each delegating to the injected agent service. The action endpoints convert the posted briefs
 * into virtual machine identifiers through the mappers, call one agent service method, and turn
 * the outcome into MapSuccess or MapFail with a fixed alert code. Any exception is traced and
 * reported as a plain Fail with that same code. GetReplicationInfrastructureTree combines five
 * agent service queries into a node tree plus a per-host list of replicated machines, returned
 * together as one JSON string.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/Replication")]
    public class ReplicationController : BaseController
    {
        /// <summary>
        /// Carries out every replication operation these endpoints expose; the controller itself
        /// holds no state between requests.
        /// </summary>
        private readonly IAgentService agentService;
        private readonly IConfig config;

        public ReplicationController(IAgentService agentService, IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("SetupReplication")]
        public IHttpActionResult SetupReplication([FromBody]EnableReplicationBrief replication)
        {
            try
            {
                // Setup uses the host-aware VirtualMachineHostDei form, while Disable, Pause and
                // Continue map the same kind of input to VirtualMachineDei.
                var vmdeis = new List<Contracts.Data.Config.DatabaseMappings.VirtualMachineHostDei>();
                // A null body or a null VirtualMachineIdentifier makes this foreach throw, which
                // the catch below turns into the generic failure response.
                foreach (var vm in replication.VirtualMachineIdentifier)
                {
                    vmdeis.Add(
                        Mappers.VirtualMachineMapper.ToVirtualMachineHostDei(vm));
                }

                // The cast to CdpMaxFrequency does not check the integer, so a value outside the
                // enum is passed on unchanged as an undefined member.
                var result = agentService.SetupReplication(
                    vmdeis,
                    replication.ReplicationPoolId,
                    Mappers.ReplicationMapper.ToReplicationTargetHostSummary(replication),
                    (Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency)replication.CdpFrequency, replication.BackupSettingsReplicationTargetHostId);

                // Any non-Success result is handed to MapFail as is, so the client sees the
                // specific result code; only the catch path reports a plain Fail.
                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_UI_REPLICATION_001", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
                }

                return MapSuccess(string.Empty);
            }
            catch (Exception e)
            {
                // The exception is traced at Info level with an empty message, and the client
                // receives only the alert code.
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_UI_REPLICATION_001", Contracts.Data.Services.ServiceReturnResult.Fail,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("DisableReplication")]
        public IHttpActionResult DisableReplication([FromBody]DisableReplicationBrief replicationInfo)
        {
            try
            {
                var vmdeis = new List<Contracts.Data.Config.DatabaseMappings.VirtualMachineDei>();
                foreach (var vm in replicationInfo.Vms)
                {
                    vmdeis.Add(
                        Mappers.VirtualMachineMapper.ToVirtualMachineDei(vm));
                }

                // The flag is true only when the option equals EnforceSeed; every other option
                // value passes false.
                var result = agentService.DisableReplication(string.Empty, vmdeis, replicationInfo.DisableReplicationCdpOption == Contracts.Data.Replication.DisableReplicationCdpOption.EnforceSeed);

                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_UI_REPLICATION_002", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
                }

                return MapSuccess(string.Empty);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_UI_REPLICATION_002", Contracts.Data.Services.ServiceReturnResult.Fail,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("PauseReplication")]
        public IHttpActionResult PauseReplication([FromBody]List<VirtualMachineBrief> vms)
        {
            try
            {
                var vmdeis = new List<Contracts.Data.Config.DatabaseMappings.VirtualMachineDei>();
                foreach (var vm in vms)
                {
                    vmdeis.Add(
                        Mappers.VirtualMachineMapper.ToVirtualMachineDei(vm));
                }

                // Pausing and continuing share this service method; true here pauses, and
                // ContinueReplication passes false.
                var result = agentService.PauseReplication(string.Empty, vmdeis, true);

                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_UI_REPLICATION_003", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
                }

                return MapSuccess(string.Empty);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_UI_REPLICATION_003", Contracts.Data.Services.ServiceReturnResult.Fail,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("ContinueReplication")]
        public IHttpActionResult ContinueReplication([FromBody]List<VirtualMachineBrief> vms)
        {
            try
            {
                var vmdeis = new List<Contracts.Data.Config.DatabaseMappings.VirtualMachineDei>();
                foreach (var vm in vms)
                {
                    vmdeis.Add(
                        Mappers.VirtualMachineMapper.ToVirtualMachineDei(vm));
                }

                // Same call as PauseReplication with the flag set to false, so both endpoints
                // follow one service path.
                var result = agentService.PauseReplication(string.Empty, vmdeis, false);

                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_UI_REPLICATION_004", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
                }

                return MapSuccess(string.Empty);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_UI_REPLICATION_004", Contracts.Data.Services.ServiceReturnResult.Fail,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("GetBootStatusFromReplicationServer")]
        public IHttpActionResult GetBootStatusFromReplicationServer([FromBody]List<VirtualMachineBrief> vms)
        {
            try
            {
                var vmdeis = new List<Contracts.Data.Config.DatabaseMappings.VirtualMachineHostDei>();
                foreach (var vm in vms)
                {
                    vmdeis.Add(
                        Mappers.VirtualMachineMapper.ToVirtualMachineHostDei(vm));
                }

                // The result of this call is discarded, so the endpoint reports success whenever
                // no exception is thrown.
                agentService.GetReplicationVmsBootStatus(string.Empty, vmdeis);

                return MapSuccess(string.Empty);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_UI_REPLICATION_004", Contracts.Data.Services.ServiceReturnResult.Fail,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetReplicationInfrastructureTree")]
        public IHttpActionResult GetReplicationInfrastructureTree()
        {
            try
            {
                // Accumulators for the response: hosts with their machines, tree nodes, and flat
                // machine briefs used later to label host nodes.
                var hostSummaryList = new List<SummaryHostReplicationBrief>();
                var infrastructureNodeList = new List<InfrastructureNodeBrief>();
                var virtualMachineSummaryBriefList = new List<SummaryVirtualMachineReplicationBrief>();
                IEnumerable<InfrastructureSummary> completeInfrastructureSummaryList = new List<InfrastructureSummary>();
                IEnumerable<Vmb.SharedContracts.Data.Config.VirtualMachine> virtualMachineCompleteList = new List<Vmb.SharedContracts.Data.Config.VirtualMachine>();

                // These three root identifiers are the ParentId values for top-level nodes and are
                // passed to AddRoots at the end.
                var hyperVRoot = UiStrings.str_HyperV_Infrastructure_Id;
                var vmwareRoot = UiStrings.str_VmWare_Infrastructure_Id;
                var proxmoxRoot = UiStrings.str_Proxmox_Infrastructure_Id;

                // Placeholder only; it is replaced by the ConfigGetHostsBase result below before
                // anything reads it.
                var hostsServiceReturn = new ServiceReturn<IEnumerable<Vmb.SharedContracts.Data.Config.HostBase>>();

                // All five queries run before any processing, so a failure in any of them ends in
                // the catch block with code 405.
                var virtualMachineReplicationSummaryList = agentService.GetVirtualMachineReplicationSummaryWithUnconfigured();
                completeInfrastructureSummaryList = agentService.GetInfrastructureSummary();
                var hostClusterList = agentService.ConfigGetClustersByType(Vmb.SharedContracts.Data.HostManagement.ClusterType.StandaloneHost);
                // Only the out parameter is used; it supplies each machine's backup settings for
                // the paused state and target host below.
                agentService.GetRelicationVirtualMachineBackupSettings(string.Empty, out virtualMachineCompleteList);
                hostsServiceReturn = agentService.ConfigGetHostsBase();

                // First pass builds one host entry per distinct HostId, in first-seen order; for
                // machines on hosts A, B, A the list becomes A, B.
                foreach (var virtualMachineReplicationSummary in virtualMachineReplicationSummaryList)
                {
                    // All on an empty list is true, so the first machine always adds its host.
                    if (hostSummaryList.All(x => x.Id != virtualMachineReplicationSummary.HostId))
                    {
                        // The clusters were fetched by the StandaloneHost type, so hostCluster can
                        // be null here and is passed to MapHost as such.
                        var hostCluster = hostClusterList.FirstOrDefault(x => x.ID == virtualMachineReplicationSummary.ClusterId);
                        SummaryHostReplicationBrief hostToAdd = VirtualMachineSummaryMapper.MapHost(virtualMachineReplicationSummary, hostCluster);

                        // When the mapped host has no label, it borrows the label from any machine
                        // on the same host that has one.
                        if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                        {
                            var vmWithHostLabelInfo = virtualMachineReplicationSummaryList.FirstOrDefault(x => x.HostId == hostToAdd.Id && !string.IsNullOrEmpty(x.HostLabel));

                            if (vmWithHostLabelInfo != null)
                            {
                                hostToAdd.HostLabel = vmWithHostLabelInfo.HostLabel;
                            }
                        }

                        hostSummaryList.Add(hostToAdd);
                    }
                }

                // Second pass attaches each host's machines, sorted by machine name.
                foreach (var host in hostSummaryList)
                {
                    string targetHostId = host.Id;

                    foreach (var virtualMachine in virtualMachineReplicationSummaryList.Where(x => x.HostId == targetHostId).OrderBy(x => x.VirtualMachineName).ToList())
                    {
                        var vmBrief = VirtualMachineSummaryMapper.MapVirtualMachineReplciationSummary(virtualMachine);
                        // A machine matches backup data only when both its system id and its
                        // machine id agree.
                        var vmData = virtualMachineCompleteList.FirstOrDefault(w => w.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && w.ID == virtualMachine.VirtualMachineId);

                        if (vmData != null)
                        {
                            // ReplicationActive is nullable; when it is null, ReplicationPaused
                            // and the target host id keep whatever the mapper set. For example,
                            // ReplicationActive false gives ReplicationPaused true.
                            if (vmData.BackupSettings.ReplicationActive != null)
                            {
                                vmBrief.ReplicationPaused = !vmData.BackupSettings.ReplicationActive.Value;
                                vmBrief.BackupSettingsReplicationTargetHostId = vmData.BackupSettings.ReplicationTargetHostId;
                            }
                        }

                        host.VirtualMachines.Add(vmBrief);
                    }
                }

                if (virtualMachineReplicationSummaryList != null)
                {
                    // Nodes created for orphan machines are appended to this list, so the service
                    // result itself is left untouched.
                    var summaryInfrastructureList = completeInfrastructureSummaryList.ToList();  // Get a copy of the original list.
                    // An orphan is a machine whose ClusterId and HostId pair matches no
                    // infrastructure node. The list is computed once, before nodes are added, so
                    // several machines on the same missing host all appear here.
                    var orphanReplicationVirtualMachines = virtualMachineReplicationSummaryList.Where(x => !summaryInfrastructureList.Any(y => x.ClusterId == y.ClusterId && x.HostId == y.HostId)).ToList();

                    foreach (var orphan in orphanReplicationVirtualMachines)
                    {
                        // An orphan whose cluster is not among the queried clusters gets no node
                        // and is skipped.
                        var hostCluster = hostClusterList.FirstOrDefault(x => x.ID == orphan.ClusterId);

                        if (hostCluster != null)
                        {
                            // The host node takes the HostId as its Id. A Hyper-V host goes under
                            // the Hyper-V root and every other host type under the VMware root,
                            // unless the cluster branch below re-parents it.
                            var hostToAdd = new InfrastructureSummary()
                            {
                                Id = orphan.HostId,
                                ClusterId = orphan.ClusterId,
                                HostId = orphan.HostId,
                                Configured = true,
                                Label = orphan.HostLabel,
                                ParentId = orphan.HostType == Vmb.SharedContracts.Data.Config.HostType.HyperV ? hyperVRoot : vmwareRoot,
                                LastUpdated = DateTime.Now,
                                NodeType = NodeType.Host,
                                Platform = orphan.HostType,
                                Status = Contracts.Data.HostManagement.InfrastructureStatus.Protected
                            };

                            // For a non-standalone cluster the host is placed under that cluster's
                            // Datacenter node (Hyper-V) or Cluster node (other platforms) instead
                            // of the root.
                            if (hostCluster.ClusterType != Vmb.SharedContracts.Data.HostManagement.ClusterType.Standalone)
                            {
                                var clusterNodeToMapUnder = summaryInfrastructureList.FirstOrDefault(x => x.ClusterId == orphan.ClusterId && x.NodeType == (x.Platform == Vmb.SharedContracts.Data.Config.HostType.HyperV ? Contracts.Data.HostManagement.NodeType.Datacenter : Contracts.Data.HostManagement.NodeType.Cluster));

                                // The cluster node is created at most once per cluster. Because it
                                // is added to summaryInfrastructureList, the next orphan in the
                                // same cluster finds it through the lookup above and is parented
                                // to it.
                                if (clusterNodeToMapUnder == null)
                                {
                                    var clusterToAdd = new InfrastructureSummary()
                                    {
                                        Id = hostCluster.ID,
                                        ClusterId = hostCluster.ID,
                                        HostId = null,
                                        Configured = true,
                                        Label = hostCluster.ClusterName,
                                        ParentId = hostCluster.ClusterType == Vmb.SharedContracts.Data.HostManagement.ClusterType.HyperV ? hyperVRoot : vmwareRoot,
                                        LastUpdated = DateTime.Now,
                                        NodeType = hostCluster.ClusterType == Vmb.SharedContracts.Data.HostManagement.ClusterType.HyperV ? NodeType.Datacenter : NodeType.Cluster,
                                        Platform = hostCluster.ClusterType == Vmb.SharedContracts.Data.HostManagement.ClusterType.HyperV ? Vmb.SharedContracts.Data.Config.HostType.HyperV : Vmb.SharedContracts.Data.Config.HostType.VMware,
                                        Status = Contracts.Data.HostManagement.InfrastructureStatus.Protected
                                    };

                                    summaryInfrastructureList.Add(clusterToAdd);
                                    hostToAdd.ParentId = clusterToAdd.Id;
                                }
                                else
                                {
                                    hostToAdd.ParentId = clusterNodeToMapUnder.Id;
                                }
                            }

                            // This adds the host only if it has a cluster id and no node with the
                            // same cluster and host exists yet. With two orphan machines on host H
                            // in cluster C, the first adds H and the second finds it and skips.
                            if (!string.IsNullOrEmpty(hostToAdd.ClusterId) && !summaryInfrastructureList.Any(x => x.ClusterId == hostToAdd.ClusterId && x.HostId == hostToAdd.HostId))
                            {
                                summaryInfrastructureList.Add(hostToAdd);
                            }
                        }
                    }

                    // Flat briefs for every machine, used only to look up a host label for each
                    // host node.
                    virtualMachineSummaryBriefList.AddRange(virtualMachineReplicationSummaryList.Select(virtualMachineSummary =>
                    {
                        return Mappers.VirtualMachineSummaryMapper.MapVirtualMachineReplciationSummary(virtualMachineSummary);
                    }));

                    foreach (var summary in summaryInfrastructureList)
                    {
                        var nodeBrief = InfrastructureNodeMapper.Map(summary);

                        // Host node text comes from the first machine on that host and cluster,
                        // even if that machine's label is empty. Only when no machine matches is
                        // the host record from ConfigGetHostsBase used, and only if that call
                        // succeeded with data.
                        if (nodeBrief.nodeType == (int)NodeType.Host)
                        {
                            var vmIncluded = virtualMachineSummaryBriefList.FirstOrDefault(x => x.HostId == summary.HostId && x.ClusterId == summary.ClusterId);
                            if (vmIncluded != null)
                            {
                                nodeBrief.text = vmIncluded.HostLabel;
                            }
                            else if (hostsServiceReturn.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                            {
                                if (hostsServiceReturn.ReturnData != null)
                                {
                                    var hostObj = hostsServiceReturn.ReturnData.FirstOrDefault(h => h.ID == summary.HostId && h.ClusterId == summary.ClusterId);
                                    if (hostObj != null)
                                    {
                                        nodeBrief.text = hostObj.HostLabel;
                                    }
                                }
                            }

                        }

                        infrastructureNodeList.Add(nodeBrief);
                    }
                }

                // The roots are added after all other nodes so that the ParentId values set above
                // point at them.
                infrastructureNodeList = InfrastructureNodeMapper.AddRoots(infrastructureNodeList, hyperVRoot, vmwareRoot, proxmoxRoot, false);

                // Newtonsoft writes the pair as an object with Key (the tree nodes) and Value (the
                // hosts ordered by HostMapper.Sort).
                return MapSuccess(JsonConvert.SerializeObject(new KeyValuePair<List<InfrastructureNodeBrief>, List<SummaryHostReplicationBrief>>(infrastructureNodeList, HostMapper.Sort(hostSummaryList))));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                // The tree endpoint reports its own alert code instead of the replication action
                // codes.
                return MapFail("ALTERR_USERINTERFACESERVICE_405", Contracts.Data.Services.ServiceReturnResult.Fail,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("GetVirtualMachineReplicationSummary")]
        public IHttpActionResult GetVirtualMachineReplicationSummary([FromBody]VirtualMachineBrief vm)
        {
            try
            {
                // Looks up replication details for a single machine identified by the posted
                // brief.
                var serviceReturn = agentService.GetVirtualMachineReplicationInfo(string.Empty, VirtualMachineMapper.ToVirtualMachineDei(vm));

                // Only Success is mapped and returned as JSON; any other result is reported as a
                // plain Fail with code 454, not passed through.
                if (serviceReturn.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    SummaryVirtualMachineReplicationBrief vmBrief = Mappers.VirtualMachineSummaryMapper.MapVirtualMachineReplciationSummary(serviceReturn.ReturnData);
                    return MapSuccess(JsonConvert.SerializeObject(vmBrief));
                }
                else
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_454", Contracts.Data.Services.ServiceReturnResult.Fail,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
                }

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_454", Contracts.Data.Services.ServiceReturnResult.Fail,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

    }

}
