/*
 * Exposes HTTP endpoints under api/VirtualMachineSummary. They read virtual machine summaries from
 * the agent service and reshape them into host lists and infrastructure trees. Other endpoints
 * refresh one VM, delete a VM, read backup settings, handle the retention notification flag and
 * run a VMware check. Every action runs in a try/catch: on success it serializes its result to a
 * JSON string for MapSuccess, and on an exception it logs through Tracer.Info and returns MapFail
 * with a fixed error code. GetSummaryNodes and GetInfrastructureTree share the same host-grouping
 * steps. GetInfrastructureTreeV2 builds the tree from configuration data and the summary provider
 * instead. Both tree endpoints add the platform root nodes only after all other nodes are in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Every action in this controller carries the JsonWebToken attribute with token decoding
    /// enabled, and every action answers through the BaseController helpers MapSuccess and MapFail.
    /// </summary>
    [RoutePrefix("api/VirtualMachineSummary")]
    public class VirtualMachineSummaryController : BaseController
    {
        /// <summary>
        /// Supplies VM summaries, clusters, infrastructure nodes, licences and the config
        /// operations for every action except GetInfrastructureTreeV2.
        /// </summary>
        readonly IAgentService agentService;
        /// <summary>
        /// Used only by GetInfrastructureTreeV2, to open a config unit of work.
        /// </summary>
        private readonly IConfig config;
        /// <summary>
        /// Used only by GetInfrastructureTreeV2, for unconfigured hosts and for infrastructure
        /// nodes.
        /// </summary>
        private readonly IVirtualMachineSummaryProvider virtualMachineSummaryProvider;

        public VirtualMachineSummaryController(
            IAgentService agentService,
            IConfig config,
            IVirtualMachineSummaryProvider virtualMachineSummaryProvider)
        {
            this.agentService = agentService;
            this.config = config;
            this.virtualMachineSummaryProvider = virtualMachineSummaryProvider;
        }

        /// <summary>
        /// Returns the hosts that have VMs, each with its VMs. A null or empty hostId selects every
        /// VM; otherwise only the summaries for that host are used.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpGet]
        [Route("GetSummaryNodes/{hostId?}")]
        [ResponseType(typeof(List<SummaryHostBrief>))]
        public IHttpActionResult GetSummaryNodes(string hostId = null)
        {
            try
            {
                var hostsList = new List<SummaryHostBrief>();
                IEnumerable<Vmb.SharedContracts.Data.HostManagement.HostCluster> clustersList = new List<Vmb.SharedContracts.Data.HostManagement.HostCluster>();
                IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> listVm = new List<Contracts.Data.HostManagement.VirtualMachineSummary>();

                if (string.IsNullOrEmpty(hostId))
                {
                    listVm = agentService.GetVirtualMachineSummary();
                }
                else
                {
                    listVm = agentService.GetVirtualMachineSummaryByHostId(hostId);
                }

                clustersList = agentService.ConfigGetClustersByType(Vmb.SharedContracts.Data.HostManagement.ClusterType.VirtualMachines);

                // Builds one host entry per distinct HostId, in the order of each host's first VM
                // in listVm. For example, VMs on hosts A, B, A give the hosts A and B.
                foreach (var virtualMachineSummary in listVm)
                {
                    if (hostsList.All(x => x.Id != virtualMachineSummary.HostId))
                    {
                        // FirstOrDefault gives null when no VirtualMachines-type cluster has the
                        // VM's ClusterId, and MapHost then receives that null.
                        var clusterSummary = clustersList.FirstOrDefault(x => x.ID == virtualMachineSummary.ClusterId);
                        var hostToAdd = VirtualMachineSummaryMapper.MapHost(virtualMachineSummary, clusterSummary);
                        // The host entry is mapped from whichever VM came first. If that VM
                        // carries no host label, the label is taken from any other VM on the same
                        // host that has one. If no VM has a label, it stays empty.
                        if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                        {
                            var vmHost = listVm.FirstOrDefault(x => x.HostId == hostToAdd.Id && !string.IsNullOrEmpty(x.HostLabel));
                            if (vmHost != null)
                            {
                                hostToAdd.HostLabel = vmHost.HostLabel;
                            }
                        }

                        hostsList.Add(hostToAdd);
                    }
                }

                foreach (var host in hostsList)
                {
                    var targetHostId = host.Id;
                    // Each host's VMs are attached sorted by VirtualMachineName. targetHostId
                    // holds the current host's Id for the filter.
                    foreach (var vm in listVm.Where(x => x.HostId == targetHostId).OrderBy(x => x.VirtualMachineName).ToList())
                    {
                        host.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(vm));
                    }
                }

                // HostMapper.Sort sets the order of the hosts in the response.
                return MapSuccess(JsonConvert.SerializeObject(HostMapper.Sort(hostsList)));
            }
            catch (Exception ex)
            {
                // The exception is logged with an empty message. The caller gets only error code
                // 093.
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_093", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Returns a pair. The key is the flat list of tree nodes and the value is the sorted host
        /// list. plotVirtualMachines adds VM nodes under their hosts. configuredOnly limits the
        /// orphan hosts and the plotted VMs to VMs with a non-empty VirtualMachineId.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpGet]
        [Route("GetInfrastructureTree/{plotVirtualMachines}/{configuredOnly}")]
        [ResponseType(typeof(KeyValuePair<List<InfrastructureNodeBrief>, List<SummaryHostBrief>>))]
        public IHttpActionResult GetInfrastructureTree(bool plotVirtualMachines, bool configuredOnly)
        {
            try
            {
                var hostsList = new List<SummaryHostBrief>();

                var vms = new List<SummaryVirtualMachineBrief>();

                // These three ids become the ParentId of hosts and clusters created below.
                // AddRoots receives the same ids at the end.
                var hyperVInfrastructureId = UiStrings.str_HyperV_Infrastructure_Id;
                var vmWareInfrastructureId = UiStrings.str_VmWare_Infrastructure_Id;
                var proxmoxInfrastructureId = UiStrings.str_Proxmox_Infrastructure_Id;

                // All VMs are always read here; this route has no host filter.
                var listVm = agentService.GetVirtualMachineSummary();

                // This collection is extended in place below with host and cluster nodes built
                // from VM data. Later lookups in the same request therefore see those added nodes.
                var summaryInfrastructure = agentService.GetInfrastructureSummary();
                var clustersList = agentService.ConfigGetClustersByType(Vmb.SharedContracts.Data.HostManagement.ClusterType.VirtualMachines);

                // The same grouping and label fill-in as in GetSummaryNodes.
                foreach (var virtualMachineSummary in listVm)
                {
                    if (hostsList.All(x => x.Id != virtualMachineSummary.HostId))
                    {
                        var clusterSummary = clustersList.FirstOrDefault(x => x.ID == virtualMachineSummary.ClusterId);
                        var hostToAdd = VirtualMachineSummaryMapper.MapHost(virtualMachineSummary, clusterSummary);
                        if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                        {
                            var vmHost = listVm.FirstOrDefault(x => x.HostId == hostToAdd.Id && !string.IsNullOrEmpty(x.HostLabel));
                            if (vmHost != null)
                            {
                                hostToAdd.HostLabel = vmHost.HostLabel;
                            }
                        }

                        hostsList.Add(hostToAdd);
                    }
                }

                foreach (var host in hostsList)
                {
                    var targetHostId = host.Id;
                    foreach (var vm in listVm.Where(x => x.HostId == targetHostId).OrderBy(x => x.VirtualMachineName).ToList())
                    {
                        host.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(vm));
                    }
                }

                // Orphans are VMs whose ClusterId and HostId pair matches no infrastructure node.
                // ToList fixes this set before the loop adds nodes. Without it, Any would run
                // against the collection that is growing. Two VMs on the same orphan host both
                // appear here.
                foreach (var orphan in listVm.Where(x => !summaryInfrastructure.Any(y => x.ClusterId == y.ClusterId && x.HostId == y.HostId)).ToList())
                {
                    // With configuredOnly set, orphans with an empty VirtualMachineId are skipped.
                    if (!configuredOnly || !string.IsNullOrEmpty(orphan.VirtualMachineId))
                    {
                        var clusterSummary = clustersList.FirstOrDefault(x => x.ID == orphan.ClusterId);
                        // An orphan whose ClusterId matches no VirtualMachines-type cluster gets
                        // no node at all.
                        if (clusterSummary != null)
                        {
                            // The new host node uses the HostId as its Id. Its parent starts as a
                            // platform root: HyperV goes to the Hyper-V root, VMware to the VMware
                            // root, and any other HostType to the Proxmox root.
                            var host = new Contracts.Data.HostManagement.InfrastructureSummary
                            {
                                Id = orphan.HostId,
                                ClusterId = orphan.ClusterId,
                                HostId = orphan.HostId,
                                Configured = true,
                                Label = orphan.HostLabel,
                                ParentId = orphan.HostType == Vmb.SharedContracts.Data.Config.HostType.HyperV ? hyperVInfrastructureId
                                         : orphan.HostType == Vmb.SharedContracts.Data.Config.HostType.VMware ? vmWareInfrastructureId
                                         : proxmoxInfrastructureId,
                                LastUpdated = DateTime.Now,
                                NodeType = Contracts.Data.HostManagement.NodeType.Host,
                                Platform = orphan.HostType,
                                Status = Contracts.Data.HostManagement.InfrastructureStatus.Online
                            };

                            // For a Manual cluster the host stays directly under its platform
                            // root. For other clusters, the parent is the node for that cluster.
                            // For HyperV and Proxmox that node has NodeType Cluster; for other
                            // platforms it has NodeType Infrastructure.
                            if (clusterSummary.ClusterType != ClusterType.Manual)
                            {
                                var cluster = summaryInfrastructure.FirstOrDefault(x =>
                                    x.ClusterId == orphan.ClusterId && x.NodeType ==
                                    (x.Platform == Vmb.SharedContracts.Data.Config.HostType.HyperV || x.Platform == Vmb.SharedContracts.Data.Config.HostType.Proxmox ? Contracts.Data.HostManagement.NodeType.Cluster : Contracts.Data.HostManagement.NodeType.Infrastructure));

                                // When no such node exists, one is built from the cluster config.
                                // A VmWare cluster gets NodeType Infrastructure and every other
                                // type gets Cluster. Adding it means later orphans in the same
                                // cluster find it at the lookup above and do not create a second
                                // one.
                                if (cluster == null)
                                {
                                    var newCluster = new Contracts.Data.HostManagement.InfrastructureSummary
                                    {
                                        Id = clusterSummary.ID,
                                        ClusterId = clusterSummary.ID,
                                        HostId = null,
                                        Configured = true,
                                        Label = clusterSummary.ClusterName,
                                        ParentId = clusterSummary.ClusterType == ClusterType.HyperV ? hyperVInfrastructureId
                                            : clusterSummary.ClusterType == ClusterType.VmWare ? vmWareInfrastructureId
                                            : proxmoxInfrastructureId,
                                        LastUpdated = DateTime.Now,
                                        NodeType = clusterSummary.ClusterType != ClusterType.VmWare
                                            ? Contracts.Data.HostManagement.NodeType.Cluster
                                            : Contracts.Data.HostManagement.NodeType.Infrastructure,
                                        Platform = clusterSummary.ClusterType == ClusterType.HyperV ? Vmb.SharedContracts.Data.Config.HostType.HyperV
                                            : clusterSummary.ClusterType == ClusterType.VmWare ? Vmb.SharedContracts.Data.Config.HostType.VMware
                                            : Vmb.SharedContracts.Data.Config.HostType.Proxmox,
                                        Status = Contracts.Data.HostManagement.InfrastructureStatus.Online
                                    };

                                    summaryInfrastructure.Add(newCluster);
                                    host.ParentId = newCluster.Id;
                                }
                                else
                                {
                                    host.ParentId = cluster.Id;
                                }
                            }

                            // This check stops a second VM on the same orphan host from adding a
                            // duplicate host node. A host with an empty ClusterId is never added.
                            if (!string.IsNullOrEmpty(host.ClusterId) && !summaryInfrastructure.Any(x => x.ClusterId == host.ClusterId && x.HostId == host.HostId))
                            {
                                summaryInfrastructure.Add(host);
                            }
                        }
                    }
                }

                // The flat VM list holds every VM, whatever the value of configuredOnly; that
                // filter is applied per child below.
                vms.AddRange(listVm.Select(virtualMachineSummary =>
                    VirtualMachineSummaryMapper.MapVirtualMachine(virtualMachineSummary)));

                var infrastructureList = new List<InfrastructureNodeBrief>();
                // Each node goes into the output list, followed right away by its plotted VMs.
                // This includes the nodes added above.
                foreach (var summary in summaryInfrastructure)
                {
                    var node = InfrastructureNodeMapper.Map(summary);

                    // A host node's text is replaced by the HostLabel of the first VM with the
                    // same HostId and ClusterId, when there is one.
                    if (node.nodeType == (int)Contracts.Data.HostManagement.NodeType.Host)
                    {
                        var vm = vms.FirstOrDefault(x => x.HostId == summary.HostId && x.ClusterId == summary.ClusterId);
                        if (vm != null)
                        {
                            node.text = vm.HostLabel;
                        }
                    }

                    infrastructureList.Add(node);

                    if (plotVirtualMachines)
                    {
                        foreach (var child in vms.Where(x => x.HostId == summary.HostId && x.ClusterId == summary.ClusterId).ToList())
                        {
                            if (!configuredOnly || !string.IsNullOrEmpty(child.VirtualMachineId))
                            {
                                var parentId = string.Empty;
                                // Looks up the configured host node for this VM, matching
                                // ClusterId and HostId without regard to case. When no node is
                                // found, parentId stays empty.
                                var hostOfVmInfrastructure = summaryInfrastructure.FirstOrDefault(x => x.NodeType == Contracts.Data.HostManagement.NodeType.Host && x.Configured && x.ClusterId.Equals(child.ClusterId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(x.HostId) && x.HostId.Equals(child.HostId, StringComparison.OrdinalIgnoreCase));

                                // A VMware guest goes under its host node by default. When
                                // hostsList also holds a host entry with the VM's HostId and
                                // ClusterId, and that host's parent node is a Cluster, the guest
                                // is moved up under the cluster.
                                if (hostOfVmInfrastructure != null
                                    && hostOfVmInfrastructure.Platform ==
                                    Vmb.SharedContracts.Data.Config.HostType.VMware
                                )
                                {
                                    // add the guest to the HostId

                                    parentId = hostOfVmInfrastructure.Id;

                                    var linuxHyperVp = hostsList.FirstOrDefault(x => x.Id == child.HostId && x.ClusterId == child.ClusterId);

                                    if (linuxHyperVp != null)
                                    {
                                        // it's a host for guests add it to the cluster

                                        var cluster = summaryInfrastructure.FirstOrDefault(x => x.Id.Equals(hostOfVmInfrastructure.ParentId, StringComparison.OrdinalIgnoreCase));
                                        if (cluster != null && cluster.NodeType == Contracts.Data.HostManagement.NodeType.Cluster)
                                                parentId = cluster.Id;
                                    }
                                }
                                else if (hostOfVmInfrastructure != null)
                                {
                                    // For non-VMware platforms the guest always sits under its
                                    // host node.
                                    parentId = hostOfVmInfrastructure.Id;
                                }

                                // The VM node takes its platform from the infrastructure node
                                // being walked, cast to int.
                                infrastructureList.Add(InfrastructureNodeMapper.Map(child, parentId, (int)summary.Platform));
                            }
                        }

                    }
                }

                // Roots are added only once every host, cluster and VM node is in the list.
                infrastructureList = InfrastructureNodeMapper.AddRoots(infrastructureList, hyperVInfrastructureId, vmWareInfrastructureId, proxmoxInfrastructureId, false);



                return MapSuccess(JsonConvert.SerializeObject(new KeyValuePair<List<InfrastructureNodeBrief>, List<SummaryHostBrief>>(infrastructureList, HostMapper.Sort(hostsList))));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                // Error code 405 is shared with GetInfrastructureTreeV2.
                return MapFail("ALTERR_USERINTERFACESERVICE_405", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error, "");
            }
        }


        /// <summary>
        /// Same response shape as GetInfrastructureTree, built from configured summary settings and
        /// provider data. No orphan host or cluster nodes are created here.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpGet]
        [Route("GetInfrastructureTreeV2/{plotVirtualMachines}/{configuredOnly}")]
        [ResponseType(typeof(KeyValuePair<List<InfrastructureNodeBrief>, List<SummaryHostBrief>>))]
        public IHttpActionResult GetInfrastructureTreeV2(bool plotVirtualMachines, bool configuredOnly)
        {
            try
            {
                Dictionary<string, SummaryHostBaseBrief> hostList;
                // The unit of work is disposed as soon as the settings are read. The dictionary
                // key is ClusterId followed directly by HostId. For example, cluster "c1" and host
                // "h2" give the key "c1h2".
                using (var unitOfWork = config.GetConfigUow(true))
                {
                    hostList = unitOfWork.VirtualMachines.GetConfiguredSummarySettings();
                }

                if (!configuredOnly) // if all required: add not configured hosts
                {
                    // The provider receives the same dictionary instance. Any entries it adds
                    // therefore show up in hostListLst below.
                    this.virtualMachineSummaryProvider.GetUnconfigured(hostList);
                }

                // This list is taken once both sources are merged. It serves the VMware lookup and
                // becomes the response value.
                var hostListLst = hostList.Values.ToList();

                var infrastructureList = new List<InfrastructureNodeBrief>();

                // Infrastructure nodes come straight from the provider, with no added nodes.
                var summaryInfrastructure = this.virtualMachineSummaryProvider.GetInfrastructure();
                foreach (var item in summaryInfrastructure)
                {
                    var node = InfrastructureNodeMapper.Map(item);

                    SummaryHostBaseBrief target = null;
                    // A node with a null HostId, such as a cluster or a root, never gets a target.
                    // No VMs are plotted under such nodes.
                    if (item.HostId != null && hostList.ContainsKey($"{item.ClusterId}{item.HostId}"))
                    {
                        target = hostList[$"{item.ClusterId}{item.HostId}"];
                    }

                    // A host node takes the host label of its first VM. A host with no VMs keeps
                    // the text set by the mapper.
                    if (node.nodeType == (int)Contracts.Data.HostManagement.NodeType.Host && target != null && target.VirtualMachines.Count > 0)
                    {
                        node.text = target.VirtualMachines[0].HostLabel;
                    }

                    infrastructureList.Add(node);

                    if (plotVirtualMachines && target != null)
                    {
                        foreach (var child in target.VirtualMachines)
                        {
                            if (!configuredOnly || !string.IsNullOrEmpty(child.VirtualMachineId))
                            {
                                var parentId = string.Empty;

                                if (target != null
                                    && target.HostType ==
                                    Vmb.SharedContracts.Data.Config.HostType.VMware
                                )
                                {
                                    // add the guest to the HostId

                                    parentId = item.Id;

                                    // VMware guests use the same rule as in GetInfrastructureTree.
                                    // Here the host must appear in the merged host list, and the
                                    // parent comes from the current node's ParentId.
                                    var linuxHyperVp = hostListLst.FirstOrDefault(x => x.Id == child.HostId && x.ClusterId == child.ClusterId);

                                    if (linuxHyperVp != null)
                                    {
                                        // it's a host for guests add it to the cluster
                                        var cluster = summaryInfrastructure.FirstOrDefault(x => x.Id.Equals(item.ParentId, StringComparison.OrdinalIgnoreCase));
                                        // As in GetInfrastructureTree, a VMware guest whose host
                                        // sits under a Cluster node is attached to that cluster.
                                        if (cluster != null && cluster.NodeType == Contracts.Data.HostManagement.NodeType.Cluster)
                                            parentId = cluster.Id;
                                    }
                                }
                                else if (target != null)
                                {
                                    // A non-VMware guest sits under the current host node.
                                    parentId = item.Id;
                                }

                                // Unlike GetInfrastructureTree, the platform here comes from the
                                // host settings' HostType, not from the infrastructure node.
                                infrastructureList.Add(InfrastructureNodeMapper.Map(child, parentId, (int)target.HostType));
                            }
                        }
                    }
                }

                // adding root nodes or infrastructure after all trees are populated
                var hyperVInfrastructureId = UiStrings.str_HyperV_Infrastructure_Id;
                var vmWareInfrastructureId = UiStrings.str_VmWare_Infrastructure_Id;
                var proxmoxInfrastructureId = UiStrings.str_Proxmox_Infrastructure_Id;
                // Roots are added after the walk, with the same arguments as in
                // GetInfrastructureTree.
                infrastructureList = InfrastructureNodeMapper.AddRoots(infrastructureList, hyperVInfrastructureId,
                    vmWareInfrastructureId, proxmoxInfrastructureId, false);

                // The host list is returned in dictionary value order, without the HostMapper.Sort
                // step that GetInfrastructureTree applies.
                return MapSuccess(JsonConvert.SerializeObject(new KeyValuePair<List<InfrastructureNodeBrief>,
                    List<SummaryHostBaseBrief>>(infrastructureList, hostListLst)));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_405", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Looks up one VM by cluster id and system id, wrapped in a single-element identifier
        /// list.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpGet]
        [Route("GetVmSummaryUpdate/{clusterId}/{virtualMachineSystemId}")]
        [ResponseType(typeof(SummaryVirtualMachineBrief))]
        public IHttpActionResult GetVmSummaryUpdate(string clusterId, string virtualMachineSystemId)
        {
            try
            {
                // Only the first summary returned is used. Extra matches are dropped.
                var virtualMachineSummary = agentService.GetVirtualMachineSummary(new List<Vmb.SharedContracts.Data.Config.ClusterVmIdentifier>
                {
                    new Vmb.SharedContracts.Data.Config.ClusterVmIdentifier()
                    {
                        ClusterId = clusterId,
                        VirtualMachineSystemId = virtualMachineSystemId
                    }
                }).ToList().FirstOrDefault();

                SummaryVirtualMachineBrief summaryVirtual;
                // When nothing matches, an empty SummaryVirtualMachineBrief is returned as a
                // success rather than a failure.
                if (virtualMachineSummary != null)
                {
                    summaryVirtual = VirtualMachineSummaryMapper.MapVirtualMachine(virtualMachineSummary);
                }
                else
                {
                    summaryVirtual = new SummaryVirtualMachineBrief();
                }


                return MapSuccess(JsonConvert.SerializeObject(summaryVirtual));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                // The failure payload is also a serialized empty brief. Callers get the same shape
                // whether the call succeeds or fails.
                return MapFail("ALTERR_USERINTERFACESERVICE_097", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
                ErrorMessageSeverity.Error, JsonConvert.SerializeObject(new SummaryVirtualMachineBrief()));
            }
        }

        /// <summary>
        /// Deletes one VM, identified by cluster id and system id, through the agent service config
        /// call, on an HTTP GET route. The response carries the service's deleted flag.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpGet]
        [Route("DeleteVirtualMachine/{clusterId}/{virtualMachineSystemId}")]
        [ResponseType(typeof(bool))]
        public IHttpActionResult DeleteVirtualMachine(string clusterId, string virtualMachineSystemId)
        {
            try
            {
                ServiceReturn ret = null;
                var deleted = false;
                // The first argument is passed as an empty string, as in the other config calls in
                // this controller. The outcome comes back through ret and the out flag.
                ret = agentService.ConfigDeleteVirtualMachine(string.Empty, new List<Vmb.SharedContracts.Data.Config.ClusterVmIdentifier>
                {
                    new Vmb.SharedContracts.Data.Config.ClusterVmIdentifier { ClusterId = clusterId, VirtualMachineSystemId = virtualMachineSystemId}
                }, out deleted);


                // The deleted flag is returned only when the service reports OK.
                if (ret.ReturnResult == ServiceReturnResult.OK)
                {
                    return MapSuccess(JsonConvert.SerializeObject(deleted));
                }

                // Any other result is passed back with code 098. The payload is the serialized
                // string form of false: false.ToString() gives "False", which serializes to the
                // JSON string "\"False\"". Exceptions use code 099 instead.
                return MapFail("ALTERR_USERINTERFACESERVICE_098", ret.ReturnResult, ErrorDisplayType.PageAlert,
                ErrorMessageSeverity.Error, JsonConvert.SerializeObject(false.ToString()));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_099", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// POST endpoint that maps each requested cluster/VM identifier pair to backup settings.
        /// The list order is the order the service returns the summaries.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpPost]
        [Route("GetVmBackupSettings")]
        [ResponseType(typeof(List<BackupSettingsBrief>))]
        public IHttpActionResult GetVmBackupSettings(List<ClusterVmIdentifierBrief> clusterVmIdentifiers)
        {
            try
            {
                IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> vmSummary = new List<Contracts.Data.HostManagement.VirtualMachineSummary>();
                var vmsBackupSettingsList = new List<BackupSettingsBrief>();

                var vmIdentifierList = new List<Vmb.SharedContracts.Data.Config.ClusterVmIdentifier>();

                // A null request body leaves the identifier list empty. The service is then called
                // with an empty list.
                if (clusterVmIdentifiers != null)
                {
                    vmIdentifierList = HostMapper.Map(clusterVmIdentifiers);
                }

                vmSummary = agentService.GetVirtualMachineSummary(vmIdentifierList);

                // The method group maps every returned summary to one BackupSettingsBrief.
                vmsBackupSettingsList.AddRange(vmSummary.Select(VirtualMachineSummaryMapper.MapVmBackupSettings));

                return MapSuccess(JsonConvert.SerializeObject(vmsBackupSettingsList));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_111", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Sets the retention notification flag to false through the agent service. The action
        /// reports success with an empty payload whatever ServiceReturn comes back; only an
        /// exception yields code 114.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpGet]
        [Route("SetRetentionNotificationSeen")]
        [ResponseType(typeof(SimpleResponse))]
        public IHttpActionResult SetRetentionNotificationSeen()
        {
            try
            {
                var notificationExists = false;
                var _ret = agentService.RetentionNotificationFlag(string.Empty, false, out notificationExists);

                return MapSuccess(string.Empty);

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_114", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error, JsonConvert.SerializeObject(false));
            }
        }

        /// <summary>
        /// Returns the retention day count when some VM still uses the default, or -1. The offsite
        /// flag picks secondary retention instead of primary retention.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpGet]
        [Route("HasDefaultRetentionDays/{offsite}")]
        [ResponseType(typeof(int))]
        public IHttpActionResult HasDefaultRetentionDays(bool offsite)
        {
            try
            {

                ServiceReturn ret = null;
                var result = false;
                // -1 is the answer when no VM matches, when no VMs exist or when the config call
                // fails.
                var days = -1;

                // The && below skips Any when the call did not return OK.
                ret = agentService.ConfigGetVirtualMachines(string.Empty, out var virtualMachines);
                var licenses = agentService.GetLicenses(false);

                if (ret.ReturnResult == ServiceReturnResult.OK && virtualMachines.Any())
                {

                    // The default starts at 14 days. It drops to 0 when there are no licences, or
                    // when every licence is neither Enterprise nor an expired Trial. For example,
                    // [Standard] gives 0, [Trial still valid] gives 0, [Enterprise] gives 14 and
                    // [Trial expired] gives 14.
                    var retentionDays = 14;

                    if (licenses == null || !licenses.Any())
                    {
                        retentionDays = 0;
                    }

                    else if (licenses.All(a => a.Edition != Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.Enterprise
                                        && !(a.Edition == Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.Trial && a.ExpiryDate < DateTime.UtcNow)))
                    {
                        retentionDays = 0;
                    }




                    // The first VM whose chosen retention value equals the default sets days, and
                    // the scan stops there. Each VM must have BackupSettings; a null value throws
                    // and ends in code 116.
                    foreach (var vm in virtualMachines)
                    {
                        if (offsite)
                        {
                            if (vm.BackupSettings.SecondaryRetentionDays == retentionDays)
                            {
                                days = retentionDays;
                                break;
                            }
                        }
                        else
                        {
                            if (vm.BackupSettings.RetentionDays == retentionDays)
                            {
                                days = retentionDays;
                                break;
                            }
                        }
                    }

                    // This call sets the notification flag to true and reassigns ret. The check
                    // below therefore tests this call when VMs exist, and the config call
                    // otherwise.
                    ret = agentService.RetentionNotificationFlag(string.Empty, true, out result);

                }

                if (ret.ReturnResult != ServiceReturnResult.OK)
                    return MapFail("ALTERR_USERINTERFACESERVICE_115", ret.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "");

                // A true result from the flag call forces -1. For example, days of 14 with result
                // true still returns -1.
                return MapSuccess(result ? JsonConvert.SerializeObject(-1) : JsonConvert.SerializeObject(days));

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_116", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error, JsonConvert.SerializeObject(false));
            }
        }

              

        /// <summary>
        /// Asks the agent service whether a VMware TLS issue is present and returns the flag as
        /// JSON. It shares error codes 115 and 116 with HasDefaultRetentionDays.
        /// </summary>
        [JsonWebToken(shouldDecodeToken: true)]
        [HttpGet]
        [Route("CheckVmWareIssue")]
        [ResponseType(typeof(bool))]
        public IHttpActionResult CheckVmWareIssue()
        {
            try
            {

                var tlsIssue = false;
                            
                var ret = agentService.CheckVmWareIssue(out tlsIssue);

                // A non-OK ServiceReturn is passed through with code 115, and tlsIssue is not
                // returned.
                if (ret.ReturnResult != ServiceReturnResult.OK)
                    return MapFail("ALTERR_USERINTERFACESERVICE_115", ret.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "");

                return MapSuccess(JsonConvert.SerializeObject(tlsIssue));

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_116", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
            ErrorMessageSeverity.Error, JsonConvert.SerializeObject(false));
            }
        }
    }
}
