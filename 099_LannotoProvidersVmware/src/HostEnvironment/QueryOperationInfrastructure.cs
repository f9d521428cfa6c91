/*
 * Reads a VMware inventory through one EnvironmentDiscovery object and turns it into the program's
 * own contract types. Each public query first asks that object to populate a fixed list of types
 * and properties, then reads the typed results back with OfType or Get. The VM queries map vSphere
 * virtual machines to name and config.uuid pairs, listed per host or for the whole inventory.
 * TraverseInfrastructure flattens the tree into InfrastructureSummary records linked by ParentId,
 * and reuses Ids from earlier summaries so nodes keep the same identity between runs. Two private
 * recursions split the walk: one covers the folders above datacenters, and the other covers each
 * datacenter's host folder down to hosts and VMs.
 */
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Providers.Vmware.vSphere;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Providers.Vmware.HostEnvironment
{
    public class QueryOperationInfrastructure : IDisposable
    {
        /// <summary>
        /// Built once in the constructor and shared by every query; each call repopulates it with
        /// its own property list, so the data read afterwards reflects that call's query.
        /// </summary>
        private readonly EnvironmentDiscovery env;
        private ILogProvider logger;

        /// <summary>
        /// The connection and certificate arguments are passed on unchanged, but in a different
        /// order: logProvider moves ahead of the certificate arguments in the EnvironmentDiscovery
        /// call.
        /// </summary>
        public QueryOperationInfrastructure(string vSphereAddress, string ssoAddress, string username, string password, List<int> ports, string ssoCertificatePath = "", string ssoCertificatePrivateKeyPassword = "", bool ssoUseDefaultCertificate = true, ILogProvider logProvider = null)
        {
            this.env = new EnvironmentDiscovery(vSphereAddress, ssoAddress, username, password, ports, logProvider, ssoCertificatePath, ssoCertificatePrivateKeyPassword, ssoUseDefaultCertificate);
            this.logger = logProvider;
        }

        /// <summary>
        /// Returns the VMs of the first host whose name equals hostName exactly (ordinal,
        /// case-sensitive ==). An unknown host gives a warning and an empty list. Unlike the other
        /// VM queries, this overload keeps VMs without a uuid and gives them an empty system id.
        /// </summary>
        public List<VirtualMachine> GetHostVirtualMachines(string hostName)
        {
            var m = MethodBase.GetCurrentMethod();

            // Each line names a type and its comma-separated properties. HostSystem needs vm so
            // that hostSystem.vm can be walked below, and VirtualMachine needs the name and
            // config.uuid read into the result.
            this.env.Populate("HostSystem:name,vm\nVirtualMachine:name,config.uuid");

            if (this.env == null)
            {
                this.logger.TraceWarning(this, m, "env is null", null);
            }
            else foreach (HostSystem item in this.env.OfType<HostSystem>())
            {
                Common.Tracing.Tracer.Info("Hostname " + item.name, this, nameof(GetHostVirtualMachines));
            }

            var virtualMachines = new List<VirtualMachine>();

            // If two hosts share a name, the first one enumerated wins.
            HostSystem hostSystem = this.env.OfType<HostSystem>().Where((x) => x.name == hostName).FirstOrDefault();


            if (hostSystem == null)
            {
                this.logger.TraceWarning(this, m, "hostname " + hostName + " was not found", null);
                return virtualMachines;
            }



            foreach (Providers.Vmware.vSphere.VirtualMachine vm in hostSystem.vm)
            {
                // A null name and a missing config both become empty strings rather than causing
                // the VM to be skipped.
                string vmName = vm.name ?? string.Empty;
                string vmUUID = vm.config?.uuid ?? string.Empty;
                virtualMachines.Add(new VirtualMachine
                {
                    VirtualMachineName = vmName,
                    VirtualMachineSystemId = vmUUID
                });
            }

            return virtualMachines;
        }


        /// <summary>
        /// Groups every host's VMs under the host name. The keys compare ignoring case, so two
        /// hosts named "esx1" and "ESX1" collide, and Dictionary.Add throws on the second one.
        /// </summary>
        public Dictionary<string, List<VirtualMachine>> GetHostVirtualMachines()
        {

            this.env.Populate("HostSystem:name,vm\nVirtualMachine:name,config.uuid");
            if (this.env == null)
            {
                Common.Tracing.Tracer.Warn("env is null", this, nameof(GetHostVirtualMachines));
            }

            Dictionary<string, List<VirtualMachine>> esxiHosts = new Dictionary<string, List<VirtualMachine>>(StringComparer.OrdinalIgnoreCase);
            foreach (HostSystem item in this.env.OfType<HostSystem>())
            {

                Common.Tracing.Tracer.Info(string.Format("Hostname {0}, VMs: {1}", item.name, item.vm.Length), this, nameof(GetHostVirtualMachines));
                List<VirtualMachine> virtualMachines = new List<VirtualMachine>();
                foreach (Providers.Vmware.vSphere.VirtualMachine vm in item.vm)
                {
                    string vmName = vm.name ?? string.Empty;
                    string vmUUID = vm.config?.uuid ?? string.Empty;
                    // VMs without a uuid are left out here, so a host whose VMs all lack one still
                    // gets an entry, but with an empty list.
                    if (string.IsNullOrEmpty(vmUUID))
                    {
                        Common.Tracing.Tracer.Info("Hostname " + item.name + ", VM: " + vmName + " doesn't have SystemId Ignoring", this, nameof(GetHostVirtualMachines));
                        continue;
                    }
                    virtualMachines.Add(new VirtualMachine
                    {
                        VirtualMachineName = vmName,
                        VirtualMachineSystemId = vmUUID
                    });
                }

                esxiHosts.Add(item.name, virtualMachines);
            }

            return esxiHosts;
        }

        /// <summary>
        /// Lists every VM in the inventory, whichever host it is on, skipping the ones without a
        /// uuid. Only the VirtualMachine type is populated for this query.
        /// </summary>
        public List<VirtualMachine> GetAllVirtualMachines()
        {
            var m = MethodBase.GetCurrentMethod();

            this.env.Populate("VirtualMachine:name,config.uuid");
            List<VirtualMachine> virtualMachines = new List<VirtualMachine>();

            if (this.env == null)
            {
                this.logger.TraceWarning(this, m, "env is null", null);
            }

            foreach (Vmware.vSphere.VirtualMachine vm in this.env.OfType<Providers.Vmware.vSphere.VirtualMachine>())
            {
                string vmName = vm.name ?? string.Empty;
                string vmUUID = vm.config?.uuid ?? string.Empty;
                if (string.IsNullOrEmpty(vmUUID))
                {
                    Common.Tracing.Tracer.Info("VM: " + vmName + " doesn't have SystemId Ignoring", this, nameof(GetAllVirtualMachines));
                    continue;
                }

                this.logger.Trace(this, m, "VirtalMachine " + vmName);

                virtualMachines.Add(new VirtualMachine
                {
                    VirtualMachineName = vmName,
                    VirtualMachineSystemId = vmUUID
                });

            }

            return virtualMachines;
        }

        /// <param name="hostToQuery">
        /// This host is the host we are goind to manage. If we have a cluster
        /// it's straight-forward that you'll find a bunch of hosts for each cluster
        /// then we also can figure out what the hostToQuery is relative to all the hosts
        /// found on that cluster. But let's say we have 1 host with 2 VMs without a cluster,
        /// in that case, if the host is passed to this method, we NEED TO make sure that
        /// we put the 2 VMs across the corresponding host.</param>
        /// <param name="hostsInCluster">This is all the hosts we reference as existing int the cluster. If we are querying a standalone host
        /// This value can be null.</param>
        /// <param name="existingInfrastructureSummaries">All the hosts discovered to exist with this hosts that we are unregistering and
        /// registering, this way we'd be able to point to the right IHost regardless the ID is a SystemID or our LannotoID</param>
        public List<InfrastructureSummary> TraverseInfrastructure(IHost hostToQuery, IEnumerable<IHost> hostsInCluster = null, List<InfrastructureSummary> existingInfrastructureSummaries = null, bool includeFolders = true, bool includeVms = false)
        {
            // Populates folders, compute resources, datacenters and hosts, then walks the tree
            // from the root folder into one flat list. includeFolders controls whether folders
            // become nodes; includeVms adds a node for each VM under its host.
            var infrastructureSummaries = new List<InfrastructureSummary>();
            // childEntity, host and hostFolder are the links the two recursions follow. The first
            // query line is blank because the string starts with a line break.
            string query = "\r\nFolder:name,parent,childEntity\r\nComputeResource:name,parent,host\r\nDatacenter:name,parent,hostFolder";

            if (includeVms)
            {
                query +=
"\nHostSystem:name,parent,runtime,vm\nVirtualMachine:name,parent";
            }
            else
            {
                query +=
"\nHostSystem:name,parent,runtime";
            }

            this.env.Populate(query);

            // Recursion starts at the root folder, found through its managed object reference
            // value, with a null parentId and isRootFolder set.
            this.TopDownRecursiveInfrastructureTraversal(this.env.Get<Folder>(this.env.s.RootFolder.mor.Value), infrastructureSummaries, existingInfrastructureSummaries, null, true, hostToQuery, hostsInCluster, includeFolders, includeVms);

            return infrastructureSummaries;
        }

        /// <summary>
        /// Handles the root folder and the entities below it. The root becomes a VCenter node only
        /// over a management server connection. Folders, datacenters and other entities become
        /// nodes here. A datacenter is passed on to TopDownTraverseFromDatacenterToVms, and folders
        /// recurse into this method.
        /// </summary>
        private void TopDownRecursiveInfrastructureTraversal(ManagedEntity entity, List<InfrastructureSummary> newInfrastructureSummaries, List<InfrastructureSummary> existingInfrastructureSummaries, string parentId, bool isRootFolder, IHost hostToQuery, IEnumerable<IHost> hostsInCluster, bool includeFolders, bool includeVms)
        {
            InfrastructureSummary currentItemInfrastructureDiscovery = new InfrastructureSummary();
            if (!isRootFolder)
            {

                // On a direct host connection the datacenter is not emitted, so the hosts beneath
                // it attach to the nearest ancestor that was emitted instead.
                if (hostToQuery.UseManagementServerConnection || !(entity is Datacenter))
                {
                    string nodeName = entity.name;
                    // Equivalent to includeFolders || entity is not a Folder: with folders
                    // excluded, only non-folder entities are recorded.
                    if (includeFolders || !includeFolders && !(entity is Folder))
                    {
                        // Id reuse: a previous summary with the same label, cluster id and node
                        // type donates its Id. For example, a folder "Prod" already recorded with
                        // Id X gets X again; a folder with a new name gets a fresh GUID.
                        InfrastructureSummary existingInfrastructureSummary = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == nodeName && x.ClusterId == hostToQuery.ClusterId && x.NodeType == Mapper.NodeType((Vim25Api.ManagedObjectReference)entity));
                        currentItemInfrastructureDiscovery = new InfrastructureSummary
                        {
                            Id = existingInfrastructureSummary?.Id ?? Guid.NewGuid().ToString(),
                            LastUpdated = DateTime.Now,
                            Platform = HostType.VmWare,
                            ParentId = parentId,
                            Label = nodeName,
                            ClusterId = hostToQuery.ClusterId,
                            NodeType = Mapper.NodeType((Vim25Api.ManagedObjectReference)entity),
                            Status = InfrastructureStatus.Healthy,
                            Configured = true
                        };

                        newInfrastructureSummaries.Add(currentItemInfrastructureDiscovery);
                    }
                }

                // Passes this datacenter's Id, or the inherited parentId if it was not emitted.
                // isDatacenter is true so the callee adds no second node for it.
                if (entity is Datacenter)
                {
                    // Below a datacenter the hosts and their VMs are collected by a separate traversal
                    this.TopDownTraverseFromDatacenterToVms(entity, newInfrastructureSummaries, existingInfrastructureSummaries, !string.IsNullOrEmpty(currentItemInfrastructureDiscovery.Id) ? currentItemInfrastructureDiscovery.Id : parentId, true, hostToQuery, hostsInCluster, includeFolders, includeVms);
                }
            }
            else if (hostToQuery.UseManagementServerConnection)
            {
                // The VCenter node is matched by the connection's HostAddress rather than an
                // inventory name, since the root folder's own name is not used.
                InfrastructureSummary existingInfrastructureSummary = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == hostToQuery.HostAddress && x.ClusterId == hostToQuery.ClusterId && x.NodeType == NodeType.VCenter);
                string id = existingInfrastructureSummary?.Id ?? Guid.NewGuid().ToString();

                // ParentId stays null because this is the top of the tree.
                currentItemInfrastructureDiscovery = new InfrastructureSummary
                {
                    Id = id,
                    LastUpdated = DateTime.Now,
                    Platform = HostType.VmWare,
                    ParentId = null,
                    Label = hostToQuery.HostAddress,
                    ClusterId = hostToQuery.ClusterId,
                    NodeType = NodeType.VCenter,
                    Status = InfrastructureStatus.Healthy,
                    Configured = true
                };

                newInfrastructureSummaries.Add(currentItemInfrastructureDiscovery);
            }

            // Only folders recurse in this method. A datacenter is not a Folder, so its subtree is
            // handled only by the call above.
            if (entity is Folder folder)
            {
                foreach (ManagedEntity item in folder.childEntity)
                {
                    // When this entity produced no node, the IsNullOrEmpty check passes parentId
                    // through unchanged, so children hang on the nearest emitted ancestor.
                    this.TopDownRecursiveInfrastructureTraversal(item, newInfrastructureSummaries, existingInfrastructureSummaries, !string.IsNullOrEmpty(currentItemInfrastructureDiscovery.Id) ? currentItemInfrastructureDiscovery.Id : parentId, false, hostToQuery, hostsInCluster, includeFolders, includeVms);
                }
            }
        }


        /// <summary>
        /// Walks a datacenter's hostFolder. Folders and other non-compute entities may become
        /// nodes. A ComputeResource is never a node itself: each of its HostSystems is emitted
        /// instead, with a status and an optional VM list.
        /// </summary>
        private void TopDownTraverseFromDatacenterToVms(ManagedEntity entity, List<InfrastructureSummary> newInfrastructureSummaries, List<InfrastructureSummary> existingInfrastructureSummaries, string parentId, bool isDatacenter, IHost hostToQuery, IEnumerable<IHost> hostsInCluster, bool includeFolders, bool includeVms)
        {
            InfrastructureSummary currentItemInfrastructureDiscovery = new InfrastructureSummary();
            if (!isDatacenter)
            {


                if (!(entity is ComputeResource))
                {
                    string nodeName = entity.name;
                    if (includeFolders || !includeFolders && !(entity is Folder))
                    {
                        InfrastructureSummary existingInfrastructureSummary = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == nodeName && x.ClusterId == hostToQuery.ClusterId && x.NodeType == Mapper.NodeType((Vim25Api.ManagedObjectReference)entity));
                        currentItemInfrastructureDiscovery = new InfrastructureSummary
                        {
                            Id = existingInfrastructureSummary?.Id ?? Guid.NewGuid().ToString(),
                            LastUpdated = DateTime.Now,
                            Platform = HostType.VmWare,
                            ParentId = parentId,
                            Label = nodeName,
                            ClusterId = hostToQuery.ClusterId,
                            NodeType = Mapper.NodeType((Vim25Api.ManagedObjectReference)entity),
                            Status = InfrastructureStatus.Healthy,
                            Configured = true
                        };

                        newInfrastructureSummaries.Add(currentItemInfrastructureDiscovery);
                    }
                }

                if (entity is ComputeResource host)
                {
                    foreach (HostSystem hostSystem in host.host)
                    {

                        // Over a management server the host keeps its inventory name. On a direct
                        // connection the label is the session's VddkHost, so it matches how the
                        // host is known to this program.
                        string hostLabel = hostToQuery.UseManagementServerConnection ? hostSystem.name : this.env.s.SessionManager.VddkHost;
                        // Hosts are matched for Id reuse by label, cluster id and the Host node
                        // type.
                        InfrastructureSummary existingInfrastructureSummary = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == hostLabel && x.ClusterId == hostToQuery.ClusterId && x.NodeType == NodeType.Host);

                        InfrastructureSummary hostInfrastructureSummary = new InfrastructureSummary
                        {
                            Id = existingInfrastructureSummary?.Id ?? Guid.NewGuid().ToString(),
                            LastUpdated = DateTime.Now,
                            Platform = HostType.VmWare,
                            ParentId = string.IsNullOrEmpty(currentItemInfrastructureDiscovery.Id) ? parentId : currentItemInfrastructureDiscovery.Id,
                            Label = hostLabel,
                            ClusterId = hostToQuery.ClusterId,
                            NodeType = NodeType.Host,
                            Configured = hostsInCluster == null || !hostsInCluster.Any() || hostsInCluster.Any(x => x.HostName.Equals(hostLabel, StringComparison.OrdinalIgnoreCase) && x.Removed == false)
                        };

                        if (hostInfrastructureSummary.Configured)
                        {
                            if (hostsInCluster == null || !hostsInCluster.Any())
                            {
                                hostInfrastructureSummary.HostId = hostToQuery.ID;
                            }
                            else
                            {
                                // Configured guarantees that a name match exists, so First finds
                                // an entry here.
                                hostInfrastructureSummary.HostId = hostsInCluster.First(x => x.HostName.Equals(hostInfrastructureSummary.Label, StringComparison.OrdinalIgnoreCase)).ID;
                            }
                        }

                        // Power state and maintenance flag are combined by Mapper into one status
                        // for the host node.
                        bool inMaintenanceMode = hostSystem.runtime.inMaintenanceMode;
                        Vim25Api.HostSystemPowerState pstate = hostSystem.runtime.powerState;
                        hostInfrastructureSummary.Status = Mapper.InfrastructureStatus(pstate, inMaintenanceMode);

                        newInfrastructureSummaries.Add(hostInfrastructureSummary);

                        // Each VM node hangs on the host summary's Id and copies its Configured
                        // flag.
                        if (includeVms)
                        {
                            foreach (Providers.Vmware.vSphere.VirtualMachine vm in hostSystem.vm)
                            {
                                // The match ignores ParentId, so a VM with the same name in the
                                // same cluster keeps its Id even if it now runs on another host.
                                InfrastructureSummary vmInfrastructureSummary = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == vm.name && x.ClusterId == hostToQuery.ClusterId && x.NodeType == NodeType.VirtualMachine);

                                InfrastructureSummary infrastructureSummary = new InfrastructureSummary
                                {
                                    Id = vmInfrastructureSummary?.Id ?? Guid.NewGuid().ToString(),
                                    LastUpdated = DateTime.Now,
                                    Platform = HostType.VmWare,
                                    ParentId = hostInfrastructureSummary.Id,
                                    Label = vm.name,
                                    ClusterId = hostToQuery.ClusterId,
                                    NodeType = NodeType.VirtualMachine,
                                    Configured = hostInfrastructureSummary.Configured
                                };


                                Vim25Api.VirtualMachinePowerState vmState = vm.runtime.powerState;
                                infrastructureSummary.Status = Mapper.InfrastructureStatus(vmState);

                                newInfrastructureSummaries.Add(infrastructureSummary);
                            }
                        }
                    }
                }
            }


            // Children to visit: a datacenter's hostFolder entries and a folder's entries. A
            // ComputeResource and any other type leave this null, which ends the recursion there.
            ManagedEntity[] childEntities = null;
            if (entity is Datacenter dc)
            {
                childEntities = dc.hostFolder.childEntity;
            }
            else if (entity is Folder fo)
            {
                childEntities = fo.childEntity;
            }

            if (childEntities != null)
            {
                foreach (ManagedEntity item in childEntities)
                {
                    // For the datacenter call itself no node was built, so its Id arrives as
                    // parentId and becomes the parent of the top entries in its host folder.
                    this.TopDownTraverseFromDatacenterToVms(item, newInfrastructureSummaries, existingInfrastructureSummaries, !string.IsNullOrEmpty(currentItemInfrastructureDiscovery.Id) ? currentItemInfrastructureDiscovery.Id : parentId, false, hostToQuery, hostsInCluster, includeFolders, includeVms);
                }
            }
        }

        /// <summary>
        /// Releases the discovery object; the queries depend on it, so this instance should not be
        /// queried after disposal.
        /// </summary>
        public void Dispose()
        {
            this.env.Dispose();
        }
    }
}
