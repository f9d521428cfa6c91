/*
 * Turns agent data into the dashboard's infrastructure tree, and handles single-VM refresh and
 * delete requests. Each method opens one proxy connection using the session's agent connection
 * details and token. GetInfrastructureTree fetches VM summaries, infrastructure summaries and
 * clusters in one connection, then groups VMs into per-host briefs. It adds host and cluster nodes
 * for VMs whose host is missing from the infrastructure list, maps everything to flat nodes and
 * attaches the platform roots. GetVmSummaryUpdate and DeleteVirtualMachine each send a single
 * cluster/VM identifier, and every method returns a SimpleResponse whose payload is JSON or an
 * alert code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Newtonsoft.Json;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using static Lannoto.Services.UserInterface.Worker.Mappers.ResponseMapper;
using static Lannoto.Services.UserInterface.Worker.Mappers.VirtualMachineSummaryMapper;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Dashboard methods

        /// <summary>
        /// Builds a brief of all managed infrastrucutres used to display the tree at the dashboard
        /// </summary>
        /// <returns></returns>
        public SimpleResponse GetInfrastructureTree(bool plotVirtualMachines, bool configuredOnly)
        {
            try
            {
                // The two root ids come from string resources. They are used as ParentId for
                // top-level nodes here and passed to AddRoots at the end, so nodes and roots refer
                // to the same ids.
                string hyperVInfrastructureId = UiStrings.str_HyperV_Infrastructure_Id;
                string vMWareInfrastructureId = UiStrings.str_VmWare_Infrastructure_Id;

                /**** GET STUFF FROM THE AGENT SIDE ****/
                ServiceReturn summaryResult = new ServiceReturn();
                // These defaults are replaced inside the proxy callback, and the result selection
                // near the end reads whatever values they hold after it.
                ServiceReturn infrastructureResult = new ServiceReturn();
                ServiceReturn clusterResult = new ServiceReturn();
                IEnumerable<HostCluster> clusters = new List<HostCluster>();
                IEnumerable<VirtualMachineSummary> summaryVirtualMachines = new List<VirtualMachineSummary>();
                IEnumerable<InfrastructureSummary> summaryInfrastructure = new List<InfrastructureSummary>();
                List<InfrastructureNodeBrief> infrastructureNodes = new List<InfrastructureNodeBrief>();
                List<SummaryHostBrief> summaryHosts = new List<SummaryHostBrief>();
                List<SummaryVirtualMachineBrief> summaryVirtualMachineBriefs = new List<SummaryVirtualMachineBrief>();

                // All three agent calls share one connection and run in order. Their out
                // parameters assign the captured locals, so the collections hold agent data only
                // after this callback.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    summaryResult = serviceProxy.GetVirtualMachineSummaries(Session.Instance.SessionToken, out summaryVirtualMachines, out bool isProfileMigrated);
                    infrastructureResult = serviceProxy.GetInfrastructure(Session.Instance.SessionToken, false, out summaryInfrastructure);
                    clusterResult = serviceProxy.GetVMClusters(Session.Instance.SessionToken, out clusters);
                });

                // Building the host briefs depends only on the cluster call succeeding. The briefs
                // are returned next to the tree nodes only when all three calls succeed.
                if (clusterResult.ReturnResult == ServiceReturnResult.SUCCESS)
                {
                    // one host brief per distinct host of the virtual machines
                    foreach (VirtualMachineSummary virtualMachineSummary in summaryVirtualMachines)
                    {
                        // Host briefs are deduplicated in first-seen order. For example, VMs on
                        // hosts A, A, B produce two briefs, A then B.
                        if (summaryHosts.All(host => host.Id != virtualMachineSummary.HostId))
                        {
                            // This is null when no cluster lists the host, and MapHost receives
                            // that null.
                            HostCluster hostCluster = clusters.FirstOrDefault(c => c.HostIsMember(virtualMachineSummary.HostId));
                            SummaryHostBrief hostToAdd = VirtualMachineSummaryMapper.MapHost(virtualMachineSummary, hostCluster);
                            // The first VM seen for a host may carry no host label. The fallback
                            // scans all VMs for one on the same host that has a label.
                            if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                            {
                                // take the label reported by another vm on the same host
                                VirtualMachineSummary labelledVm = summaryVirtualMachines.FirstOrDefault(vm => vm.HostId == hostToAdd.Id && !string.IsNullOrEmpty(vm.HostLabel));
                                if (labelledVm != null)
                                {
                                    hostToAdd.HostLabel = labelledVm.HostLabel;
                                }
                            }
                            summaryHosts.Add(hostToAdd);
                        }
                    }

                    foreach (SummaryHostBrief summaryHost in summaryHosts)
                    {
                        string targetHostId = summaryHost.Id;
                        // The host id is copied into a local for the filter. VMs are attached to
                        // their host sorted by VirtualMachineName.
                        foreach (VirtualMachineSummary vmSummary in summaryVirtualMachines.Where(vm => vm.HostId == targetHostId).OrderBy(vm => vm.VirtualMachineName).ToList())
                        {
                            summaryHost.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(vmSummary, logProvider));
                        }
                        // Each flag is true as soon as at least one attached VM is configured for
                        // that location.
                        summaryHost.HasLocalConfigured = summaryHost.VirtualMachines.Any(vm => vm.LocalConfigured);
                        summaryHost.HasOffsiteConfigured = summaryHost.VirtualMachines.Any(vm => vm.OffsiteConfigured);
                    }
                }

                /* now that we've got the data back from the agent... */

                if (clusterResult.ReturnResult == ServiceReturnResult.SUCCESS &&
                    summaryResult.ReturnResult == ServiceReturnResult.SUCCESS &&
                    infrastructureResult.ReturnResult == ServiceReturnResult.SUCCESS)
                {
                    //HACK: it is possible that we have a vm summary but not the vm host details so the remaining nodes don't display

                    List<InfrastructureSummary> orphanSummaryInfrastructureList = summaryInfrastructure.ToList();
                    // The orphan query is materialised with ToList before the loop, so rows added
                    // to the list during the loop don't change which VMs are visited. As a result,
                    // several VMs on the same missing host each build a candidate host node.
                    foreach (VirtualMachineSummary orphan in summaryVirtualMachines.Where(
                        vm => !orphanSummaryInfrastructureList.Any(infra => infra.HostId == vm.HostId)).ToList())
                    {
                        // With configuredOnly, a VM with an empty VirtualMachineId counts as not
                        // configured and adds no host.
                        if (configuredOnly && string.IsNullOrEmpty(orphan.VirtualMachineId))
                            // Skip vms that are not configured
                            continue;

                        // if we don't already have the parent host
                        HostCluster matchingHyperVHyperVBackupHostCluster = clusters.FirstOrDefault(c => c.HostIsMember(orphan.HostId));
                        // A VM whose host belongs to no known cluster gets no host node from this
                        // block.
                        if (matchingHyperVHyperVBackupHostCluster != null)
                        {
                            // we'll add it as an orphan in the hope that it's placed correctly later on
                            InfrastructureSummary orphanHost = new InfrastructureSummary()
                            {
                                Id = orphan.HostId,
                                ClusterId = orphan.ClusterId,
                                HostId = orphan.HostId,
                                Configured = true,
                                Label = orphan.HostLabel,
                                ParentId = orphan.HostType == HostType.HYPERV_AGENT ? hyperVInfrastructureId : vMWareInfrastructureId,
                                LastUpdated = DateTime.Now,
                                NodeType = NodeType.TYPE_SERVER_NOT_IN_CLUSTER,
                                Platform = orphan.HostType,
                                Status = InfrastructureStatus.AGENT_STATUS_CONFIGURED
                            };

                            // in this final bit of logic we sort out whether the host is associated with a store.
                            //
                            // this is because we have corner case where if the only remaining node is a hyperv backup host then it will not
                            // end up under a store in the tree.
                            if (matchingHyperVHyperVBackupHostCluster.ClusterType != ClusterType.STANDALONE_BACKUP_AGENT)
                            {
                                //  orphan but with a store, only standalones booted off as a single host are allowed to reside at root level
                                //
                                InfrastructureSummary matchingParentHyperVBackupHostStore = orphanSummaryInfrastructureList.FirstOrDefault(infra =>
                                        infra.ClusterId == orphan.ClusterId);
                                // The lookup runs against the growing list, so rows added for
                                // earlier orphans in this loop can match. The new node's type
                                // follows the cluster: CLUSTERED_HYPER_V becomes a cluster node
                                // under the Hyper-V root, and any other non-standalone type
                                // becomes a server store under the VMware root.
                                if (matchingParentHyperVBackupHostStore == null)
                                {
                                    // its not known about, so its a surprise
                                    InfrastructureSummary hyperVBackupClusterLabel =
                                        new InfrastructureSummary()
                                        {
                                            Id = matchingHyperVHyperVBackupHostCluster.ID,
                                            ClusterId = matchingHyperVHyperVBackupHostCluster.ID,
                                            HostId = null,
                                            Configured = true,
                                            Label = matchingHyperVHyperVBackupHostCluster.ClusterName,
                                            ParentId = matchingHyperVHyperVBackupHostCluster.ClusterType == ClusterType.CLUSTERED_HYPER_V ? hyperVInfrastructureId : vMWareInfrastructureId,
                                            LastUpdated = DateTime.Now,
                                            NodeType = matchingHyperVHyperVBackupHostCluster.ClusterType == ClusterType.CLUSTERED_HYPER_V
                                                ? NodeType.TYPE_CLUSTER
                                                : NodeType.TYPE_SERVER_STORE,
                                            Platform = matchingHyperVHyperVBackupHostCluster.ClusterType == ClusterType.CLUSTERED_HYPER_V
                                                ? HostType.HYPERV_AGENT
                                                : HostType.VMWARE_BACKUP_APPLIANCE,
                                            Status = InfrastructureStatus.AGENT_STATUS_CONFIGURED
                                        };

                                    // so we add it in
                                    orphanSummaryInfrastructureList.Add(hyperVBackupClusterLabel);

                                    // and this is the bit that puts the host under the store
                                    orphanHost.ParentId = hyperVBackupClusterLabel.Id;
                                }
                                else
                                {
                                    // found the host's store, associate host under store
                                    orphanHost.ParentId = matchingParentHyperVBackupHostStore.Id;
                                }
                            }

                            // A host with an empty ClusterId is never added. The ConfigurationId
                            // check stops the second and later VMs on the same host from adding
                            // duplicate host rows. Standalone backup agents skip the block above
                            // and keep their platform root as ParentId.
                            if (!string.IsNullOrEmpty(orphanHost.ClusterId) && orphanSummaryInfrastructureList.All(row => row.ConfigurationId != orphanHost.ConfigurationId))
                            {
                                orphanSummaryInfrastructureList.Add(orphanHost);
                            }
                        }
                    }

                    // Every VM is mapped here, whatever configuredOnly says. The configured filter
                    // is applied only when children are placed below.
                    summaryVirtualMachineBriefs.AddRange(summaryVirtualMachines.Select(vm =>
                    {
                        var virtualMachineBrief = MapVirtualMachine(vm, logProvider);
                        return virtualMachineBrief;
                    }));

                    // VM nodes are collected separately and appended after the loop, so the output
                    // lists all infrastructure nodes before any VM node.
                    List<InfrastructureNodeBrief> childVirtualMachineBriefs = new List<InfrastructureNodeBrief>();

                    foreach (InfrastructureSummary summary in orphanSummaryInfrastructureList)
                    {
                        var node = InfrastructureNodeMapper.Map(summary);
                        // A standalone server node takes the HostLabel of the VM whose
                        // VirtualMachineId equals the row's ConfigurationId. When no such VM
                        // exists, the text from the mapper stays.
                        if (node.nodeType == (int)NodeType.TYPE_SERVER_NOT_IN_CLUSTER)
                        {
                            SummaryVirtualMachineBrief hostVm = summaryVirtualMachineBriefs.FirstOrDefault(vm => vm.VirtualMachineId == summary.ConfigurationId);
                            if (hostVm != null)
                            {
                                node.text = hostVm.HostLabel;
                            }
                        }

                        infrastructureNodes.Add(node);

                        if (plotVirtualMachines)
                        {
                            // for each vm els
                            foreach (SummaryVirtualMachineBrief child in summaryVirtualMachineBriefs.Where(c => c.ParentHostId == summary.ConfigurationId).ToList())
                            {
                                // This is the same configured rule as for orphans: a child with an
                                // empty VirtualMachineId is left out of the tree.
                                if (configuredOnly && string.IsNullOrEmpty(child.VirtualMachineId))
                                    // Skip vms that are not configured
                                    continue;

                                // The empty string stays as the parent when no infrastructure row
                                // has the child's ParentHostId as its ConfigurationId.
                                string hostToPlacedUnder = string.Empty;

                                // get the vms host by label, doesn't really work, but used of last resort
                                InfrastructureSummary hostOfVmInfrastructure = orphanSummaryInfrastructureList.FirstOrDefault(row => row.ConfigurationId == child.ParentHostId);
                                // This finds the first row with the child's ParentHostId as its
                                // ConfigurationId, which may be the current row or an earlier one.
                                // For a VMware appliance, the VM normally goes under the appliance
                                // itself. If some host brief's LocationId equals the child's
                                // ConfigurationId and the appliance's parent row is a TYPE_CLUSTER
                                // node, the VM is lifted to that cluster instead.
                                if (hostOfVmInfrastructure != null && hostOfVmInfrastructure.Platform == HostType.VMWARE_BACKUP_APPLIANCE)
                                {
                                    hostToPlacedUnder = hostOfVmInfrastructure.Id;
                                    if (summaryHosts.FirstOrDefault(h => h.LocationId == child.ConfigurationId) != null)
                                    {
                                        InfrastructureSummary parentHyperVBackupHostStore = orphanSummaryInfrastructureList.FirstOrDefault(infra =>
                                                infra.ConfigurationId == hostOfVmInfrastructure.ParentId);

                                        if (parentHyperVBackupHostStore != null && parentHyperVBackupHostStore.NodeType == NodeType.TYPE_CLUSTER)
                                        {
                                            hostToPlacedUnder = parentHyperVBackupHostStore.Id;
                                        }
                                    }
                                }
                                else if (hostOfVmInfrastructure != null)
                                {
                                    // On any other platform, the VM is placed directly under the
                                    // matching infrastructure row.
                                    hostToPlacedUnder = hostOfVmInfrastructure.Id;
                                }

                                // The platform passed is that of the row being iterated, not of
                                // the row the VM is placed under.
                                childVirtualMachineBriefs.Add(InfrastructureNodeMapper.Map(child, hostToPlacedUnder, (int)summary.Platform));
                            }
                        }
                    }
                    // VM nodes are only appended when requested. Without plotVirtualMachines the
                    // list stays empty anyway, because the loop above never fills it.
                    if (plotVirtualMachines)
                    {
                        infrastructureNodes.AddRange(childVirtualMachineBriefs);
                    }
                }

                // Roots are added even when an agent call failed, using whatever nodes were built,
                // possibly none.
                infrastructureNodes = InfrastructureNodeMapper.AddRoots(infrastructureNodes, hyperVInfrastructureId, vMWareInfrastructureId);

                ServiceReturn operationResult = new ServiceReturn();
                // Failures are reported in a fixed priority: clusters first, then VM summaries,
                // then infrastructure. When all succeed, the default ServiceReturn from above is
                // kept.
                if (clusterResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    operationResult = clusterResult;
                }
                else if (summaryResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    operationResult = summaryResult;
                }
                else if (infrastructureResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    operationResult = infrastructureResult;
                }

                // On success, Json.NET serialises the KeyValuePair as an object with Key holding
                // the tree nodes and Value holding the host briefs, sorted by HostMapper.Sort. On
                // failure, the first failing agent result is passed to MapFail along with the
                // logger and method name.
                return operationResult.ReturnResult != ServiceReturnResult.SUCCESS
                    ? MapFail("ALTERR_USERINTERFACESERVICE_405", ServiceReturnResult.OPERATION_FAILED, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                        logProvider, MethodBase.GetCurrentMethod().Name, operationResult)
                    : MapSuccess(JsonConvert.SerializeObject(new KeyValuePair<List<InfrastructureNodeBrief>, List<SummaryHostBrief>>(
                        infrastructureNodes, HostMapper.Sort(summaryHosts))));
            }
            catch (Exception e)
            {
                // Any exception in the build is logged and returns the same alert code as an agent
                // failure, but with no agent result attached.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return MapFail("ALTERR_USERINTERFACESERVICE_405", ServiceReturnResult.OPERATION_FAILED, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Gets a virtual machine bit specified by node id
        /// </summary>
        /// <param name="isPrimary"></param>
        /// <param name="clusterId"></param>
        /// <param name="virtualMachineSystemId"></param>
        /// <returns></returns>
        public SimpleResponse GetVmSummaryUpdate(bool isPrimary, string clusterId, string virtualMachineSystemId)
        {
            // The default brief is created before the try block so that both failure paths can
            // serialise it.
            SummaryVirtualMachineBrief vmSummary = new SummaryVirtualMachineBrief();
            try
            {
                // This stays null until the proxy callback assigns it.
                ServiceReturn vmResult = null;
                IEnumerable<VirtualMachineSummary> virtualMachineSummary = new List<VirtualMachineSummary>();

                // Only one cluster/VM identifier is requested, so at most one summary is expected
                // back.
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                    vmResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<ClusterVmIdentifier>
                    {
                        new ClusterVmIdentifier
                        {
                            ClusterId = clusterId,
                            VirtualMachineSystemId = virtualMachineSystemId
                        }
                    },
                    out virtualMachineSummary));

                if (vmResult.ReturnResult == ServiceReturnResult.SUCCESS)
                {
                    // Only the first summary is used. An empty result leaves the default brief and
                    // still returns success.
                    var vm = virtualMachineSummary.ToList().FirstOrDefault();
                    if (vm != null)
                    {
                        vmSummary = MapVirtualMachine(vm, logProvider);
                    }
                }

                // An agent failure keeps the agent's own ReturnResult with Warning severity. The
                // payload is then always the default brief, because mapping only happens on
                // success.
                return vmResult.ReturnResult != ServiceReturnResult.SUCCESS ? MapFail("ALTERR_USERINTERFACESERVICE_096", vmResult.ReturnResult, ErrorDisplayType.PageAlert,
                           ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(vmSummary), logProvider, MethodBase.GetCurrentMethod().Name, vmResult)
                    : MapSuccess(JsonConvert.SerializeObject(vmSummary));
            }
            catch (Exception e)
            {
                // The trace uses the reflected method name, like the other handlers in this file.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

                // The exception path uses its own alert code and the OPERATION_FAILED result. Its
                // payload is the brief as far as it was mapped before the throw.
                return MapFail("ALTERR_USERINTERFACESERVICE_097", ServiceReturnResult.OPERATION_FAILED, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(vmSummary));
            }
        }

        /// <summary>
        /// Deletes a virtual machine for every location
        /// </summary>
        /// <param name="clusterId"></param>
        /// <param name="virtualMachineSystemId"></param>
        /// <returns></returns>
        public SimpleResponse DeleteVirtualMachine(string clusterId, string virtualMachineSystemId)
        {
            try
            {
                ServiceReturn deleteResult = null;
                // This holds the agent's out value, which becomes the success payload.
                bool deleted = false;

                // The delete goes through DeleteVirtualMachineExceptLicensed with a single
                // cluster/VM identifier.
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails, serviceProxy => deleteResult
                    = serviceProxy.DeleteVirtualMachineExceptLicensed(Session.Instance.SessionToken, new List<ClusterVmIdentifier>
                    {
                        new ClusterVmIdentifier
                        {
                            ClusterId = clusterId,
                            VirtualMachineSystemId = virtualMachineSystemId
                        }
                    }, out deleted));

                // Success returns the JSON boolean from the agent (true or false). Failure
                // serialises the string "False", so its payload is a quoted JSON string rather
                // than a boolean.
                return deleteResult.ReturnResult == ServiceReturnResult.SUCCESS
                    ? MapSuccess(JsonConvert.SerializeObject(deleted))
                    : MapFail("ALTERR_USERINTERFACESERVICE_098", deleteResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                        JsonConvert.SerializeObject(false.ToString()), logProvider, MethodBase.GetCurrentMethod().Name, deleteResult);
            }
            catch (Exception e)
            {
                // Exceptions are logged under the method's own name before the generic failure is
                // returned.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

                // The exception path uses a different alert code from the agent-failure path and
                // carries an empty payload.
                return MapFail("ALTERR_USERINTERFACESERVICE_099", ServiceReturnResult.OPERATION_FAILED, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        #endregion
    }
}
