/*
 * Reads inventory and runtime state from a VMware endpoint, either a management server (vCenter)
 * or a single ESXi host, through the one SessionManager the object holds for its lifetime. Almost
 * every method resolves a managed object reference with a helper, reads one or more named
 * properties through DataAccessHelper, and casts the result to the matching Vim25Api type before
 * mapping it to a Lannoto contract object. Several queries build on others: GetHostCluster calls
 * GetClusters, which calls GetHostsInCluster for each cluster, and GetHosts fills each host's
 * virtual machines through GetHostVirtualMachines. TraverseInfrastructure walks the inventory from
 * the root folder through folders, datacenters and compute resources down to hosts and optionally
 * virtual machines, producing a flat list of InfrastructureSummary nodes linked by ParentId. Nodes
 * that match an existing summary by label, cluster and node type keep that summary's Id, so
 * repeated discovery runs keep stable identities.
 */
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;

namespace Lannoto.Providers.Vmware.HostEnvironment
{
    /// <summary>
    /// Defines the Lannoto.Providers.Vmware.HostEnvironment.QueryOperation class.
    /// </summary>
    public class QueryOperation
    {
        #region Constructor
        /// <summary>
        /// The only state the class keeps; every query goes through it, and it also supplies the
        /// service content (root folder, about version) and VddkHost, which is used as the host
        /// address and as the host label on direct connections.
        /// </summary>
        private readonly SessionManager session;

        /// <summary>
        /// The session is stored as given, with no validation; the queries below assume it is
        /// already connected.
        /// </summary>
        public QueryOperation(SessionManager session)
        {
            this.session = session;
        }
        #endregion

        #region Virtual Disks

        /// <summary>
        /// Gets all virtual disks of a virtual machine.
        /// </summary>
        /// <param name="vmId">VM system ID (UUID).</param>
        /// <returns>List of the virtual disks with their label (name), ID and controller number properties set.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public List<VirtualDisk> GetVirtualDisks(string vmId)
        {
            // An empty string is rejected the same way as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }

            // Each call resolves the UUID afresh; no reference is cached between calls.
            var vmRef = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId);

            // Reads the whole config property in one round trip instead of requesting only the
            // device list.
            var virtualMachineConfigInfo =
                (Vim25Api.VirtualMachineConfigInfo)DataAccessHelper.GetProperty(session, vmRef, "VirtualMachine", "config");

            // The hardware device list holds every device kind (controllers, NICs, CD drives and
            // so on), so OfType keeps only the virtual disks, in the order the server lists them.
            var virtualDisks =
                virtualMachineConfigInfo.hardware.device.OfType<Vim25Api.VirtualDisk>().ToList();

            // GetVirtualMachineSnapshots maps disks inline with Label, ControllerNumber and ID
            // instead of using this converter.
            return VirtualDiskHelper.ConvertToLannotoVirtualDisks(virtualDisks);
        }
        #endregion

        /// <summary>
        /// Checks if any snapshots exist for a virtual machine.
        /// </summary>
        /// <param name="vmId">VM system ID (UUID).</param>
        /// <returns>True if a snapshot exists. False otherwise.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public bool SnapshotsExist(string vmId)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }

            var vmRef = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId);

            // A virtual machine without snapshots has a null snapshot property; casting null
            // succeeds, so the null test alone decides the result.
            return
                (Vim25Api.VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, vmRef, "VirtualMachine", "snapshot") != null;
        }

        #region About

        /// <summary>
        /// Gets the host version.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <returns>A string representation of the host version.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public string GetHostVersion(IHost host)
        {
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }

            // Through a management server the session's own about version would describe that
            // server, so the named host's product version is read instead; on a direct connection
            // the endpoint is the host itself.
            if (host.UseManagementServerConnection)
            {
                // using vcenter
                var hostRef = HostHelper.GetHostManagedObjectReferenceByHostName(session, host.HostName);
                // The property comes back as an object and is turned into text with ToString.
                return DataAccessHelper.GetProperty(session, hostRef, "HostSystem", "summary.config.product.version").ToString();
            }

            //using esxi
            return session.ServiceContent.about.version;
        }
        #endregion

        #region Virtual Machine

        /// <summary>
        /// Gets the virtual machine hardware version.
        /// </summary>
        /// <param name="vmId">VM system ID (UUID).</param>
        /// <returns>Virtual machine hardware version.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public string GetVirtualMachineHardwareVersion(string vmId)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }

            var vmRef = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId);

            // Reads only the config.version path rather than the full config object.
            return     DataAccessHelper.GetProperty(session, vmRef, "VirtualMachine", "config.version").ToString();
        }

        /// <summary>
        /// Gets the virtual machine snapshots.
        /// </summary>
        /// <param name="vmId">VM system ID (UUID).</param>
        /// <returns>The virtual machine snapshots</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public List<VirtualMachineSnapshot> GetVirtualMachineSnapshots(string vmId)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }

            // Filled as a flat list: for each root, the root snapshot first, then its descendants
            // level by level.
            var vmSnapshots = new List<VirtualMachineSnapshot>();
            var vmRef = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId);
            // The snapshot tree is read once; each snapshot's configuration is fetched separately
            // below.
            var snapshotInfo =
                (Vim25Api.VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, vmRef, "VirtualMachine", "snapshot");

            // Each root is processed as its own tree, and roots appear in the output in server
            // order.
            foreach (var rootSnapshot in snapshotInfo.rootSnapshotList)
            {
                //root snapshot can never have a parent
                var filledVirtualDisks = VirtualMachineHelper.GetSnapshotConfig(session, rootSnapshot.snapshot).hardware.device.OfType<Vim25Api.VirtualDisk>().ToList();
                // The disks come from the snapshot's own configuration, so Drives reflects the
                // hardware as captured in that snapshot, not the virtual machine's current
                // hardware.
                var virtualDisks = new List<VirtualDisk>();

                foreach (var vDisk in filledVirtualDisks)
                {
                    // The ID is the device key formatted with the invariant culture, so it does
                    // not depend on the thread's locale; ControllerNumber takes the controller's
                    // device key.
                    virtualDisks.Add(new VirtualDisk()
                    {
                        Label = vDisk.deviceInfo.label,
                        ControllerNumber = vDisk.controllerKey,
                        ID = vDisk.key.ToString(CultureInfo.InvariantCulture)
                    });
                }

                // Add root snapshot to the list
                var currentSnapshot = new VirtualMachineSnapshot
                {
                    ID = rootSnapshot.id.ToString(CultureInfo.InvariantCulture),
                    Name = rootSnapshot.name,
                    Drives = virtualDisks
                };
                // The root is added before any of its children, so a parent always precedes its
                // descendants in the result.
                vmSnapshots.Add(currentSnapshot);

                // Traverse the sub snapshots, visiting every child of each level
                var pendingSnapshots = new[] { rootSnapshot }.ToList();
                // pendingSnapshots works as a queue: the index moves forward while children are
                // appended at the end, so Count grows during the loop and it stops only when no
                // unvisited snapshot remains. For root R with children A and B, where A has child
                // C, the queue becomes R, A, B, C, and the output order is R, A, B, C.
                for (var pendingIndex = 0; pendingIndex < pendingSnapshots.Count; pendingIndex++)
                {
                    var executingSnapShot = pendingSnapshots[pendingIndex];
                    // Leaf snapshots have no child list, so they add nothing to the queue.
                    if (executingSnapShot.childSnapshotList == null)
                    {
                        continue;
                    }

                    foreach (var childSnapShot in executingSnapShot.childSnapshotList)
                    {
                        // One configuration request is made per snapshot, so the number of server
                        // calls grows with the size of the snapshot tree.
                        var subSnapshotVirtualDisks = VirtualMachineHelper
                            .GetSnapshotConfig(session, childSnapShot.snapshot).hardware.device.OfType<Vim25Api.VirtualDisk>().ToList();

                        var lannotoVirtualDisks = new List<VirtualDisk>();

                        foreach (var vDisk in subSnapshotVirtualDisks)
                        {
                            lannotoVirtualDisks.Add(new VirtualDisk()
                            {
                                Label = vDisk.deviceInfo.label,
                                ControllerNumber = vDisk.controllerKey,
                                ID = vDisk.key.ToString(CultureInfo.InvariantCulture)
                            });
                        }

                        var subSnapshot = new VirtualMachineSnapshot
                        {
                            ID = childSnapShot.id.ToString(CultureInfo.InvariantCulture),
                            Name = childSnapShot.name,
                            Drives = lannotoVirtualDisks
                        };

                        // Recorded in the output and queued, so this child's own children are
                        // visited at a later step of the same loop.
                        vmSnapshots.Add(subSnapshot);
                        pendingSnapshots.Add(childSnapShot);
                    }
                }
            }

            // When the root list is empty, the loop does nothing and an empty list is returned.
            return vmSnapshots;
        }

        /// <summary>
        /// Gets the state of the virtual machine. On, off, paused.
        /// </summary>
        /// <param name="vmId">VM system ID (UUID).</param>
        /// <returns>String representation of the virtual machines state (on, off, paused).</returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="Exception">ALTERR_VMWAREQUERYOPERATION_001 : When the virtual machine runtime info is for some reason not available.</exception>
        public string GetVirtualMachineState(string vmId)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }

            var vmRef = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId);
            // Only the runtime property is requested; it carries the power state.
            var runTimeInfo = (Vim25Api.VirtualMachineRuntimeInfo)DataAccessHelper.GetProperty(session, vmRef, "VirtualMachine", "runtime");

            if (runTimeInfo == null)
            {
                // The message joins the error code and the VM ID with the separator "|^|".
                throw new Exception("ALTERR_VMWAREQUERYOPERATION_001|^|" + vmId);
            }

            // The enum member name is returned as text, such as poweredOn, poweredOff or
            // suspended, not a localized label.
            return runTimeInfo.powerState.ToString();
        }
        #endregion

        #region Host Managenent Server

        /// <summary>
        /// Lists every virtual machine the session can see, regardless of host, as name and UUID
        /// pairs.
        /// </summary>
        public List<VirtualMachine> GetAllVirtualMachines()
        {
            var vms = new List<VirtualMachine>();
            var vmsmors = VirtualMachineHelper.GetManagedObjectReferencesOfVirtualMachines(session);

            foreach (var vmmor in vmsmors)
            {
                // Both values are requested in one call per virtual machine rather than two.
                var properties = DataAccessHelper.GetProperties(session, vmmor, "VirtualMachine", new[] {"name", "config.uuid"});
                // Both start empty, so a property missing from the result leaves an empty string
                // and the virtual machine is still added.
                string name = string.Empty;
                string uuid = string.Empty;

                foreach (var prop in properties)
                {
                    // Matched by the exact property path requested above; any other returned name
                    // is ignored.
                    switch (prop.Name)
                    {
                        case "name":
                            name = prop.Value.ToString();
                            break;
                        case "config.uuid":
                            uuid = prop.Value.ToString();
                            break;
                    }
                }

                vms.Add(new VirtualMachine
                {
                    VirtualMachineName = name,
                    VirtualMachineSystemId = uuid
                });
            }

            return vms;
        }

        /// <summary>
        /// Each host's list is fetched again here, separately from the VirtualMachines that
        /// GetHosts has already filled on the same Host object.
        /// </summary>
        public Dictionary<Host, List<VirtualMachine>> GetHostsAndTheirVirtualMachines()
        {
            var hostsAndTheirVirtualMachines = new Dictionary<Host, List<VirtualMachine>>();

            var hosts = GetHosts();

            foreach (var host in hosts)
            {
                // Dictionary.Add throws if the same key is added twice.
                hostsAndTheirVirtualMachines.Add(host, GetHostVirtualMachines(host.HostName));
            }
            return hostsAndTheirVirtualMachines;
        }

        /// <summary>
        /// Returns the first cluster containing the host, compared by name without regard to case,
        /// or null when the host is in no cluster, which includes a standalone host because
        /// GetClusters lists clusters only.
        /// </summary>
        public HostCluster GetHostCluster(string hostname)
        {
            if (string.IsNullOrEmpty(hostname))
            {
                throw new ArgumentNullException("hostname");
            }

            // Builds every cluster with its full host list before searching, so the cost does not
            // depend on where the host is found.
            var clusters = GetClusters();

            foreach (var cluster in clusters)
            {
                if (cluster.Hosts.FirstOrDefault(x => x.HostName.Equals(hostname, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    return cluster;
                }
            }
            return null;
        }

        /// <summary>
        /// This overload is for a direct host connection: the session must see exactly one host.
        /// More than one gives error code 002, none gives error code 003.
        /// </summary>
        public string GetHostManagementServerIp()
        {
            //Get the mor object reference of the host. There must be exactly one host.
            var hostRefs = HostHelper.GetHostManagedObjectReferences(session).ToList();

            // The count check runs before the null check, so a multi-host inventory reports 002
            // rather than picking a host.
            if (hostRefs.Count() > 1)
            {
                throw new Exception("ALTERR_VMWAREQUERYOPERATION_002");
            }

            var hostRef = hostRefs.FirstOrDefault();

            if (hostRef == null)
            {
                throw new Exception("ALTERR_VMWAREQUERYOPERATION_003");
            }

            // The summary is read in full although only managementServerIp is used.
            var hostListSummary = (Vim25Api.HostListSummary)DataAccessHelper.GetProperty(session, hostRef, "HostSystem", "summary");
            // Returned as reported; when no management server manages the host the value may be
            // empty.
            return hostListSummary.managementServerIp;
        }

        /// <summary>
        /// This overload is for a management server connection, where several hosts exist and the
        /// host is chosen by name; no count checks are made.
        /// </summary>
        public string GetHostManagementServerIp(string hostname)
        {
            if (string.IsNullOrEmpty(hostname))
            {
                throw new ArgumentNullException("hostname");
            }

            var hostRef = HostHelper.GetHostManagedObjectReferenceByHostName(session, hostname);
            var hostListSummary = (Vim25Api.HostListSummary)DataAccessHelper.GetProperty(session, hostRef, "HostSystem", "summary");
            return hostListSummary.managementServerIp;
        }

        /// <summary>
        /// Builds one Host per host reference, each with its virtual machines attached.
        /// </summary>
        public List<Host> GetHosts()
        {
            var hosts = new List<Host>();
            var hostsmors = HostHelper.GetHostManagedObjectReferences(session);

            foreach (var hostmor in hostsmors)
            {
                // Name and port both come from summary.config in one call per host.
                var configs = (Vim25Api.HostConfigSummary)DataAccessHelper.GetProperty(session, hostmor, "HostSystem", "summary.config");

                // HostPorts holds the single port from the summary, and HostAddress is the
                // session's VddkHost for every host, not each host's own name.
                hosts.Add(new Host
                {
                    HostPorts = new List<Int32> { configs.port },
                    HostName = configs.name,
                    HostType = Vmb.SharedContracts.Data.Config.HostType.VmWare,
                    HostAddress = session.VddkHost,
                    VirtualMachines = GetHostVirtualMachines(configs.name)
                });
            }
            return hosts;
        }

        /// <summary>
        /// Reads the named cluster's host property and maps each host; unlike GetHosts, HostAddress
        /// and VirtualMachines are left unset.
        /// </summary>
        public List<Host> GetHostsInCluster(string clusterName)
        {
            var hostsInCluster = new List<Host>();
            var cluster = ClusterHelper.GetClusterManagedObjectReferenceByClusterName(session, clusterName);
            var hostMors = DataAccessHelper.GetPropertyMors(session, cluster, "ClusterComputeResource", "host");

            foreach (var hostMor in hostMors)
            {
                var configs = (Vim25Api.HostConfigSummary)DataAccessHelper.GetProperty(session, hostMor, "HostSystem", "summary.config");

                hostsInCluster.Add(new Host
                {
                    HostPorts = new List<Int32> { configs.port },
                    HostName = configs.name,
                    HostType = Vmb.SharedContracts.Data.Config.HostType.VmWare,
                });
            }

            return hostsInCluster;
        }

        /// <summary>
        /// Each cluster is built with its hosts by name, so every cluster costs a name read plus a
        /// GetHostsInCluster lookup.
        /// </summary>
        public List<HostCluster> GetClusters()
        {
            // note, this will not return a stand alone host
            var clusters = new List<HostCluster>();
            var clustMors = ClusterHelper.GetClusterComputeResourcesManagedObjectReferences(session);

            foreach (var clustMor in clustMors)
            {
                // The name read here is passed back to GetHostsInCluster, which resolves the
                // cluster again from that name.
                var name = DataAccessHelper.GetProperty(session, clustMor, "ClusterComputeResource", "name").ToString();

                clusters.Add(new HostCluster
                {
                    ClusterName = name,
                    Hosts = GetHostsInCluster(name),
                    ClusterType = Vmb.SharedContracts.Data.HostManagement.ClusterType.VmWare
                });
            }

            return clusters;
        }
        #endregion

        /// <summary>
        /// Reads the host's datastore references and then each datastore's info.name, one call per
        /// datastore.
        /// </summary>
        public List<string> GetHostDatastores(string hostName)
        {
            var names = new List<string>();
            var hostMor = HostHelper.GetHostManagedObjectReferenceByHostName(session, hostName);
            var datastoreMors = DataAccessHelper.GetPropertyMors(session, hostMor, "HostSystem", "datastore");
            foreach (var datastoreMor in datastoreMors)
            {
                names.Add(DataAccessHelper.GetProperty(session, datastoreMor, "Datastore", "info.name").ToString());
            }
            return names;
        }

        /// <summary>
        /// Unlike GetHostDatastores, this covers datastores across the whole inventory, not those
        /// of one host.
        /// </summary>
        public List<string> GetAllDatastores()
        {
            return DatastoreHelper.GetDatastoreNames(session).ToList();
        }

        /// <summary>
        /// Each pool's name comes from summary.name with one call per pool.
        /// </summary>
        public List<string> GetResourcePools()
        {
            var resourcePools = new List<string>();

            var resourcePoolMors = ResourcePoolHelper.GetResourcePools(session);

            foreach (var resourcePoolMor in resourcePoolMors)
            {
                resourcePools.Add(DataAccessHelper.GetProperty(session, resourcePoolMor, "ResourcePool", "summary.name").ToString());
            }

            return resourcePools;
        }

        /// <summary>
        /// Entry point of the inventory walk: starts at the service root folder with no parent and
        /// marks it as the root. existingInfrastructureSummaries is only read, to reuse Ids;
        /// results go into a fresh list. By default folders are included and virtual machines are
        /// not; a null or empty hostsInCluster marks every host found as configured.
        /// </summary>
        public List<InfrastructureSummary> TraverseInfrastructure(Host hostToQuery, List<Host> hostsInCluster = null, List<InfrastructureSummary> existingInfrastructureSummaries = null, bool includeFolders = true, bool includeVms = false)
        {
            var newInfrastructureSummaries = new List<InfrastructureSummary>();
            TopDownRecursiveInfrastructureTraversal(session.ServiceContent.rootFolder,
                newInfrastructureSummaries,
                existingInfrastructureSummaries,
                null,
                true,
                hostToQuery,
                hostsInCluster,
                includeFolders,
                includeVms);

            return newInfrastructureSummaries;
        }

        /// <summary>
        /// Traverses the infrastructure recursively from a root folder
        /// </summary>
        /// <param name="mor">The management object reference to process</param>
        /// <param name="newInfrastructureSummaries">A list of new infrastructure summaries that have been added during this query</param>
        /// <param name="existingInfrastructureSummaries">A list of existing infrastructure summaries</param>
        /// <param name="parentId">The id of the parent</param>
        /// <param name="isRootFolder">Whether the managed object reference is the root folder</param>
        /// <param name="hostToQuery">The host to query</param>
        /// <param name="hostsInCluster">A list of hosts in the cluster, if any</param>
        /// <param name="includeFolders">True to include folders</param>
        /// <param name="includeVms">True to include the virtual machines</param>
        private void TopDownRecursiveInfrastructureTraversal(Vim25Api.ManagedObjectReference mor, List<InfrastructureSummary> newInfrastructureSummaries,
            List<InfrastructureSummary> existingInfrastructureSummaries, string parentId, bool isRootFolder, Host hostToQuery, List<Host> hostsInCluster, bool includeFolders, bool includeVms)
        {
            // Starts with no Id; when this node is not emitted, children below receive the
            // incoming parentId instead, so skipped nodes are bypassed in the tree.
            var currentInfrastructureSummary = new InfrastructureSummary();

            if (!isRootFolder)
            {
                // On a direct host connection datacenters are not emitted, so their contents
                // attach to the datacenter's parent; through a management server every non-root
                // node passes this test.
                if (hostToQuery.UseManagementServerConnection ||
                    mor.type != "Datacenter")
                {
                    // We want to add the datacenters in the ecosystem so that client can display meaningful information and gain a clearer overview of the environment and the objects inside the datacenters
                    if ((!includeFolders && mor.type != "Folder") ||
                        includeFolders)
                    {
                        // The object's own type is passed as the property collector type, so one
                        // call works for folders and datacenters alike.
                        var name = DataAccessHelper.GetProperty(session, mor, mor.type, "name").ToString();

                        // An existing summary keeps its Id only if label, cluster and node type
                        // all match; the first match wins, and a null list always yields a new
                        // GUID.
                        var matching = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == name &&
                                                                                            x.ClusterId == hostToQuery.ClusterId &&
                                                                                            x.NodeType == Mapper.NodeType(mor));

                        // add the node to the result list
                        currentInfrastructureSummary = new InfrastructureSummary
                        {
                            Id = matching != null ? matching.Id : Guid.NewGuid().ToString(),
                            LastUpdated = DateTime.Now,
                            Platform = Vmb.SharedContracts.Data.Config.HostType.VmWare,
                            ParentId = parentId,
                            Label = name,
                            ClusterId = hostToQuery.ClusterId,
                            NodeType = Mapper.NodeType(mor),
                            Status = InfrastructureStatus.Unaccounted,
                            Configured = true //for the duration of the discover process set configured flag to true for all the nodes so that they don't get removed
                        };

                        // Added before any descendants, so in the flat list a parent always
                        // precedes its children.
                        newInfrastructureSummaries.Add(currentInfrastructureSummary);
                    }
                }

                // A datacenter is handed to the second traversal with isDatacenter true, which
                // skips emitting it and walks its host folder; a datacenter is not a Folder, so
                // the child step below does not also run for it.
                if (mor.type == "Datacenter")
                {
                    // When the datacenter was emitted its Id becomes the parent; when it was
                    // skipped on a direct connection the incoming parentId passes through.
                    TopDownTraverseFromDatacenterToVms(mor,
                        newInfrastructureSummaries,
                        existingInfrastructureSummaries,
                        string.IsNullOrEmpty(currentInfrastructureSummary.Id) ? parentId : currentInfrastructureSummary.Id,
                        true,
                        hostToQuery,
                        hostsInCluster,
                        includeFolders,
                        includeVms);
                }
            }
            else
            {
                // Add the management server as the root node when connecting through it
                if (hostToQuery.UseManagementServerConnection)
                {
                    // The root folder itself is never emitted; through a management server a
                    // VCenter node labeled with the host address takes its place as the top node,
                    // with no parent. On a direct connection there is no top node, and top-level
                    // nodes get a null parent.
                    var matching = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == hostToQuery.HostAddress &&
                                                                                        x.ClusterId == hostToQuery.ClusterId &&
                                                                                        x.NodeType == NodeType.VCenter);

                    var id = matching != null ? matching.Id : Guid.NewGuid().ToString();

                    currentInfrastructureSummary = new InfrastructureSummary()
                    {
                        Id = id,
                        LastUpdated = DateTime.Now,
                        Platform = Vmb.SharedContracts.Data.Config.HostType.VmWare,
                        ParentId = null,
                        Label = hostToQuery.HostAddress,
                        ClusterId = hostToQuery.ClusterId,
                        NodeType = NodeType.VCenter,
                        Status = InfrastructureStatus.Unaccounted,
                        Configured = true  //for the duration of the discover process set configured flag to true for all the nodes so that they don't get removed
                    };

                    // Being first in the list, this node precedes everything that hangs below it.
                    newInfrastructureSummaries.Add(currentInfrastructureSummary);
                }
            }

            // Traverse folder children
            if (mor.type == "Folder")
            {
                // Both the root folder and nested folders are expanded here; non-folder children
                // such as datacenters are handled when the recursive call reaches them.
                var childrenMorInventoryMors = DataAccessHelper.GetPropertyMors(session, mor, "Folder", "childEntity").ToList();

                foreach (var childMor in childrenMorInventoryMors)
                {
                    // Children are parented to this node when it was emitted, otherwise to this
                    // node's own parent.
                    TopDownRecursiveInfrastructureTraversal(childMor,
                        newInfrastructureSummaries,
                        existingInfrastructureSummaries,
                        string.IsNullOrEmpty(currentInfrastructureSummary.Id) ? parentId : currentInfrastructureSummary.Id,
                        false,
                        hostToQuery,
                        hostsInCluster,
                        includeFolders,
                        includeVms);
                }
            }
        }

        /// <summary>
        /// Traverse the virtual infrastructure from the datacenter to the virtual machines.
        /// </summary>
        /// <param name="mor">The managed object reference to process</param>
        /// <param name="newInfrastructureSummaries">A list of new infrastructure summaries that have been added during this query</param>
        /// <param name="existingInfrastructureSummaries">A list of existing infrastructure summaries</param>
        /// <param name="parentId">The id of the parent</param>
        /// <param name="isDatacenter">Whether the node is a datacenter</param>
        /// <param name="hostToQuery">The host to query</param>
        /// <param name="hostsInCluster">A list of hosts in the cluster, if any</param>
        /// <param name="includeFolders">Whether we should include folders in the result</param>
        /// <param name="includeVms">Whether we should include vms in the result</param>
        private void TopDownTraverseFromDatacenterToVms(Vim25Api.ManagedObjectReference mor, List<InfrastructureSummary> newInfrastructureSummaries, List<InfrastructureSummary> existingInfrastructureSummaries, string parentId, bool isDatacenter, Host hostToQuery, List<Host> hostsInCluster, bool includeFolders, bool includeVms)
        {
            // Same no-Id rule as in the traversal above: an unemitted node passes its incoming
            // parentId on to its children and hosts.
            var currentInfrastructureSummary = new InfrastructureSummary();

            // When isDatacenter is true the caller has already handled the datacenter node, so
            // only the child step at the end runs.
            if (!isDatacenter)
            {
                // A plain ComputeResource wraps a standalone host and is not emitted; its host
                // attaches straight to the parent. A ClusterComputeResource is emitted as a node
                // and also enumerates its hosts below.
                if (mor.type != "ComputeResource")
                {
                    // Same folder filter as in the top-level traversal.
                    if ((!includeFolders && mor.type != "Folder") ||
                        includeFolders)
                    {
                        var name = DataAccessHelper.GetProperty(session, mor, mor.type, "name").ToString();

                        // try to find any corresponding existing infrastructure summary, so that it reflects the correct state
                        var matching = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == name &&
                                                                                            x.ClusterId == hostToQuery.ClusterId &&
                                                                                            x.NodeType == Mapper.NodeType(mor));

                        currentInfrastructureSummary = new InfrastructureSummary
                        {
                            Id = matching == null ? Guid.NewGuid().ToString() : matching.Id,
                            LastUpdated = DateTime.Now,
                            Platform = Vmb.SharedContracts.Data.Config.HostType.VmWare,
                            ParentId = parentId,
                            Label = name,
                            ClusterId = hostToQuery.ClusterId,
                            NodeType = Mapper.NodeType(mor),
                            Status = InfrastructureStatus.Unaccounted,
                            Configured = true //for the duration of the discover process set configured flag to true for all the nodes that aren't host computes, so that they don't get removed
                        };

                        newInfrastructureSummaries.Add(currentInfrastructureSummary);
                    }
                }

                // Clusters and standalone compute resources both expose their hosts through the
                // host property, which is read with the ComputeResource type name for both.
                if (mor.type == "ComputeResource" ||
                    mor.type == "ClusterComputeResource")
                {
                    foreach (var hostMor in DataAccessHelper.GetPropertyMors(session, mor, "ComputeResource", "host"))
                    {
                        // Through a management server the host's inventory name is used; on a
                        // direct connection the label is the session's VddkHost, so it matches the
                        // address the connection uses.
                        var hostLabel = hostToQuery.UseManagementServerConnection ? DataAccessHelper.GetProperty(session, hostMor, "HostSystem", "name").ToString() : session.VddkHost;

                        // Host nodes are matched by label, cluster and the Host node type.
                        var matching = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == hostLabel &&
                                                                                            x.ClusterId == hostToQuery.ClusterId &&
                                                                                            x.NodeType == NodeType.Host);

                        // add the host to the result list
                        var hostInfrastructureSummary = new InfrastructureSummary
                        {
                            Id = matching == null ? Guid.NewGuid().ToString() : matching.Id,
                            LastUpdated = DateTime.Now,
                            Platform = Vmb.SharedContracts.Data.Config.HostType.VmWare,
                            ParentId = string.IsNullOrEmpty(currentInfrastructureSummary.Id) ? parentId : currentInfrastructureSummary.Id,
                            Label = hostLabel,
                            ClusterId = hostToQuery.ClusterId,
                            NodeType = NodeType.Host,
                            Configured = hostsInCluster == null || !hostsInCluster.Any() || hostsInCluster.Any(x => x.HostName.Equals(hostLabel, StringComparison.OrdinalIgnoreCase) && !x.Removed),
                        };

                        // Configured is true when no cluster list is given (null or empty) or when
                        // a host with the same name, compared without regard to case, is in the
                        // list and not removed. Only configured hosts get a HostId: hostToQuery's
                        // ID with no cluster list, otherwise the ID of the first name match. For
                        // example, with hostsInCluster holding "esx1" removed, "esx2" is
                        // configured and "esx1" is not.
                        if (hostInfrastructureSummary.Configured)
                        {
                            if (hostsInCluster == null || !hostsInCluster.Any())
                            {
                                hostInfrastructureSummary.HostId = hostToQuery.ID;
                            }
                            else
                            {
                                hostInfrastructureSummary.HostId = hostsInCluster.First(x => x.HostName.Equals(hostInfrastructureSummary.Label, StringComparison.OrdinalIgnoreCase)).ID;
                            }
                        }

                        // The maintenance flag and power state are read separately and combined by
                        // Mapper into the status, so host nodes carry a real status instead of
                        // Unaccounted.
                        var inMaintenanceMode = Convert.ToBoolean(DataAccessHelper.GetProperty(session, hostMor, "HostSystem", "runtime.inMaintenanceMode"));
                        var powerState = (Vim25Api.HostSystemPowerState)DataAccessHelper.GetProperty(session, hostMor, "HostSystem", "runtime.powerState");
                        hostInfrastructureSummary.Status = Mapper.InfrastructureStatus(powerState, inMaintenanceMode);

                        newInfrastructureSummaries.Add(hostInfrastructureSummary);

                        // Virtual machines are listed only when requested, and only for hosts
                        // reached through a compute resource or cluster.
                        if (includeVms)
                        {
                            // get all vms on the host
                            foreach (var vmMors in DataAccessHelper.GetPropertyMors(session, hostMor, "HostSystem", "vm"))
                            {
                                // One name read per virtual machine, followed by a power state
                                // read below.
                                var vmLabel = DataAccessHelper.GetProperty(session, vmMors, "VirtualMachine", "name").ToString();

                                // Virtual machine nodes are matched by label, cluster and the
                                // VirtualMachine node type.
                                var matchingVm = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == vmLabel &&
                                                                                                      x.ClusterId == hostToQuery.ClusterId &&
                                                                                                      x.NodeType == NodeType.VirtualMachine);

                                // Each virtual machine hangs directly under its host node and
                                // takes the host's Configured value.
                                var virtualMachineSummary = new InfrastructureSummary
                                {
                                    Id = matchingVm == null ? Guid.NewGuid().ToString() : matchingVm.Id,
                                    LastUpdated = DateTime.Now,
                                    Platform = Vmb.SharedContracts.Data.Config.HostType.VmWare,
                                    ParentId = hostInfrastructureSummary.Id,
                                    Label = vmLabel,
                                    ClusterId = hostToQuery.ClusterId,
                                    NodeType = NodeType.VirtualMachine,
                                    Configured = hostInfrastructureSummary.Configured
                                };

                                var virtualMachinePowerState = (Vim25Api.VirtualMachinePowerState)DataAccessHelper.GetProperty(session, vmMors, "VirtualMachine", "runtime.powerState");
                                // This Mapper overload takes only the VM power state, since
                                // virtual machines have no maintenance flag here.
                                virtualMachineSummary.Status = Mapper.InfrastructureStatus(virtualMachinePowerState);

                                newInfrastructureSummaries.Add(virtualMachineSummary);
                            }
                        }
                    }
                }
            }


            // Traverse datacenter children
            var childrenMorInventoryMors = new List<Vim25Api.ManagedObjectReference>();

            // A datacenter is entered through its host folder only, so its compute resources,
            // clusters and their folders are walked, while other folders of the datacenter are
            // not. Compute resources and clusters get an empty list, which ends the recursion;
            // their hosts were handled above.
            if (mor.type == "Datacenter")
            {
                var hostFolderMor = DataAccessHelper.GetPropertyMor(session, mor, "Datacenter", "hostFolder");
                childrenMorInventoryMors = DataAccessHelper.GetPropertyMors(session, hostFolderMor, "Folder", "childEntity").ToList();
            }
            else if (mor.type == "Folder")
            {
                childrenMorInventoryMors = DataAccessHelper.GetPropertyMors(session, mor, "Folder", "childEntity").ToList();
            }

            // For the datacenter call the current summary has no Id, so children attach to the
            // parentId passed in, which is the datacenter's Id when it was emitted.
            foreach (var childMors in childrenMorInventoryMors)
            {
                TopDownTraverseFromDatacenterToVms(childMors,
                    newInfrastructureSummaries,
                    existingInfrastructureSummaries,
                    string.IsNullOrEmpty(currentInfrastructureSummary.Id) ? parentId : currentInfrastructureSummary.Id,
                    false, hostToQuery, hostsInCluster, includeFolders, includeVms);
            }
        }

        #region Helpers

        /// <summary>
        /// Resolves the host by name, then reads name and UUID for each virtual machine on it in
        /// one call per machine, as GetAllVirtualMachines does.
        /// </summary>
        public List<VirtualMachine> GetHostVirtualMachines(string hostName)
        {
            var vms = new List<VirtualMachine>();
            var hostVmMorsArray = HostHelper.GetHostManagedObjectReferenceByHostName(session, hostName);

            foreach (var vmMor in DataAccessHelper.GetPropertyMors(session, hostVmMorsArray, "HostSystem", "vm"))
            {
                var properties = DataAccessHelper.GetProperties(session, vmMor, "VirtualMachine", new[] {"name", "config.uuid"});
                // Empty defaults mean a virtual machine whose properties are not returned still
                // appears, with empty name or UUID.
                string name = string.Empty;
                string uuid = string.Empty;
                foreach (var prop in properties)
                {
                    switch (prop.Name)
                    {
                        case "name":
                            name = prop.Value.ToString();
                            break;
                        case "config.uuid":
                            uuid = prop.Value.ToString();
                            break;
                    }
                }

                // Added in the order the host's vm property lists them.
                vms.Add(new VirtualMachine { VirtualMachineName = name, VirtualMachineSystemId = uuid });
            }
            return vms;
        }

        /// <summary>
        /// Checks if ESXi host is in running state.
        /// </summary>
        /// <param name="hostname">ESXi host name.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public bool IsHostRunning(string hostname)
        {
            // Null and empty host names are both rejected.
            if (string.IsNullOrEmpty(hostname))
            {
                throw new ArgumentNullException("hostname");
            }

            var hostRefs = HostHelper.GetHostManagedObjectReferenceByHostName(session, hostname);
            // Only poweredOn counts as running; any other state, such as standby or unknown, gives
            // false.
            return (Vim25Api.HostSystemPowerState)DataAccessHelper.GetProperty(session, hostRefs, "HostSystem", "runtime.powerState") == Vim25Api.HostSystemPowerState.poweredOn;
        }
        #endregion

        public long GetDatastoreFreeSpace(string datastoreName)
        {
            // No argument check is made on the name; the lookup is left to the helper.
            var datastoreMor = DatastoreHelper.GetDatastoreMorByName(session, datastoreName);
            // The free space is unboxed directly as a long, so the property must come back as a
            // boxed long.
            return (long)DataAccessHelper.GetProperty(session, datastoreMor, "Datastore", "summary.freeSpace");
        }

        /// <summary>
        /// Returns the MAC address of each physical NIC of one host, in the order the host reports
        /// them.
        /// </summary>
        public List<string> GetMacAddresses(HostBase host)
        {
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }

            var macList = new List<string>();

            // Through a management server the host is found by name; on a direct connection the
            // first host reference is used, the endpoint exposing that host itself.
            var hostMor = host.UseManagementServerConnection ?
                HostHelper.GetHostManagedObjectReferenceByHostName(session, host.HostName) :
                HostHelper.GetHostManagedObjectReferences(session).FirstOrDefault();

            // config.network.pnic is read as an array of physical NICs in one call.
            var networkPhysicalNics =
                (Vim25Api.PhysicalNic[])DataAccessHelper.GetProperty(session, hostMor, "HostSystem", "config.network.pnic");

            foreach (var physicalNic in networkPhysicalNics)
            {
                // Each NIC's mac value is added as reported, with no formatting or filtering.
                macList.Add(physicalNic.mac);
            }

            return macList;
        }
    }
}
