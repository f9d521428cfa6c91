using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.ExceptionHandling;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Lannoto.Resources.Strings;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Retrieves a simple, customised infrastructure and host summary.
        /// </summary>
        /// <param name="plotVirtualMachines">Should virtual machines be included in the infrastructure nodes?</param>
        /// <param name="configuredOnly">Specifies whether to collect only configured virtual machines.</param>
        /// <returns>Simple response containing serialised infrastructure and host summary</returns>
        public SimpleResponse GetInfrastructureTree(bool plotVirtualMachines,bool configuredOnly)
        {
            List<SummaryHostBrief> hosts = new List<SummaryHostBrief>();
            List<InfrastructureNodeBrief> infrastructures = new List<InfrastructureNodeBrief>();
            List<SummaryVirtualMachineBrief> children = new List<SummaryVirtualMachineBrief>();

            try
            {
                List<HostCluster> clusters = new List<HostCluster>();
                List<VirtualMachine> configuredVirtualMachines = new List<VirtualMachine>();
                List<VirtualMachineSummary> summaryVirtualMachines = new List<VirtualMachineSummary>();
                List<InfrastructureSummary> summaryInfrastructure = new List<InfrastructureSummary>();
                string infrastructureIdHyperv = UiStrings.str_HyperV_Infrastructure_Id;
                string infrastructureIdVmware = UiStrings.str_VmWare_Infrastructure_Id;
                AgentServiceReturn summaryResult = new AgentServiceReturn();
                AgentServiceReturn infrastructureResult = new AgentServiceReturn();
                AgentServiceReturn clusterResult = new AgentServiceReturn();

                //get data from agent
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // All three agent calls run inside a single connection. A result not
                        // assigned stays as a fresh AgentServiceReturn, and its default
                        // ReturnResult decides the checks below.
                        clusterResult = serviceProxy.GetDiscoveredClusterCollection(out clusters);

                        summaryResult = serviceProxy.GetVirtualMachineSummaryCollection(Session.Instance.SessionToken, out summaryVirtualMachines);
                        infrastructureResult = serviceProxy.GetInfrastructureSummaryCollection(Session.Instance.SessionToken, false, out summaryInfrastructure);
                    });

                //transform the data for the UI
                if (clusterResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    foreach (VirtualMachineSummary virtualMachineSummary in summaryVirtualMachines)
                    {
                        // Each host appears once, keyed by HostId. The first VM summary seen for a
                        // host decides its cluster mapping.
                        if (hosts.All(host => host.Id != virtualMachineSummary.HostId))
                        {
                            var cluster = clusters.FirstOrDefault(c => c.ID == virtualMachineSummary.ClusterId);
                            SummaryHostBrief hostToAdd = VirtualMachineSummaryMapper.MapHost(virtualMachineSummary, cluster);

                            // When the mapper leaves the label empty, it is filled from the first
                            // VM on that host, which may still be empty.
                            if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                            {
                                //attempt to map a summary from a VM
                                var vm = summaryVirtualMachines.FirstOrDefault(v => v.HostId == hostToAdd.Id);
                                if (vm != null)
                                    hostToAdd.HostLabel = vm.HostLabel;
                            }

                            hosts.Add(hostToAdd);
                        }
                    }

                    //add virtual machines to hosts
                    foreach (SummaryHostBrief summaryHostBrief in hosts)
                    {
                        string targetHostId = summaryHostBrief.Id;

                        //get our vms
                        List<VirtualMachineSummary> hostVirtualMachines = summaryVirtualMachines
                            .Where(cvm => cvm.HostId == targetHostId)
                            .OrderBy(cvm => cvm.Label).ToList();

                        // VMs are added in label order because of the OrderBy above.
                        foreach (VirtualMachineSummary hostVirtualMachine in hostVirtualMachines)
                        {
                            SummaryVirtualMachineBrief virtualMachineBrief = VirtualMachineSummaryMapper.MapVirtualMachine(hostVirtualMachine,logProvider);
                            summaryHostBrief.VirtualMachines.Add(virtualMachineBrief);
                        }

                        //update host vm flags
                        summaryHostBrief.HasLocalConfigured = summaryHostBrief.VirtualMachines.Any(s => s.LannotoInfo.Contains(UiStrings.str_Local));
                        // The flags use substring matches on LannotoInfo. Any VM whose info
                        // contains the Local or Offsite string sets the flag.
                        summaryHostBrief.HasOffsiteConfigured = summaryHostBrief.VirtualMachines.Any(s => s.LannotoInfo.Contains(UiStrings.str_Offsite));
                    }
                }

                // The infrastructure nodes and children are built only when all three agent calls
                // succeeded. The hosts list above needs only the cluster call to succeed.
                if (clusterResult.ReturnResult == AgentServiceReturnResult.Success &&
                    summaryResult.ReturnResult == AgentServiceReturnResult.Success &&
                    infrastructureResult.ReturnResult==AgentServiceReturnResult.Success)
                {
                    //group summary infrastructure items
                    List<InfrastructureSummary> summaryInfrastructureList = summaryInfrastructure.ToList();

                    // Process Orphaned VMs - EDGE CASE SCENARIO ONLY 
                    // These WILL NOT have Agent Summary ID's
                    var unSummariedVms = summaryVirtualMachines.Where(x => string.IsNullOrEmpty(x.Id)).ToList();
                    // Orphans are the summaries with an empty Id. Only these can yield ghost host
                    // or ghost cluster nodes.
                    foreach (VirtualMachineSummary orphan in unSummariedVms)
                    {
                        // With configuredOnly set, orphans with no VirtualMachineId are skipped.
                        // Otherwise every orphan is considered.
                        if (!configuredOnly || !string.IsNullOrEmpty(orphan.VirtualMachineId))
                        {
                            HostCluster newCluster = clusters.FirstOrDefault(x => x.ID == orphan.ClusterId);
                            // Orphans whose cluster is absent from the discovered clusters get no
                            // ghost host node at all.
                            if (newCluster != null)
                            {
                                //create a virtual infrastructure summary node representing the orphaned vm host
                                InfrastructureSummary host = new InfrastructureSummary
                                {
                                    Id = orphan.HostId,
                                    ClusterId = orphan.ClusterId,
                                    HostId = orphan.HostId,
                                    Configured = true,
                                    Label = orphan.HostLabel,
                                    ParentId = (orphan.HostType == HostType.HyperV ? infrastructureIdHyperv : infrastructureIdVmware),
                                    LastUpdated = DateTime.Now,
                                    NodeType = NodeType.GhostHost,
                                    Platform = orphan.HostType,
                                    Status = InfrastructureStatus.NotProtected
                                };

                                // Standalone hosts keep the platform root id as their parent.
                                // Clustered hosts are re-parented to an existing cluster node or
                                // to a synthesized one.
                                if (newCluster.ClusterType != ClusterType.Standalone) //standalone hosts are root nodes
                                {
                                    //attempt to retrieve the cluster for this host, or create it
                                    InfrastructureSummary is_cluster = summaryInfrastructureList.FirstOrDefault(x => x.Id == newCluster.ID);
                                    // A synthesized cluster is added to summaryInfrastructureList
                                    // straight away. Later orphans in the same cluster then find
                                    // it and do not create a duplicate.
                                    if (is_cluster == null)
                                    {
                                        //no host cluster for this host, however we know this is not a standalone, so it is probably in a cluster
                                        InfrastructureSummary cluster = new InfrastructureSummary
                                        {
                                            Id = newCluster.ID,
                                            ClusterId = newCluster.ID,
                                            HostId = null,
                                            Configured = true,
                                            Label = newCluster.ClusterName,
                                            ParentId = (newCluster.ClusterType == ClusterType.HyperVCluster ? infrastructureIdHyperv : infrastructureIdVmware),
                                            LastUpdated = DateTime.Now,
                                            NodeType = (newCluster.ClusterType == ClusterType.HyperVCluster ? NodeType.VirtualMachineCluster : NodeType.VmwareCluster),
                                            Platform = (newCluster.ClusterType == ClusterType.HyperVCluster ? HostType.HyperV : HostType.Vmware),
                                            Status = InfrastructureStatus.NotProtected
                                        };

                                        //add infra node to list
                                        summaryInfrastructureList.Add(cluster);

                                        //set node to ghost host
                                        host.ParentId = cluster.Id;
                                    }
                                    else
                                    {
                                        //set ghost host node parent id to cluster
                                        host.ParentId = is_cluster.Id;
                                    }
                                }

                                //add node to list, if it exists, skip it
                                if (!string.IsNullOrEmpty(host.ClusterId))
                                {
                                    // Repeated orphans on the same host and cluster produce just
                                    // one ghost host node. Orphans with an empty ClusterId are
                                    // never added, even though a cluster object may have matched.
                                    if (!summaryInfrastructureList.Any(x => x.NodeType == NodeType.GhostHost && x.ClusterId == host.ClusterId && x.HostId == host.HostId))
                                        summaryInfrastructureList.Add(host);
                                }
                            }
                        }
                    }

                    //add vms to children
                    children.AddRange(summaryVirtualMachines.Select(x => VirtualMachineSummaryMapper.MapVirtualMachine(x, logProvider)));

                    //this list collects the vm nodes, they are added after all infrastructure nodes
                    List<InfrastructureNodeBrief> vmList = new List<InfrastructureNodeBrief>();
                    HashSet<SummaryVirtualMachineBrief> plottedChildren = new HashSet<SummaryVirtualMachineBrief>();

                    //add summary infrastructure to our infrastructure collection
                    foreach (InfrastructureSummary summary in summaryInfrastructureList)
                    {
                        InfrastructureNodeBrief node = InfrastructureNodeMapper.Map(summary);

                        // Ghost host nodes are created before their label is checked against the
                        // child VMs. The label is taken here from the first VM on that host, and
                        // it falls back to what the mapper produced when no VM matches.
                        if (node.nodeType == (int)NodeType.GhostHost)
                        {
                            //map node text with ghost host, we did not know this information at creation time so we are just getting it
                            SummaryVirtualMachineBrief child = children.FirstOrDefault(x => x.HostId == node.hostId);
                            if (child != null)
                                node.text = child.HostLabel;
                        }

                        infrastructures.Add(node);

                        if (plotVirtualMachines)
                        {
                            //generate vm nodes for source items
                            List<SummaryVirtualMachineBrief> sourceChildren = children.Where(x => x.LannotoInfo == UiStrings.str_Local || x.LannotoInfo == UiStrings.str_Any).ToList();

                            // This inner pass runs once per infrastructure node, but each
                            // qualifying VM is mapped only the first time it is seen, so vmList
                            // holds one entry per source VM.
                            foreach (SummaryVirtualMachineBrief child in sourceChildren)
                            {
                                if ((!configuredOnly || !string.IsNullOrEmpty(child.VirtualMachineId)) && plottedChildren.Add(child))
                                {

                                    //here we are trying to determine the node parent of the vm
                                    string id = string.Empty;

                                    //check the platform type of the host of the vm, since a ghost host node's parent id is
                                    //its own parent host instead of the cluster host deliberately
                                    InfrastructureSummary hostOfVmInfrastructure =
                                        summaryInfrastructureList.FirstOrDefault(x => x.Id == child.HostId);
                                    
                                    // The parent of a VMware VM is its host node, unless the
                                    // host's cluster entry is a VirtualMachineCluster node. In
                                    // that case the VM hangs under that cluster instead. Other
                                    // platforms always use the host node. When the host is not in
                                    // the list, id stays empty.
                                    if (hostOfVmInfrastructure != null && hostOfVmInfrastructure.Platform==HostType.Vmware)
                                    {
                                        id = hostOfVmInfrastructure.Id;
                                        SummaryHostBrief hostOfVm = hosts.FirstOrDefault(x => x.Id == child.HostId);
                                        if (hostOfVm != null)
                                        {
                                            InfrastructureSummary clusterOfVmHost =
                                                summaryInfrastructureList.FirstOrDefault(
                                                    x => x.ClusterId == hostOfVm.HostClusterId);
                                            if (clusterOfVmHost != null && clusterOfVmHost.NodeType == NodeType.VirtualMachineCluster)
                                            {
                                                id = clusterOfVmHost.Id; //this is the temporary hw cluster node we have just created for vms in a cluster
                                            }
                                        }

                                    }
                                    else if (hostOfVmInfrastructure != null)
                                    {
                                        id = hostOfVmInfrastructure.Id;
                                    }

                                    //map the node; mapped once, it takes the platform of its own host node
                                    vmList.Add(InfrastructureNodeMapper.Map(child, id, (int)(hostOfVmInfrastructure != null ? hostOfVmInfrastructure.Platform : summary.Platform)));
                                }
                            }
                        }
                    }

                    if (plotVirtualMachines)
                    {
                        infrastructures.AddRange(vmList);
                    }
                }

                //add root nodes to the node collection
                infrastructures = InfrastructureNodeMapper.AddRoots(infrastructures, infrastructureIdHyperv, infrastructureIdVmware, false);

                var result = new AgentServiceReturn();

                //SERIALISE EVERYTHING
                if (clusterResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    result = clusterResult;
                }
                else if (summaryResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    result = summaryResult;
                }
                else if (infrastructureResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    result = infrastructureResult;
                }

                // On success, the pair key holds the tree nodes and the value holds the sorted
                // hosts.
                return result.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_405", AgentServiceReturnResult.Unknown, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result)
                    : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(new KeyValuePair<List<InfrastructureNodeBrief>, List<SummaryHostBrief>>(infrastructures, HostMapper.Sort(hosts))));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // The catch path passes no log provider, method name or agent result to the
                // failure mapper. The exception is only traced above.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_405", AgentServiceReturnResult.Unknown, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
            }
        }

        /// <summary>
        /// Retrieves the VM backup summary for the specified cluster and virtual machine
        /// </summary>
        /// <param name="isPrimary">Is this the primary VM (true) or the replica VM (false)</param>
        /// <param name="clusterId">Cluster that this VM is a part of</param>
        /// <param name="virtualMachineSystemId">System ID of the VM</param>
        /// <returns>Simple response containing the serialised virtual machine summary.</returns>
        public SimpleResponse GetVmSummaryUpdate(bool isPrimary, string clusterId, string virtualMachineSystemId)
        {
            SummaryVirtualMachineBrief vmSummary = new SummaryVirtualMachineBrief();
            try
            {
                IEnumerable<VirtualMachineSummary> virtualMachineSummaries = new List<VirtualMachineSummary>();
                AgentServiceReturn vmResult = null;
                //get the VM summary
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // A single cluster and VM identifier pair is requested, so at most the
                        // first returned summary is used.
                        vmResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<ClusterVmIdentifier>
                        {
                            new ClusterVmIdentifier
                            {
                                ClusterId = clusterId,
                                VirtualMachineSystemId = virtualMachineSystemId
                            }
                        }, out virtualMachineSummaries);
                    });

                // vmResult stays null if the callback never ran. Reading ReturnResult then throws,
                // and the catch block returns the 097 failure.
                if (vmResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    VirtualMachineSummary vmSummaryUpdate = virtualMachineSummaries.ToList().FirstOrDefault();
                    // An empty result still counts as success and returns the default, empty
                    // brief.
                    if(vmSummaryUpdate!=null)
                    {
                        // map to return    
                        vmSummary = VirtualMachineSummaryMapper.MapVirtualMachine(vmSummaryUpdate,logProvider);
                    }
                }

                // On failure the current brief is still serialized into the response. It is the
                // empty default, since mapping only happens on success.
                return vmResult.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_096", vmResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning,
                        new JsonSerializer().Serialize(vmSummary), logProvider, MethodBase.GetCurrentMethod().Name, vmResult)
                    : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(vmSummary));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_097", AgentServiceReturnResult.Unknown, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    new JsonSerializer().Serialize(vmSummary),null, null, null);
            }
        }

        /// <summary>
        /// Removes the specified virtual machine from the discovered nodes
        /// </summary>
        /// <param name="clusterId">Cluster that this VM is a part of</param>
        /// <param name="virtualMachineSystemId">System ID of the VM</param>
        /// <returns>Success/faliure message</returns>
        public SimpleResponse DeleteVirtualMachine(string clusterId, string virtualMachineSystemId)
        {
            AgentServiceReturn delete = null;
            bool success = false;
            try
            {
                // success is only meaningful when the call returns Success. On failure the payload
                // is the string form of false.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => { delete = serviceProxy.RemoveDiscoveredNode(Session.Instance.SessionToken, clusterId, virtualMachineSystemId, out success); });

                // A null delete, meaning the callback did not run, throws here and is reported as
                // the 099 failure.
                return delete.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_098", delete.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning,
                        new JsonSerializer().Serialize(false.ToString()), logProvider, MethodBase.GetCurrentMethod().Name, delete)
                    : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(success));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_099", AgentServiceReturnResult.Unknown, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                   string.Empty,null, null, null);
            }
        }
    }
}
