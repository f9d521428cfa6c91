/*
 * Reads inventory data from a VMware vSphere endpoint through the VimApi types and maps it into
 * the program's contract objects: disks, snapshots, power state, virtual machines, hosts, clusters
 * and datastores. Each query first resolves a managed object reference with a helper, then reads
 * named properties through DataAccessHelper and casts the returned object to the vim type it
 * expects. Every method uses the same session, which is held in a readonly field and set by either
 * constructor; no method changes it afterwards. Methods that take an id or host name throw
 * ArgumentNullException when it is null or empty, before any remote call.
 */
using System.Linq;
using Lannoto.Contracts.Data.Config;

using Lannoto.Providers.Vmware.Helpers;
using vim = VimApi;
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.HostManagement;
namespace Lannoto.Providers.Vmware
{
    public class QueryOperation
    {
        /// <summary>
        /// Set only by a constructor, so one instance stays bound to a single connection for all
        /// its queries.
        /// </summary>
        readonly SessionManager session;

        public QueryOperation(SessionManager session)
        {
            this.session = session;
        }
        /// <summary>
        /// Only hostUrl is checked here; username and password go to the SessionManager as given,
        /// and null is passed as its fourth argument.
        /// </summary>
        public QueryOperation(string hostUrl, string username, string password)
        {
            if (string.IsNullOrEmpty(hostUrl))
            {
                throw new ArgumentNullException("hostUrl");
            }
            session = new SessionManager(hostUrl, username, password, null);
        }

        /// <summary>
        /// Finds the VM by uuid, reads its "config" property and returns one VirtualDisk per disk
        /// device, with the device label and the backing file name.
        /// </summary>
        public List<VirtualDisk> GetVirtualDisks(string vmId)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }
            var virtualDisksAsConfigData = new List<VirtualDisk>();

            vim.ManagedObjectReference vmMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId, null);
            vim.VirtualMachineConfigInfo VMConfigInfo =
                (vim.VirtualMachineConfigInfo) DataAccessHelper.GetProperty(session, vmMor, "VirtualMachine", "config",
                                                                            null);
            // OfType drops every non-disk device in the hardware list and keeps the disks in their
            // device order.
            List<vim.VirtualDisk> vDvim = VMConfigInfo.hardware.device.OfType<vim.VirtualDisk>().ToList();

            foreach (vim.VirtualDisk vD in vDvim)
            {
                vim.VirtualDeviceBackingInfo vdcBI = vD.backing;
                // Only flat ver2 and sparse ver2 backings supply a file name; a disk with any
                // other backing gets an empty DrivePath.
                string fileName = string.Empty;
				if (vdcBI is vim.VirtualDiskFlatVer2BackingInfo) {
					vim.VirtualDiskFlatVer2BackingInfo vdcFBI = (vim.VirtualDiskFlatVer2BackingInfo)vdcBI;
					fileName = vdcFBI.fileName;
				}
				else if (vdcBI is vim.VirtualDiskSparseVer2BackingInfo) {
					vim.VirtualDiskSparseVer2BackingInfo vdcSBI = (vim.VirtualDiskSparseVer2BackingInfo)vdcBI;
					fileName = vdcSBI.fileName;
				}
				virtualDisksAsConfigData.Add(new VirtualDisk
                {
                    Label = vD.deviceInfo.label,
                    DrivePath = fileName
                });
            }

            return virtualDisksAsConfigData;
        }

        /// <summary>
        /// Returns every snapshot of the VM as a flat list. Each root is added first, then its
        /// descendants level by level, before the next root. For example, root A with children B
        /// and C, where B has child D, gives A, B, C, D. A VM with no snapshot info or no root list
        /// yields an empty list.
        /// </summary>
        public List<VirtualMachineSnapshot> GetVirtualMachineSnapshots(string vmId)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }
            var snapshots = new List<VirtualMachineSnapshot>();

            vim.ManagedObjectReference vmMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId, null);

            vim.VirtualMachineSnapshotInfo snapInfo =
                (vim.VirtualMachineSnapshotInfo) DataAccessHelper.GetProperty(session, vmMor, "VirtualMachine",
                                                                              "snapshot", null);

            if (snapInfo == null || snapInfo.rootSnapshotList == null)
            {
                return snapshots;
            }

            foreach (var tree in snapInfo.rootSnapshotList)
            {
                vim.VirtualMachineConfigInfo cfgInfo =
                    VirtualMachineHelper.GetSnapshotConfig(session, tree.snapshot, null);

                // Disks come from the snapshot's own config, not the VM's current one, so they
                // reflect the hardware at snapshot time. The key is stored as an invariant-culture
                // string.
                List<vim.VirtualDisk> vDisks =
                    cfgInfo.hardware.device.OfType<vim.VirtualDisk>().ToList();

                var diskCfgInfo = new List<VirtualDisk>();

                foreach (var disk in vDisks)
                {
                    diskCfgInfo.Add(new VirtualDisk
                    {
                        Label = disk.deviceInfo.label,
                        ControllerNumber = disk.controllerKey,
                        ID  = System.Convert.ToString(disk.key,System.Globalization.CultureInfo.InvariantCulture)
                    });
                }

                var snapshot = new VirtualMachineSnapshot()
                {
                    ID = System.Convert.ToString(tree.id, System.Globalization.CultureInfo.InvariantCulture),
                    Name = tree.name,
                    Drives = diskCfgInfo
                };

                snapshots.Add(snapshot);

                // The queue holds nodes whose children still need visiting. Each child is recorded
                // when its parent is dequeued and is then enqueued so that its own children
                // follow.
                var pending = new Queue<vim.VirtualMachineSnapshotTree>();
                pending.Enqueue(tree);
                while (pending.Count > 0)
                {
                    vim.VirtualMachineSnapshotTree curTree = pending.Dequeue();
                    // Leaf snapshots can have a null child list, so they are skipped instead of
                    // being iterated.
                    if (curTree.childSnapshotList == null) continue;
                    foreach (vim.VirtualMachineSnapshotTree childTree in curTree.childSnapshotList)
                    {
                        cfgInfo =
                            VirtualMachineHelper.GetSnapshotConfig(session, childTree.snapshot, null);

                        vDisks =
                            cfgInfo.hardware.device.OfType<vim.VirtualDisk>().ToList();

                        // A fresh list is needed for each snapshot; reusing the previous one would
                        // make several snapshots share and grow a single Drives list.
                        diskCfgInfo = new List<VirtualDisk>();

                        foreach (var disk in vDisks)
                        {
                            diskCfgInfo.Add(new VirtualDisk
                            {
                                Label = disk.deviceInfo.label,
                                ControllerNumber = disk.controllerKey,
                                ID = System.Convert.ToString(disk.key, System.Globalization.CultureInfo.InvariantCulture)
                            });
                        }

                        var snap = new VirtualMachineSnapshot()
                        {
                            ID = System.Convert.ToString(childTree.id, System.Globalization.CultureInfo.InvariantCulture),
                            Name = childTree.name,
                            Drives = diskCfgInfo
                        };
                        snapshots.Add(snap);
                        pending.Enqueue(childTree);
                    }
                }
            }

            return snapshots;
        }

        /// <summary>
        /// Returns the name of the powerState enum value from the VM's runtime info, for example
        /// "poweredOn".
        /// </summary>
        public string GetVirtualMachineState(string vmId)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }

            vim.ManagedObjectReference vmMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId, null);

            var vmRuntimeInfo =
                (vim.VirtualMachineRuntimeInfo)
                DataAccessHelper.GetProperty(session, vmMor, "VirtualMachine", "runtime", null);

            if(vmRuntimeInfo == null) {
                // The message is a code and the vmId joined by the "|^|" separator, so the caller
                // can split it back into its two parts.
                throw new Exception("ALTERR_VMWAREQUERYOPERATION_001|^|" + vmId);
            }

            return vmRuntimeInfo.powerState.ToString();
        }

        /// <summary>
        /// Lists every VM the helper returns. Name and config.uuid are fetched together in one
        /// GetProperties call per VM.
        /// </summary>
        public List<VirtualMachine> GetVirtualMachines() {

            var vms = new List<VirtualMachine>();
            var mors = VirtualMachineHelper.GetManagedObjectReferencesOfVirtualMachines(session, null);

            foreach (var mor in mors)
            {
                var vmProperties = DataAccessHelper.GetProperties(session, mor, "VirtualMachine"
                    , new[] {
                        "name"
                        , "config.uuid"
                    }
                    , null);
                // A property missing from the result leaves its field as an empty string instead
                // of failing.
                var vmName = string.Empty;
                var vmSysId = string.Empty;
                foreach (var vmProperty in vmProperties)
                {
                    switch (vmProperty.Name)
                    {
                        case "name":
                            vmName = vmProperty.Value.ToString();
                            break;
                        case "config.uuid":
                            vmSysId = vmProperty.Value.ToString();
                            break;
                    }
                }
                vms.Add(new VirtualMachine
                {
                    VirtualMachineName = vmName,
                    VirtualMachineSystemId = vmSysId
                });
            }


            return vms;
        }

        /// <summary>
        /// Resolves the host by name and returns the managementServerIp field of its
        /// HostListSummary.
        /// </summary>
        public string GetHostCluster(string hostname) {
            if (string.IsNullOrEmpty(hostname))
            {
                throw new ArgumentNullException("hostname");
            }
            vim.ManagedObjectReference hostReference = HostHelper.GetHostManagedObjectReferenceByHostName(session, hostname, null);
            return ((vim.HostListSummary)DataAccessHelper.GetProperty(session, hostReference, "HostSystem", "summary", null)).managementServerIp;

        }

        /// <summary>
        /// clusterName is passed on unchecked. For each host in the cluster's "host" property, it
        /// reads summary.config and builds a Host from it, always tagged as an ESXi host.
        /// </summary>
        public List<Host> GetHostsInCluster(string clusterName) {
            var hosts = new List<Host>();

            vim.ManagedObjectReference clusterReference = ClusterHelper.GetClusterManagedObjectReferenceByClusterName(session, clusterName, null);

            vim.ManagedObjectReference[] hostReferences = DataAccessHelper.GetPropertyMors(session, clusterReference, "ClusterComputeResource", "host", null);

            foreach (var hostReference in hostReferences)
            {
                var hostConfig =
                    (vim.HostConfigSummary)
                    DataAccessHelper.GetProperty(session, hostReference, "HostSystem", "summary.config", null);

                // Each host costs one more property read, so the number of remote calls grows with
                // the cluster size.
                hosts.Add(new Host { HostPorts = new List<int>(hostConfig.port), HostName = hostConfig.name, HostType = HostType.VmWareESXiHost });
            }

            return hosts;
        }

        /// <summary>
        /// Returns one HostCluster per cluster compute resource, with only the name filled in.
        /// </summary>
        public List<HostCluster> GetClusters() {
            var clusters = new List<HostCluster>();
            var mors = ClusterHelper.GetClusterComputeResourcesManagedObjectReferences(session, null);
            foreach (var mor in mors)
            {
                var clusterName = DataAccessHelper.GetProperty(session, mor, "ClusterComputeResource", "name", null).ToString();
                clusters.Add(new HostCluster { ClusterName = clusterName });
            }

            return clusters;
        }

        /// <summary>
        /// Reads about.name from the service instance content, so the result describes the endpoint
        /// the session is connected to.
        /// </summary>
        public string GetHostName(Host host) {
            return ((vim.AboutInfo) DataAccessHelper.GetProperty(session,
                session.ServiceInstanceMor,
                "ServiceInstance",
                "content.about",
                null)).name;
        }

        /// <summary>
        /// Looks up the host by host.HostAddress, reads its datastore references and then fetches
        /// each datastore's name separately. The names are returned in reference order.
        /// </summary>
        public List<string> GetHostDatastores(Host host) {

            var datastores = new List<string>();
            vim.ManagedObjectReference hostMor =
                HostHelper.GetHostManagedObjectReferenceByHostName(session, host.HostAddress, null);

            vim.ManagedObjectReference[] datastoreMors =
                DataAccessHelper.GetPropertyMors(session, hostMor, "HostSystem", "datastore", null);

            foreach (var datastoreMor in datastoreMors)
            {
                datastores.Add(DataAccessHelper.GetProperty(session, datastoreMor, "Datastore", "name", null).ToString());
            }

            return datastores;
        }
        
    }
}
