/*
 * Keeps a replica of a VMware virtual machine on a vSphere host and stores each replicated version
 * as a named snapshot in a chain under a root snapshot, with a leaf named current as the VM's
 * working position. AddVersion builds the VM on the first version through CreateNewVm and
 * BuildConfigSpec, and SnapshotVm adds one snapshot per version, calling ReconfigureVm when the
 * hardware must follow a newer configuration. Reopen connects the session and calls
 * InitializeRemoteVm, which finds the VM by the uuid kept in db.VmwareRemoteGuid and has
 * LoadVersionSnapshots rebuild VersionSnapshots and check the tree against Versions. Attach,
 * detach, rollback, abort, delete and finalize steps move the VM between snapshots, mostly by
 * reverting to one, removing current and creating a new current there, and update db under a lock
 * on dbPath. The cached vSphere references and currentSnapshot are shared by all of these steps
 * and are set back to null whenever the VM is destroyed, made live or cannot be loaded.
 */
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Providers.Vmware;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Providers.Vmware.vSphere;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Vim25Api;
using System.IO;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Interfaces.PathBuilders;
using static Lannoto.Base.IO.FileOp;
using Newtonsoft.Json;
using System.Globalization;
using VirtualMachine = Lannoto.Providers.Vmware.vSphere.VirtualMachine;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware
{
    /// <summary>
    /// Keeps the versions of one replica VM as vSphere snapshots instead of disk files, so the
    /// disk-file overrides throw NotSupportedException and the version overrides revert, remove and
    /// create snapshots instead.
    /// </summary>
    internal class ReplicationRepositoryProvider : Base.ReplicationRepositoryProvider
    {
        /// <summary>
        /// Cached vSphere objects for the replica, filled by InitializeRemoteVm (datacenter also by
        /// CreateNewVm) and set back to null by Reopen, Reset, Rollback and the paths that destroy
        /// or release the VM.
        /// </summary>
        private Datacenter datacenter;
        private ResourcePool resourcePool;
        private ComputeResource computeResource;
        private HostSystem host;
        /// <summary>
        /// Snapshot named rootSnapshotName at the top of the tree; it is the base for the first
        /// version and the revert target when no version remains to revert to.
        /// </summary>
        private VirtualMachineSnapshot rootSnapshot;
        /// <summary>
        /// The working leaf snapshot named currentSnapshotName; most steps revert elsewhere, remove
        /// it and create a new one, and a null value makes IsRollbackNeeded report true while
        /// versions exist.
        /// </summary>
        private VirtualMachineSnapshot currentSnapshot;

        /// <summary>
        /// LoadVersionSnapshots accepts only one top-level snapshot and it must carry this exact
        /// name, so changing the text makes every existing replica fail to load with Invalid VM
        /// state.
        /// </summary>
        private const string rootSnapshotName = "Vellarel_Replication";
        /// <summary>
        /// Matched by name in LoadVersionSnapshots, which also requires the snapshot with this name
        /// to be a childless leaf and the same object as the VM's current snapshot.
        /// </summary>
        private const string currentSnapshotName = "current";
        private bool disposed;
        /// <summary>
        /// Maps each version timestamp to its snapshot; filled by LoadVersionSnapshots and
        /// SnapshotVm and trimmed by DeleteVersion and PerformAbort. Indexing it with a version
        /// that has no snapshot throws KeyNotFoundException, which several methods rely on not
        /// happening.
        /// </summary>
        public readonly Dictionary<DateTime, VirtualMachineSnapshot> VersionSnapshots = new Dictionary<DateTime, VirtualMachineSnapshot>();

        /// <summary>
        /// TypeNameHandling.All lets the JSON carry $type names for the polymorphic Vim25 device
        /// and backing classes; DeserializeVmConfiguration screens every $type before this setting
        /// is used.
        /// </summary>
        private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

        /// <summary>
        /// Connection details, host name and datastore name for the target, set once in the
        /// constructor before Reopen first runs.
        /// </summary>
        private readonly ReplicationHostDetails ReplicationHost;

        /// <summary>
        /// Lazily walks a folder depth first, yielding children of type T and descending only into
        /// Folder children; an entity that is neither is skipped with everything below it, which is
        /// why FindHost first finds datacenters and then walks each datacenter's hostFolder.
        /// </summary>
        private static IEnumerable<T> Recurse<T>(Folder vmFolder)
            where T : class
        {
            foreach (ManagedEntity item in vmFolder.childEntity)
            {
                if (item is T)
                {
                    yield return item as T;
                }
                else if (item is Folder)
                {
                    foreach (var x in Recurse<T>((Folder)item))
                    {
                        yield return x;
                    }
                }
            }
        }

        /// <summary>
        /// Searches datacenters in order, then each compute resource in the datacenter's host
        /// folder, and returns the first host whose name matches, or the first host seen when
        /// hostName is null. The out values belong to the last datacenter and compute resource
        /// visited, so after a null return they do not describe a match.
        /// </summary>
        public static HostSystem FindHost(Folder rootFolder, string hostName, out ComputeResource computeResource, out Datacenter datacenter)
        {
            computeResource = null;
            datacenter = null;

            foreach (Datacenter possibleDatacenter in Recurse<Datacenter>(rootFolder))
            {
                datacenter = possibleDatacenter;

                foreach (ComputeResource possibleComputeResource in Recurse<ComputeResource>(datacenter.hostFolder))
                {
                    computeResource = possibleComputeResource;

                    foreach (HostSystem possibleHost in computeResource.host)
                    {
                        // A null name matches any host, so with several compute resources the
                        // chosen host depends on enumeration order.
                        if (hostName == null || possibleHost.name == hostName)
                        {
                            return possibleHost;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the replica name from config.name: the non-live suffix is 23 characters, so a
        /// longer name is cut to 57 characters before the suffix is added, giving at most 80; the
        /// live suffix is 11 characters, allowing 69.
        /// </summary>
        private static string GetReplicationVmName(VirtualMachineConfigInfo config, bool live = false)
        {
            string postfix = live ? "_replicated" : "_replicated_do_NOT_boot";

            // When going live an existing non-live suffix is stripped first, so
            // web01_replicated_do_NOT_boot becomes web01_replicated. This writes back into
            // config.name, changing the caller's object.
            if (live && config.name.EndsWith("_replicated_do_NOT_boot", StringComparison.OrdinalIgnoreCase))
            {
                config.name = config.name.Substring(0, config.name.Length - "_replicated_do_NOT_boot".Length);
            }

            return (config.name.Length > 80 - postfix.Length ? config.name.Substring(0, 80 - postfix.Length) : config.name) + postfix;
        }

        /// <summary>
        /// Screens the JSON before Json.NET builds it with TypeNameHandling.All: each $type value
        /// must resolve to a type in the Vim25 API assembly, or to a primitive or string in the
        /// core library, otherwise JsonSerializationException is thrown and nothing is
        /// deserialized.
        /// </summary>
        private static VirtualMachineConfigInfo DeserializeVmConfiguration(string vmConfiguration)
        {
            var vimAssembly = typeof(VirtualMachineConfigInfo).Assembly;
            var coreAssembly = typeof(object).Assembly;

            using (var reader = new JsonTextReader(new StringReader(vmConfiguration)))
            {
                // This pass only reads tokens to check type names; the object itself is built by
                // the full deserialization at the end.
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.PropertyName || (string)reader.Value != "$type")
                    {
                        continue;
                    }

                    // Moves to the value token that follows the $type property name.
                    reader.Read();
                    var fullName = reader.Value as string ?? string.Empty;
                    // Splits at the first comma: for "Ns.Type[], AsmName, Culture=neutral" the
                    // assembly is AsmName and the type Ns.Type[]. Without a comma the assembly
                    // stays empty, matches neither assembly below, and the name is rejected.
                    var comma = fullName.IndexOf(',');
                    var assemblyName = comma < 0 ? string.Empty : fullName.Substring(comma + 1).Split(',')[0].Trim();
                    var typeName = comma < 0 ? fullName : fullName.Substring(0, comma).Trim();
                    // Array markers are stripped so Ns.Type[][] is checked as its element type
                    // Ns.Type.
                    while (typeName.EndsWith("[]", StringComparison.Ordinal))
                    {
                        typeName = typeName.Substring(0, typeName.Length - 2);
                    }

                    // GetType with throwOnError false yields null for an unknown name, and a null
                    // type is rejected by the next check.
                    var type = assemblyName == vimAssembly.GetName().Name ? vimAssembly.GetType(typeName, false)
                        : assemblyName == coreAssembly.GetName().Name ? coreAssembly.GetType(typeName, false) : null;

                    // Core-library types pass only when primitive or string, so for example
                    // System.Object or System.DateTime named in $type is rejected.
                    if (type == null || (type.Assembly != vimAssembly && !type.IsPrimitive && type != typeof(string)))
                    {
                        throw new JsonSerializationException($"Type is not allowed in VM configuration: {fullName}");
                    }
                }
            }

            // Reached only after every $type in the text passed the screen above.
            return JsonConvert.DeserializeObject<VirtualMachineConfigInfo>(vmConfiguration, serializerSettings);
        }

        /// <summary>
        /// Creates the replica for the first version: finds the host, root resource pool and
        /// datastore, builds a spec holding only the disks listed in includedDisks, creates the VM,
        /// stores its uuid and creates the root and current snapshots before InitializeRemoteVm
        /// loads them. includedDisks maps a source disk uuid to the value that replaces it in the
        /// new disk backing.
        /// </summary>
        private void CreateNewVm(string vmConfiguration, Dictionary<string, string> includedDisks)
        {
            VirtualMachineConfigInfo config = DeserializeVmConfiguration(vmConfiguration);

            /*Check if this VM is already replicating*/
            if (remotevmuuid != null)
            {
                throw new Exception();
            }
            ComputeResource computeResource = null;
            // On vCenter the configured host name must be found; on a standalone host null picks
            // the first host. The out datacenter is written to the field, which CreateVM below
            // depends on.
            var host = FindHost(s.RootFolder, s.IsVcenter ? ReplicationHost.Host.HostName : null, out computeResource, out datacenter);
            if (host == null)
            {
                throw new Exception($"could not find host");
            }
            // The VM is created in the root resource pool of the host's compute resource.
            var rootResourcePool = computeResource.resourcePool;
            if (rootResourcePool == null)
            {
                throw new Exception($"resourcePool not found");
            }
            // The datastore is matched by name only among the datastores attached to the chosen
            // host.
            var datastore = host.datastore?.FirstOrDefault(x => x.name == ReplicationHost.DatastoreName);
            if (datastore == null)
            {
                throw new Exception($"datastore not found or is not part of the same ComputeResource as the host");
            }

            var liveVmName = GetReplicationVmName(config, false);
            var lastDatastoreName = datastore.summary.name;
            var existingDiskMapList = VirtualMachineHelper.GetVmdksData(config, null).ToList();
            var maintainSwapPath = false;
            // The helper receives the target datastore name and the disk list just read from
            // config; BuildConfigSpec then works from the same config object.
            VirtualMachineHelper.CloneVirtualMachine(config, liveVmName, lastDatastoreName, existingDiskMapList, maintainSwapPath, null);

            // The API version text is the session's major.minor, which BuildConfigSpec parses to
            // decide which version-specific fields to copy.
            VirtualMachineConfigSpec configSpec = BuildConfigSpec(s, config,
                $"{s.apiMajor}.{s.apiMinor}", includedDisks);

            // CreateVM places the VM in this datacenter's VM folder, so the datacenter returned by
            // FindHost must be the chosen host's.
            remoteVm = datacenter.vmFolder.CreateVM(configSpec, rootResourcePool, host);
            try
            {
                // The uuid is stored through remotevmuuid before any snapshot exists, so if the
                // process stops after this point Reset and Rollback can still find the VM; on an
                // exception the catch clears it again.
                remotevmuuid = remoteVm.config.uuid;
                // Root first, then current as its child, giving a root with a single current leaf.
                rootSnapshot = remoteVm.CreateSnapshot(rootSnapshotName, "Vellarel Replication root snapshot", false, false);
                currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);
                // Loads the cached host, pool and datacenter references from the new VM and
                // validates its snapshot tree.
                InitializeRemoteVm(ReplicationHost.Host.HostName);
            }
            catch
            {
                // On any failure the new VM is destroyed and the stored uuid cleared, so the next
                // AddVersion finds no replica and starts again through CreateNewVm.
                remoteVm.Destroy();
                remotevmuuid = null;
                remoteVm = null;
                computeResource = null;
                rootResourcePool = null;
                host = null;
                datacenter = null;
                throw;
            }
        }

        /// <summary>
        /// vSphere session created by Reopen and disposed by Reopen and Dispose; it stays null in
        /// Clean mode or when creating it fails.
        /// </summary>
        public VmwareSession s { get; private set; }
        /// <summary>
        /// The replica VM, or null when no uuid is stored, when the VM could not be found or
        /// loaded, or after it was destroyed or made live.
        /// </summary>
        public VirtualMachine remoteVm { get; private set; }

        /// <summary>
        /// The replica's uuid lives in db.VmwareRemoteGuid rather than in a field of this class,
        /// and each read and write takes the dbPath lock; null means no replica VM is recorded, and
        /// many methods branch on that.
        /// </summary>
        private string remotevmuuid
        {
            get
            {
                lock (dbPath)
                {
                    return db.VmwareRemoteGuid;
                }
            }

            set
            {
                lock (dbPath)
                {
                    db.VmwareRemoteGuid = value;
                }
            }
        }

        /// <summary>
        /// The disposed flag makes repeated calls no-ops; base disposal runs before the session is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            base.Dispose(disposing);

            s?.Dispose();

            disposed = true;
        }

        /// <summary>
        /// The name embeds the version's Ticks, which is how LoadVersionSnapshots links a snapshot
        /// to its version; two versions with equal Ticks would share a name, and a different format
        /// would leave existing snapshots unmatched.
        /// </summary>
        private string SnapshotName(DateTime version)
        {
            return $"LANNOTO_REPL_{version.Ticks}";
        }

        /// <summary>
        /// Rebuilds VersionSnapshots, rootSnapshot and currentSnapshot from the VM's snapshot tree
        /// and checks the tree against Versions, throwing Invalid VM state on any mismatch. It
        /// walks one tree level per version in Versions order; a version that is deleted or not
        /// fully committed may be missing, in which case the walk stays on the same level.
        /// </summary>
        private void LoadVersionSnapshots()
        {
            // Cleared first, so after an exception the dictionary holds only the versions matched
            // before it and the two snapshot references depend on where the walk stopped.
            VersionSnapshots.Clear();
            rootSnapshot = null;
            currentSnapshot = null;

            // Without a VM there is nothing to load and all references stay null.
            if (remoteVm == null)
            {
                return;
            }

            /* Snapshot tree should look like this:

                root
                    |
                    V0 
                    |not used when adding a version of a replica that has not been fully committed
                    V1
                    |not used when adding a version of a replica that has not been fully committed
                    ...
                    Vn
                    |not used when adding a version of a replica that has not been fully committed
                    Vn+1
             */

            VirtualMachineSnapshotInfo snapshots = remoteVm.snapshot;
            var versions = Versions;

            // With no versions the VM must have no snapshots at all.
            if (versions.Length == 0)
            {
                if (snapshots != null)
                {
                    throw new Exception("Invalid VM state");
                }
                return;
            }

            if (snapshots == null)
            {
                throw new Exception("Invalid VM state");
            }

            // Taken from vSphere; the checks below require it to be the childless current leaf and
            // not one of the version snapshots.
            currentSnapshot = ManagedObject.Construct<VirtualMachineSnapshot>(snapshots.currentSnapshot, s);

            // Set once a level with two children has been handled; the tree may fork only once,
            // where current sits beside the next version, as happens when AttachVersion or a
            // delete-detach reverts to an older version and creates current there.
            var seenIncompleteVersion = false;

            var rootSnapshotTree = snapshots.rootSnapshotList;

            // Exactly one top-level snapshot, named rootSnapshotName, is accepted.
            if (rootSnapshotTree == null || rootSnapshotTree.Length != 1 || rootSnapshotTree[0].name != rootSnapshotName)
            {
                throw new Exception("Invalid VM state");
            }

            rootSnapshot = ManagedObject.Construct<VirtualMachineSnapshot>(rootSnapshotTree[0].snapshot, s);

            var snapshotTree = rootSnapshotTree[0].childSnapshotList;

            for (int i = 0; i < versions.Length; i++)
            {
                var verInfo = versions[i];
                string name = SnapshotName(verInfo.Version);

                // Once snapshotTree is null the chain has ended, and any remaining fully
                // committed, non-deleted version is an error through the else branch below.
                if (snapshotTree != null)
                {
                    switch (snapshotTree.Length)
                    {
                        // Example: versions V1 and V2 with a tree root, V1, V2, current match one
                        // version per level and end on the current leaf that is checked after the
                        // loop.
                        case 1:
                            {
                                var s = snapshotTree[0];

                                if (s.name == name)
                                {
                                    VersionSnapshots.Add(verInfo.Version, ManagedObject.Construct<VirtualMachineSnapshot>(s.snapshot, this.s));

                                    snapshotTree = s.childSnapshotList;
                                }
                                else if (!verInfo.Deleted && verInfo.FullyCommitted)
                                {
                                    throw new Exception("Invalid VM state");
                                }
                                break;
                            }

                        // A fork: one child must be this version's snapshot and the other the
                        // childless current leaf equal to the VM's current snapshot; the walk then
                        // continues down the version branch only.
                        case 2:
                            {
                                if (seenIncompleteVersion)
                                {
                                    throw new Exception("Invalid VM state");
                                }

                                var s1 = snapshotTree[0];
                                var s2 = snapshotTree[1];

                                if (s1.name == name)
                                {
                                    VersionSnapshots.Add(verInfo.Version, ManagedObject.Construct<VirtualMachineSnapshot>(s1.snapshot, this.s));

                                    if (s2.name != currentSnapshotName)
                                    {
                                        throw new Exception("Invalid VM state");
                                    }
                                    if (s2.childSnapshotList != null)
                                    {
                                        throw new Exception("Invalid VM state");
                                    }
                                    if (ManagedObject.Construct<VirtualMachineSnapshot>(s2.snapshot, this.s).mor.Value != currentSnapshot.mor.Value)
                                    {
                                        throw new Exception("Invalid VM state");
                                    }

                                    snapshotTree = s1.childSnapshotList;
                                }
                                else if (s2.name == name)
                                {
                                    VersionSnapshots.Add(verInfo.Version, ManagedObject.Construct<VirtualMachineSnapshot>(s2.snapshot, this.s));

                                    if (s1.name != currentSnapshotName)
                                    {
                                        throw new Exception("Invalid VM state");
                                    }
                                    if (s1.childSnapshotList != null)
                                    {
                                        throw new Exception("Invalid VM state");
                                    }
                                    if (ManagedObject.Construct<VirtualMachineSnapshot>(s1.snapshot, this.s).mor.Value != currentSnapshot.mor.Value)
                                    {
                                        throw new Exception("Invalid VM state");
                                    }

                                    snapshotTree = s2.childSnapshotList;
                                }
                                else if (!verInfo.Deleted && verInfo.FullyCommitted)
                                {
                                    throw new Exception("Invalid VM state");
                                }

                                // Set even when neither child matched, so meeting the same two
                                // children on the next version, or having them left over after the
                                // loop, throws.
                                seenIncompleteVersion = true;
                                break;
                            }
                        // Three or more children at one level are never valid.
                        default:
                            throw new Exception("Invalid VM state");
                    }
                }
                else if (!verInfo.Deleted && verInfo.FullyCommitted)
                {
                    throw new Exception("Invalid VM state");
                }
            }

            // Without a fork the walk must end on one childless current leaf equal to the VM's
            // current snapshot.
            if (!seenIncompleteVersion)
            {
                if (snapshotTree != null)
                {
                    if (snapshotTree.Length != 1)
                    {
                        throw new Exception("Invalid VM state");
                    }

                    var s = snapshotTree[0];

                    if (s.name != currentSnapshotName)
                    {
                        throw new Exception("Invalid VM state");
                    }
                    if (s.childSnapshotList != null)
                    {
                        throw new Exception("Invalid VM state");
                    }
                    if (ManagedObject.Construct<VirtualMachineSnapshot>(s.snapshot, this.s).mor.Value != currentSnapshot.mor.Value)
                    {
                        throw new Exception("Invalid VM state");
                    }
                }
            }
            else if (snapshotTree != null)
            {
                throw new Exception("Invalid VM state");
            }

            // The VM must not sit directly on a version snapshot, because later steps remove
            // currentSnapshot and would then remove that version.
            foreach (var x in VersionSnapshots.Values)
            {
                if (currentSnapshot.mor.Value == x.mor.Value)
                {
                    throw new Exception("Invalid VM state");
                }
            }
        }

        /// <summary>
        /// Returns the datacenter holding a host with exactly this name, or null for a null name or
        /// no match; unlike FindHost a null name is not a wildcard.
        /// </summary>
        public static Datacenter FindHostDatacenter(Folder rootFolder, string hostName)
        {
            if (hostName == null)
            {
                return null;
            }

            foreach (Datacenter possibleDatacenter in Recurse<Datacenter>(rootFolder))
            {
                foreach (ComputeResource possibleComputeResource in Recurse<ComputeResource>(possibleDatacenter.hostFolder))
                {
                    foreach (HostSystem possibleHost in possibleComputeResource.host)
                    {
                        if (possibleHost.name == hostName)
                        {
                            return possibleDatacenter;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the replica by the stored uuid, caches its resource pool, compute resource, host
        /// and datacenter, enforces the host and power-state rules, then calls
        /// LoadVersionSnapshots. hostName is the configured target host.
        /// </summary>
        private void InitializeRemoteVm(string hostName)
        {
            // Once db.VmwareDirtyRemoteVm is set, every call that reaches this point throws, which
            // blocks reopening the repository while the flag stays set.
            lock (dbPath)
            {
                if (db.VmwareDirtyRemoteVm)
                {
                    throw new Exception("Cannot perform replication because the VM was previously seen in a non-powered off state");
                }
            }

            // No uuid means no replica has been created yet; the cached references stay null and
            // the first AddVersion builds one.
            if (remotevmuuid == null)
            {
                return;
            }

            remoteVm = s.GetVirtualMachineByUUID(remotevmuuid);

            var versions = Versions;

            // A missing VM is accepted when no fully committed, non-deleted version exists, or
            // when a makelive detach is pending, since make-live releases the VM from this
            // repository; otherwise the repository cannot continue.
            if (remoteVm == null)
            {
                if (versions.Any(x => x.FullyCommitted && !x.Deleted))
                {
                    string detachType;
                    lock (dbPath)
                    {
                        detachType = db.DetachType;
                    }
                    if (detachType != "makelive")
                    {
                        throw new Exception("The replicated VM could not be found on the vSphere host.");
                    }
                }

                return;
            }

            resourcePool = remoteVm.resourcePool;
            if (resourcePool == null)
            {
                throw new Exception("could not get VM resource pool");
            }

            computeResource = resourcePool.owner;
            host = ManagedObject.Construct<HostSystem>(remoteVm.runtime.host, s);
            // The datacenter is looked up from the host's name rather than from the VM's folder
            // path.
            datacenter = FindHostDatacenter(s.RootFolder, host.name);

            // On vCenter the VM may run on another host only if the configured host belongs to the
            // same compute resource, for example a cluster in which the VM moved between members.
            if (s.IsVcenter)
            {
                if (host.name != hostName)
                {
                    if (Array.Find(computeResource.host, x => x.name == hostName) == null)
                    {
                        throw new Exception("VM has moved to a different compute resource to the original host");
                    }
                }
            }

            // In Add mode a replica that is neither powered off nor attached is marked dirty
            // before throwing, so the check at the top also rejects later sessions.
            if (mode == ReplicationOpenMode.Add)
            {
                if (remoteVm.runtime.powerState != VirtualMachinePowerState.poweredOff && !IsVmAttached)
                {
                    lock (dbPath)
                    {
                        db.VmwareDirtyRemoteVm = true;
                    }
                    throw new Exception("Cannot perform replication if the replication VM is not powered off");
                }
            }

            // Runs last, so the snapshot tree is validated only after the VM passed the host and
            // power checks.
            LoadVersionSnapshots();
        }

        /// <summary>
        /// Adds the snapshot for version on top of previousVersion's snapshot, or the root when
        /// previousVersion is default: reverts there, removes the old current, optionally
        /// reconfigures the hardware to config, then creates the version snapshot and a new
        /// current. A new vSphere snapshot becomes a child of the VM's current snapshot, which is
        /// why the revert comes first.
        /// </summary>
        private void SnapshotVm(DateTime previousVersion, DateTime version, VirtualMachineConfigInfo config)
        {
            // Checked again because the VM may have been powered on since InitializeRemoteVm ran.
            if (mode == ReplicationOpenMode.Add)
            {
                if (remoteVm.runtime.powerState != VirtualMachinePowerState.poweredOff)
                {
                    lock (dbPath)
                    {
                        db.VmwareDirtyRemoteVm = true;
                    }
                    throw new Exception("Cannot perform replication if the replication VM is not powered off");
                }
            }

            VirtualMachineSnapshot snapshot;
            // A default previousVersion marks the first version, based on the root; otherwise the
            // previous version must already have a snapshot in VersionSnapshots.
            if (previousVersion == default(DateTime))
            {
                snapshot = rootSnapshot;
            }
            else if (!VersionSnapshots.TryGetValue(previousVersion, out snapshot))
            {
                throw new Exception("Could not find vm snapshot");
            }

            // current tracks what the catch must remove: first the old current snapshot, then
            // nothing once it is gone, then the new version snapshot, then the new current.
            var current = currentSnapshot;
            try
            {
                snapshot.Revert(null, true);
                // Both references are cleared once the old current is removed, so the catch does
                // not try to remove it a second time.
                currentSnapshot.Remove(true, true);
                current = null;
                currentSnapshot = null;

                if (config != null)
                {
                    // Only later versions pass a config; the first version's VM was already built
                    // from it in CreateNewVm.
                    ReconfigureVm(config, version);
                }

                // The name comes from SnapshotName and is what LoadVersionSnapshots matches; the
                // description is the version text in the invariant culture.
                current = remoteVm.CreateSnapshot(SnapshotName(version), version.ToString(CultureInfo.InvariantCulture), false, false);
                VersionSnapshots.Add(version, current);

                current = currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);
            }
            catch
            {
                // On failure the VM is put back on the base snapshot, whatever current tracks is
                // removed, a fresh current is created, and the exception is rethrown.
                snapshot.Revert(null, true);
                if (current != null)
                {
                    current.Remove(true, true);
                    currentSnapshot = null;
                }

                currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);
                throw;
            }
        }

        /// <summary>
        /// Copied from the replication host details in the constructor and not changed afterwards.
        /// </summary>
        public HostOperatingSystemType HostOs { get; }

        /// <summary>
        /// Passes fixed flags and null-returning callbacks to the base class, then opens the
        /// vSphere side through Reopen; if Reopen throws the object is disposed before the
        /// exception is rethrown.
        /// </summary>
        public ReplicationRepositoryProvider(
            Guid serverId,
            Guid instanceId,
            VmIdentifier vm,
            BackupLocation location,
            ReplicationHostDetails replicationHost,
            ReplicationOpenMode mode,
            Contracts.IReplicationAllowedOperationsProvider allowedOperationsProvider,
            IDisposableTemporaryFolderProvider tempFolder,
            ILogProvider logger)
            : base(serverId, instanceId, vm, location, mode, true, false,
                  (x, y) => null, x => null, allowedOperationsProvider, tempFolder, logger)
        {
            // Checked first because HostOs and Reopen both dereference it.
            if (replicationHost == null)
            {
                throw new ArgumentNullException(nameof(replicationHost));
            }

            HostOs = replicationHost.Host.HostOperatingSystemType;

            ReplicationHost = replicationHost;

            try
            {
                Reopen();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Drops every cached vSphere reference and the session, then reconnects and reloads unless
        /// the mode is Clean. Failures while connecting or loading are caught without rethrowing
        /// and leave the references null, so later calls find remotevmuuid set but remoteVm null
        /// and throw The replicated VM could not be found.
        /// </summary>
        protected override void Reopen()
        {
            remoteVm = null;
            resourcePool = null;
            computeResource = null;
            host = null;
            datacenter = null;
            VersionSnapshots.Clear();
            rootSnapshot = null;
            currentSnapshot = null;

            s?.Dispose();
            s = null;

            // Clean mode works without a vSphere session, so s stays null.
            if (mode == ReplicationOpenMode.Clean)
            {
                return;
            }

            try
            {
                // The session is opened with the user name and password from the host's
                // credential.
                var user = ReplicationHost.Host.Credential as UserAccountCredential;
                s = new VmwareSession(ReplicationHost.Host.HostAddress, null,
                    user.Username, user.Password, ReplicationHost.Host.HostPorts, "", "", true);

                InitializeRemoteVm(ReplicationHost.Host.HostName);
            }
            catch
            {
                remoteVm = null;
                remoteVm = null;
                resourcePool = null;
                computeResource = null;
                host = null;
                datacenter = null;
                VersionSnapshots.Clear();
                rootSnapshot = null;
                currentSnapshot = null;
            }
        }

        /// <summary>
        /// Destroys the replica VM when the stored uuid still resolves, ignoring lookup errors, and
        /// then clears every cached reference.
        /// </summary>
        protected override void Reset(CancellationToken cancelToken)
        {
            if (remotevmuuid != null)
            {
                VirtualMachine vm = null;

                try
                {
                    vm = s.GetVirtualMachineByUUID(remotevmuuid);
                }
                catch
                {
                }

                vm?.Destroy();
            }
            remoteVm = null;
            resourcePool = null;
            computeResource = null;
            host = null;
            datacenter = null;
            VersionSnapshots.Clear();
            rootSnapshot = null;
            currentSnapshot = null;
        }

        /// <summary>
        /// Boots the replica at a chosen version: checks and locks the window of versions that
        /// version's files depend on, reverts the VM to the version's snapshot, gives it a fresh
        /// current snapshot and powers it on. If anything after the lock fails, finally releases
        /// the window. Returns Guid.Empty.
        /// </summary>
        public override Guid AttachVersion(DateTime version, string attachVmName, CancellationToken token)
        {
            var method = MethodBase.GetCurrentMethod();

            if (mode != ReplicationOpenMode.Attach)
            {
                throw new Exception("repository must be opened in Attach mode");
            }

            // A stored uuid without a VM means Reopen could not find or load the replica.
            if (remotevmuuid != null && remoteVm == null)
            {
                throw new Exception("The replicated VM could not be found on the vSphere host.");
            }

            // The version must be non-default and in UTC; otherwise an argument exception is
            // thrown before any state changes.
            if (version == default(DateTime))
            {
                throw new ArgumentNullException(nameof(version));
            }
            if (version.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(nameof(version));
            }

            ReplicationFile[] files = null;
            ReplicationVersion attachReplicationVersion = default(ReplicationVersion);

            token.ThrowIfCancellationRequested();

            PerformTransaction(
                () =>
                {
                    var vers = db.Versions.ToArray();

                    // Only one attach at a time, and none while any version is still being
                    // written.
                    if (vers.Any(x => x.Locked))
                    {
                        throw new Exception("A VM has already been attached in this session");
                    }

                    if (vers.Any(x => !x.FullyCommitted))
                    {
                        throw new Exception("A VM is currently being replicated");
                    }

                    attachReplicationVersion = Array.Find(vers, x => x.Version == version);
                    if (attachReplicationVersion == default(ReplicationVersion))
                    {
                        throw new Exception("could not find version in database");
                    }

                    // The window starts at the oldest StartVersion among the version's files.
                    // Example: versions V1 to V5 with V4's files starting at V2 and V3 give V2 to
                    // V4, and each version in it must be unlocked and fully committed. SkipWhile
                    // and TakeWhile give that window when vers is in ascending order.
                    var startVersion = db.Files(version).Min(x => x.StartVersion);

                    foreach (var ver in vers.SkipWhile(x => x.Version < startVersion).TakeWhile(x => x.Version <= version))
                    {
                        if (ver.Locked)
                        {
                            throw new Exception($"version is locked: {ver.Version}");
                        }

                        if (!ver.FullyCommitted)
                        {
                            throw new Exception($"version is not fully committed: {ver.Version}");
                        }
                    }

                    db.LockVersionsRange(startVersion, version);

                    files = db.Files(version).ToArray();

                    // A powered-on replica is marked dirty and refused, so InitializeRemoteVm
                    // rejects later sessions as well.
                    if (remoteVm.runtime.powerState != VirtualMachinePowerState.poweredOff)
                    {
                        db.VmwareDirtyRemoteVm = true;
                        throw new Exception("Cannot attach replication VM because it is currently powered on");
                    }
                });

            token.ThrowIfCancellationRequested();

            var attachComplete = false;
            var powerOn = false;
            try
            {
                // Configuration-version compatibility with the host is checked before the VM is
                // touched.
                AllowedOperationsProvider.PerformAttachConfigurationVersionChecks(attachReplicationVersion.ConfigurationVersion,
                    BackupControllerOptions.MaxSupportedVmConfigVersion, logger, ReplicationHost);



                /*Revert to snapshot to clean up possibility of leftover log files from a previous power off*/
                VersionSnapshots[version].Revert(null, true);
                // Creating current after the revert makes it a child of the attached version,
                // which can leave the single fork that LoadVersionSnapshots accepts.
                currentSnapshot.Remove(true, true);
                currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);
                // attachComplete is set only after PowerOn returns, so a power-on failure still
                // releases the locked window.
                remoteVm.PowerOn(null);
                attachComplete = true;
                powerOn = true;
                return Guid.Empty;
            }
            catch (OperationCanceledException ex)
            {
                logger.Trace(this, method, "operation was canceled", ex);
                throw;
            }
            finally
            {
                // Recomputes the same StartVersion window that was locked inside the transaction.
                if (!attachComplete)
                {
                    lock (dbPath)
                    {
                        // unlock
                        db.UnlockVersionsRange(db.Files(version).Min(x => x.StartVersion), version);
                    }
                }
            }
        }

        /// <summary>
        /// Ends an attach either by turning the booted replica into a standalone VM (makeLive) or
        /// by discarding what ran (delete). The choice is written to db.DetachType before any work,
        /// so a repeated call must make the same choice and Rollback can finish an interrupted
        /// detach.
        /// </summary>
        public override void DetachVersion(bool delete, bool makeLive, bool force, CancellationToken token)
        {
            var method = MethodBase.GetCurrentMethod();

            if (mode != ReplicationOpenMode.Attach)
            {
                throw new Exception("repository must be opened in Attach mode");
            }

            // Exactly one of makeLive and delete must be true.
            if (makeLive == delete)
            {
                throw new Exception("must either make live or delete");
            }

            lock (dbPath)
            {
                if (!IsVmAttached)
                {
                    throw new Exception("A VM is not attached");
                }

                // A null DetachType means no detach was started; a stored value that differs from
                // the request is rejected.
                var existingDetachType = db.DetachType;

                if (existingDetachType == null)
                {
                    db.DetachType = delete ? "delete" : "makelive";
                }
                else if (existingDetachType == "delete" && makeLive ||
                    existingDetachType == "makelive" && delete)
                {
                    throw new Exception("Detach type must be: " + existingDetachType);
                }

                var vers = Versions;

                // Make-live order: mark every version deleted, rename the VM with the live suffix,
                // remove all its snapshots, then in one transaction delete the versions and clear
                // the stored uuid. If this stops midway, DetachType stays makelive and Rollback
                // removes the snapshots and versions.
                if (makeLive)
                {
                    PerformTransaction(
                        () =>
                        {
                            // Versions are handled newest first, the reverse of vers.
                            foreach (var ver in Enumerable.Reverse(vers))
                            {
                                db.MarkVersionDeleted(ver.Version);
                            }
                        });

                    // The live name strips the do-not-boot suffix and adds _replicated, for
                    // example web01_replicated_do_NOT_boot becomes web01_replicated.
                    remoteVm?.ReconfigVM(new VirtualMachineConfigSpec()
                    {
                        name = GetReplicationVmName(remoteVm.config, true)
                    });

                    remoteVm?.RemoveAllSnapshots();

                    PerformTransaction(
                        () =>
                        {
                            // Clearing the uuid releases the VM from this repository; it is not
                            // destroyed and stays on the host under its new name.
                            remotevmuuid = null;

                            foreach (var ver in Enumerable.Reverse(vers))
                            {
                                db.DeleteVersion(ver.Version);
                            }

                            db.ClearMappingDatabases();

                            AttachExtraDetails = new ReplicationExtraDetails();
                            AttachFolder = string.Empty;
                            AttachName = string.Empty;
                            AttachGuid = default(Guid);

                            VolatileLiveFolder = string.Empty;
                            VolatileLiveFolderCustomerName = string.Empty;
                            VolatileLiveFolderVmName = string.Empty;

                            db.DetachType = null;
                        });

                    remoteVm = null;
                    computeResource = null;
                    resourcePool = null;
                    host = null;

                    // The local configuration, chain and mapping folders for this VM are cleaned
                    // up after the records are gone.
                    CleanupFolder(Paths.ConfigRootFolder(Vm));
                    CleanupFolder(Paths.ChainRootFolder(Vm));
                    CleanupFolder(Paths.MappingRootFolder(Vm));
                }
                else
                {
                    // Delete path: the attached version is the last locked one; the VM is powered
                    // off and moved back to the newest fully committed, non-deleted version with a
                    // fresh current, which discards what ran during the attach.
                    var attachedVersion = vers.Last(x => x.Locked);

                    if (remoteVm.runtime.powerState != VirtualMachinePowerState.poweredOff)
                    {
                        remoteVm.PowerOff();
                    }

                    var lastVersion = vers.Last(x => !x.Deleted && x.FullyCommitted);
                    VersionSnapshots[lastVersion.Version].Revert(null, true);
                    currentSnapshot?.Remove(true, true);
                    currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);

                    // The unlock uses the same StartVersion window that AttachVersion locked.
                    PerformTransaction(
                        () =>
                        {
                            db.UnlockVersionsRange(
                                db.Files(attachedVersion.Version).Min(x => x.StartVersion),
                                attachedVersion.Version);

                            AttachExtraDetails = new ReplicationExtraDetails();
                            AttachFolder = string.Empty;
                            AttachName = string.Empty;
                            AttachGuid = default(Guid);

                            db.DetachType = null;
                        });
                }
            }

        }

        /// <summary>
        /// Returns the file's source path for version; isVirtual is set true and isVhdx false, and
        /// a FileId of 0 is treated as no such file in that version.
        /// </summary>
        public override string FilePathForUpdate(ulong fileId, DateTime version, out bool isVirtual,
            out bool isVhdx)
        {
            isVirtual = true;
            isVhdx = false;
            var file = Array.Find(Files(version), x => x.FileId == fileId);

            if (file.FileId == 0)
            {
                throw new Exception("invalid file");
            }

            return file.FileSourcePath;
        }

        /// <summary>
        /// Beyond the base condition and a non-Clean state, rollback is needed when no versions
        /// exist but a replica uuid is stored or a makelive detach is pending, or when versions
        /// exist but currentSnapshot is null, as when loading or a snapshot step stopped early.
        /// </summary>
        public override bool IsRollbackNeeded
        {
            get
            {
                if (!base.IsRollbackNeeded && State == VmFolderState.Clean)
                {
                    if (Versions.Length == 0)
                    {
                        return remotevmuuid != null || db.DetachType == "makelive";
                    }

                    return currentSnapshot == null;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the replica to a consistent state in Add mode under the rollback lock, and logs
        /// and returns without error when the lock is refused. Cases are handled in this order: no
        /// versions, a pending makelive detach, a pending delete detach, and otherwise leftover
        /// deleted or uncommitted versions.
        /// </summary>
        public override void Rollback(CancellationToken token)
        {
            var method = MethodBase.GetCurrentMethod();

            if (mode != ReplicationOpenMode.Add)
            {
                throw new Exception("repository must be opened in Add mode to perform rollback");
            }

            if (!IsRollbackNeeded)
            {
                return;
            }

            bool lockAcquired;
            // The lock is taken under dbPath and released in finally, whatever happens below.
            lock (dbPath)
            {
                lockAcquired = db.AcquireRollbackLock(mode, ServerId, ServerInstance, token);
            }

            if (!lockAcquired)
            {
                logger.Trace(this, method, $"rollback cannot be performed because an add session is in progress");
                return;
            }

            try
            {
                if (IsVmAttached)
                {
                    throw new Exception("Cannot perform rollback while VM is attached");
                }

                var versions = Versions;

                // No versions but a stored uuid means a replica exists without any surviving
                // version, so it is destroyed and forgotten.
                if (versions.Length == 0)
                {
                    if (remotevmuuid != null)
                    {
                        remoteVm?.Destroy();

                        PerformTransaction(
                            () =>
                            {
                                db.DetachType = null;
                                remotevmuuid = null;
                            });

                        VersionSnapshots.Clear();
                        remoteVm = null;
                        currentSnapshot = null;
                        computeResource = null;
                        resourcePool = null;
                        host = null;
                    }

                    State = VmFolderState.Clean;

                    return;
                }

                // A pending make-live is finished the way DetachVersion would: snapshots removed,
                // versions deleted and the uuid cleared, with the VM left on the host.
                if (db.DetachType == "makelive")
                {
                    remoteVm?.RemoveAllSnapshots();
                    PerformTransaction(
                        () =>
                        {
                            foreach (var ver in versions)
                            {
                                db.DeleteVersion(ver.Version);
                            }

                            db.DetachType = null;
                            remotevmuuid = null;
                            State = VmFolderState.Clean;
                        });
                    VersionSnapshots.Clear();
                    remoteVm = null;
                    currentSnapshot = null;
                    computeResource = null;
                    resourcePool = null;
                    host = null;

                    return;
                }
                else if (db.DetachType == "delete")
                {
                    // A pending delete-detach powers the VM off, moves it back to the attached
                    // version's snapshot with a fresh current and releases that version's locked
                    // window.
                    var attachedVersion = versions.Last(x => x.Locked);

                    if (remoteVm.runtime.powerState != VirtualMachinePowerState.poweredOff)
                    {
                        remoteVm.PowerOff();
                    }

                    var snapshot = VersionSnapshots[attachedVersion.Version];
                    snapshot.Revert(null, true);
                    currentSnapshot?.Remove(true, true);
                    currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);

                    PerformTransaction(
                        () =>
                        {
                            db.UnlockVersionsRange(
                                db.Files(attachedVersion.Version).Min(x => x.StartVersion),
                                attachedVersion.Version);

                            AttachExtraDetails = new ReplicationExtraDetails();
                            AttachFolder = string.Empty;
                            AttachName = string.Empty;
                            AttachGuid = default(Guid);

                            db.DetachType = null;
                        });
                    State = VmFolderState.Clean;
                    return;
                }

                // General case: the VM is moved to the root and current removed, so none of the
                // version snapshots removed next is the VM's position; then snapshots and records
                // of deleted versions, and after them of uncommitted versions, are removed.
                rootSnapshot?.Revert(null, true);
                currentSnapshot?.Remove(true, true);
                currentSnapshot = null;

                foreach (var ver in versions.Where(x => x.Deleted))
                {
                    if (VersionSnapshots.TryGetValue(ver.Version, out var snap))
                    {
                        snap.Remove(false, true);
                    }
                }

                PerformTransaction(
                    () =>
                    {
                        foreach (var ver in versions.Where(x => x.Deleted))
                        {
                            db.DeleteVersion(ver.Version);
                        }
                    });

                // Versions is read again after each transaction so the next pass works on what is
                // left.
                versions = Versions;

                foreach (var ver in versions.Where(x => !x.FullyCommitted))
                {
                    if (VersionSnapshots.TryGetValue(ver.Version, out var snap))
                    {
                        snap.Remove(false, true);
                    }
                }

                PerformTransaction(
                    () =>
                    {
                        foreach (var ver in versions.Where(x => !x.FullyCommitted))
                        {
                            db.DeleteVersion(ver.Version);
                        }
                    });

                versions = Versions;

                // With no versions left the replica itself is destroyed; otherwise the VM reverts
                // to the snapshot of the last entry of Versions and gets a new current.
                if (versions.Length == 0)
                {
                    remoteVm?.Destroy();

                    PerformTransaction(
                        () =>
                        {
                            db.DetachType = null;
                            remotevmuuid = null;
                        });

                    VersionSnapshots.Clear();
                    remoteVm = null;
                    currentSnapshot = null;
                    computeResource = null;
                    resourcePool = null;
                    host = null;
                }
                else
                {
                    VersionSnapshots[versions[versions.Length - 1].Version].Revert(null, true);
                    currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);
                }

                State = VmFolderState.Clean;
            }
            finally
            {
                lock (dbPath)
                {
                    db.ReleaseRollbackLock();
                }
            }
        }

        /// <summary>
        /// After the base maintenance, repeatedly calls db.ChooseVersionToDelete, marks the chosen
        /// version deleted in a transaction and removes it through DeleteVersion, stopping when a
        /// default timestamp comes back. Marking first leaves a deleted version for Rollback to
        /// clean up if the removal stops midway.
        /// </summary>
        protected override void PerformMaintenance(CancellationToken token)
        {
            var method = MethodBase.GetCurrentMethod();
            logger.Trace(this, method, "performing maintenance");

            base.PerformMaintenance(token);

            bool shouldBreak = false;
            while (true)
            {
                var versionToDelete = default(DateTime);

                PerformTransaction(() =>
                {
                    versionToDelete = db.ChooseVersionToDelete();
                    logger.Trace(this, method, "version to delete: " + ReplicationRepositoryPathProvider.FormatDateTime(versionToDelete));

                    if (versionToDelete == default(DateTime))
                    {
                        logger.Trace(this, method, "nothing to delete");

                        shouldBreak = true;
                        return;
                    }

                    logger.Trace(this, method, "marking version as deleted");
                    db.MarkVersionDeleted(versionToDelete);
                });

                if (shouldBreak)
                {
                    break;
                }

                logger.Trace(this, method, "deleting");
                DeleteVersion(versionToDelete, token);
            }

            logger.Trace(this, method, "maintenance complete");
        }

        /// <summary>
        /// Versions here are snapshots rather than disk files, so these disk-building hooks throw
        /// NotSupportedException.
        /// </summary>
        protected override void CreateDifferencingDisk(bool vhdx, string newFilePath, string previousVersionFilePath,
            long size)
        {
            throw new NotSupportedException();
        }

        protected override void CreateFullDisk(bool vhdx, string newFilePath, long size, int blockSize,
            Guid newGuid, int sectorSize)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes one version snapshot: marks the version deleted and sets Merging, reverts to an
        /// older version (the first entry of Versions older than version) or the root, removes
        /// current and then the version snapshot, reverts to the newest fully committed,
        /// non-deleted version, creates a new current and finally calls db.DeleteVersion.
        /// </summary>
        protected override void DeleteVersion(DateTime version, CancellationToken token)
        {
            var method = MethodBase.GetCurrentMethod();

            if (remotevmuuid != null && remoteVm == null)
            {
                throw new Exception("The replicated VM could not be found on the vSphere host.");
            }

            logger.Trace(this, method, "deleting version " + ReplicationRepositoryPathProvider.FormatDateTime(version));

            lock (dbPath)
            {
                db.MarkVersionDeleted(version);
            }

            logger.Trace(this, method, "version marked deleted");

            token.ThrowIfCancellationRequested();

            State = VmFolderState.Merging;
            logger.Trace(this, method, "state changed to MERGING");

            token.ThrowIfCancellationRequested();

            // Both lookups run before any snapshot changes; indexing VersionSnapshots throws if
            // the version has no snapshot.
            ReplicationVersion nextVer = Array.Find(Versions, x => x.Version < version);
            var verSnap = VersionSnapshots[version];

            (nextVer.Version == default(DateTime) ? rootSnapshot : VersionSnapshots[nextVer.Version]).Revert(null, true);
            // The VM is moved off the version being removed and its current leaf is removed before
            // the version snapshot itself.
            currentSnapshot.Remove(true, true);

            verSnap.Remove(false, true);

            VersionSnapshots.Remove(version);

            // Recomputed after the removal; with no committed version left the VM goes back to the
            // root.
            nextVer = Versions.LastOrDefault(x => x.FullyCommitted && !x.Deleted);
            VirtualMachineSnapshot snapshot;
            if (nextVer.Version == default(DateTime))
            {
                snapshot = rootSnapshot;
            }
            else
            {
                snapshot = VersionSnapshots[nextVer.Version];
            }
            snapshot.Revert(null, true);
            currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);

            // The record is deleted only after the snapshot work succeeded; an earlier failure
            // leaves it marked deleted for Rollback.
            lock (dbPath)
            {
                db.DeleteVersion(version);
            }
        }

        /// <summary>
        /// Detach runs through DetachVersion instead, so this hook throws NotSupportedException.
        /// </summary>
        protected override void DetachIfAttached(bool forceRelease, bool forceShutdown, Guid attachGuid)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reverts to the finished version's snapshot and replaces current under it, the same
        /// revert, remove, create sequence used elsewhere to reposition the VM.
        /// </summary>
        protected override void FinalizeFiles(DateTime version, CancellationToken token)
        {
            VersionSnapshots[version].Revert(null, true);
            currentSnapshot.Remove(true, true);
            currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);
        }

        /// <summary>
        /// Returns empty results; AttachVersion performs the attach itself from snapshots.
        /// </summary>
        protected override Guid PrepareVmForAttach(DateTime version, string vmFolder, string defaultGuid,
            out Tuple<string, string, string>[] configPaths, out SortedList<string, string> substitutions)
        {
            configPaths = null;
            substitutions = null;

            return default(Guid);
        }

        /// <summary>
        /// Undoes the version reported by db.UncommittedVersion. Without any fully committed
        /// version the whole replica is destroyed and its uuid cleared; otherwise the VM reverts to
        /// the latest committed version, the aborted version's snapshot or else current is removed,
        /// and a new current is created. The version record is deleted last.
        /// </summary>
        protected override void PerformAbort(CancellationToken token)
        {
            var method = MethodBase.GetCurrentMethod();
            token.ThrowIfCancellationRequested();

            if (State == VmFolderState.Clean)
            {
                logger.Trace(this, method, "state is CLEAN. nothing to abort");
                return;
            }

            token.ThrowIfCancellationRequested();

            logger.Trace(this, method, "retrieving uncommitted version");
            DateTime version;
            bool milestone;

            lock (dbPath)
            {
                db.UncommittedVersion(out version, out milestone);
            }

            logger.Trace(this, method, "version retrieved: " + ReplicationRepositoryPathProvider.FormatDateTime(version) + (milestone ? " - milestone" : ""));

            token.ThrowIfCancellationRequested();

            ReplicationVersion lastver = Versions.LastOrDefault(x => x.FullyCommitted);
            // LastOrDefault with no match gives the default value, meaning nothing was ever
            // committed.
            if (lastver == default(ReplicationVersion))
            {
                remotevmuuid = null;
                remoteVm?.Destroy();
                remoteVm = null;
                computeResource = null;
                resourcePool = null;
                host = null;
            }
            else
            {
                VersionSnapshots[lastver.Version].Revert(null, true);

                // If SnapshotVm got as far as creating the version snapshot, that snapshot is
                // removed and dropped from VersionSnapshots; otherwise current is removed.
                if (VersionSnapshots.TryGetValue(version, out var snapshot))
                {
                    snapshot.Remove(true, true);
                    VersionSnapshots.Remove(version);
                }
                else
                {
                    currentSnapshot.Remove(true, true);
                }

                currentSnapshot = remoteVm.CreateSnapshot(currentSnapshotName, "", false, false);
            }

            logger.Trace(this, method, "deleting version");
            lock (dbPath)
            {
                db.DeleteVersion(version);
            }

            logger.Trace(this, method, "version deleted");
        }

        /// <summary>
        /// Add mode only: reports WaitingForRollback, then, unless the state is already Clean,
        /// flushes queued work, runs PerformAbort and sets the state to Clean, and reports Aborted
        /// either way. Any other mode throws NotSupportedException; cancellation is checked between
        /// steps.
        /// </summary>
        internal override void AbortVersion(Action<ReplicationSessionStatus> stateChange, CancellationToken token, Action flushQueue)
        {
            var method = MethodBase.GetCurrentMethod();


            if (mode == ReplicationOpenMode.Add)
            {
                logger.Trace(this, method, "setting session state to WaitingForRollback");
                stateChange(ReplicationSessionStatus.WaitingForRollback);

                token.ThrowIfCancellationRequested();

                if (State == VmFolderState.Clean)
                {
                    logger.Trace(this, method, "state is clean, nothing to abort");
                    stateChange(ReplicationSessionStatus.Aborted);
                    logger.Trace(this, method, "session state set to Aborted");
                    return;
                }

                logger.Trace(this, method, "flushing queue");
                // The queue is flushed before PerformAbort changes snapshots and records.
                flushQueue();
                logger.Trace(this, method, "queue flushed");

                token.ThrowIfCancellationRequested();

                logger.Trace(this, method, "aborting");

                PerformAbort(token);

                logger.Trace(this, method, "aborted");

                token.ThrowIfCancellationRequested();

                State = VmFolderState.Clean;
            }
            else
            {
                throw new NotSupportedException($"invalid enum state: {mode}");
            }

            stateChange(ReplicationSessionStatus.Aborted);
            logger.Trace(this, method, "session state set to Aborted");
        }

        /// <summary>
        /// Starts a new uncommitted version: validates mode and inputs, records the version and its
        /// file ids through db.AddVersion inside a transaction, builds the replica VM for the very
        /// first version, then adds the version's snapshot with SnapshotVm. Returns the file ids
        /// that db.AddVersion produced.
        /// </summary>
        internal override Dictionary<string, ulong> AddVersion(ReplicationFileDescriptor[] fileDescriptors,
            DateTime versionTimestamp, bool isMilestone, bool isAppConsistent, ReplicationExtraDetails extraDetails,
            string OSExtraDetails, string configurationVersion, string vmConfiguration)
        {
            var method = MethodBase.GetCurrentMethod();

            // Checked before anything is recorded for the new version.
            if (remotevmuuid != null && remoteVm == null)
            {
                throw new Exception("The replicated VM could not be found on the vSphere host.");
            }

            if (mode != ReplicationOpenMode.Add)
            {
                throw new Exception("repository must be opened in Add mode");
            }

            logger.Trace(this, method,
                $"adding new version {ReplicationRepositoryPathProvider.FormatDateTime(versionTimestamp)}\nmilestone: {isMilestone}\nappConsistent: {isAppConsistent}");
            if (extraDetails == null || !extraDetails.IsValid)
            {
                throw new ArgumentNullException(nameof(extraDetails));
            }

            var folder = extraDetails.VmName;

            logger.Trace(this, method, "starting transaction");

            Dictionary<string, ulong> fileIds = null;
            DateTime previousVersion = default(DateTime);

            // The configuration is parsed and screened up front, so a rejected configuration fails
            // before the transaction changes any state.
            if (vmConfiguration == null)
            {
                throw new ArgumentNullException();
            }
            var config = DeserializeVmConfiguration(vmConfiguration);
            PerformTransaction(
                () =>
                {
                    // An unfinished earlier session or an attached VM blocks a new version.
                    if (IsRollbackNeeded)
                    {
                        throw new Exception("Rollback is needed");
                    }

                    if (IsVmAttached)
                    {
                        throw new Exception("A VM is currently attached");
                    }

                    var committedVersionsCount = db.CommittedVersionsCount;

                    logger.Trace(this, method, $"committed versions count: {committedVersionsCount}");

                    // previousVersion stays default when nothing is committed yet, and that is
                    // what selects the create-VM path below.
                    previousVersion = committedVersionsCount == 0 ? default(DateTime) : db.LatestCommittedVersion;

                    logger.Trace(this, method, "previous version: " + ReplicationRepositoryPathProvider.FormatDateTime(previousVersion));

                    // State becomes Updating inside the same transaction as the new version
                    // record.
                    State = VmFolderState.Updating;
                    logger.Trace(this, method, "state set to UPDATING");

                    fileIds = db.AddVersion(fileDescriptors, versionTimestamp, isMilestone, isAppConsistent, configurationVersion);
                    logger.Trace(this, method, "new version created in database");

                    foreach (var x in fileIds)
                    {
                        logger.Trace(this, method, $"fileId: ({x.Value:X16}) {x.Value,20} - {x.Key}");
                    }
                    logger.Trace(this, method, "file id list complete");

                    db.TempExtraDetails = extraDetails;
                    logger.Trace(this, method, "saved extraDetails in db: " + JsonConvert.SerializeObject(extraDetails));

                    // A null OS detail is stored as an empty string.
                    string tempOsString = OSExtraDetails ?? String.Empty;
                    TempOsExtraInfo = tempOsString;
                    OsExtraInfo = tempOsString;
                    logger.Trace(this, method, "Saved ExtraInfo in DB: " + OSExtraDetails);

                });

            // First version: each map key is the file Identifier cut at the first dot and then the
            // first backslash, so abc\def.vmdk gives abc, and BuildConfigSpec looks disk uuids up
            // by these keys case-insensitively; duplicate keys make ToDictionary throw. Values are
            // the full source paths.
            if (previousVersion == default(DateTime))
            {
                CreateNewVm(vmConfiguration, Files(versionTimestamp)
                    .ToDictionary(x => x.Identifier.Split('.')[0].Split('\\')[0], x => x.FileSourcePath,
                    StringComparer.OrdinalIgnoreCase));
            }

            try
            {
                // Later versions pass the config so SnapshotVm reconfigures the hardware; the
                // first passes null because CreateNewVm already applied it.
                SnapshotVm(previousVersion, versionTimestamp, previousVersion == default(DateTime) ? null : config);
            }
            catch when (previousVersion == default(DateTime))
            {
                // Only a failure on the first version destroys the just-created VM and clears its
                // uuid; on later versions the exception propagates and the VM is kept.
                remoteVm.Destroy();
                remotevmuuid = null;
                remoteVm = null;
                computeResource = null;
                resourcePool = null;
                host = null;
                throw;
            }

            // Milestones get an empty VM details file under the folder named by
            // extraDetails.VmName; a failure here is only logged and does not fail the version.
            if (isMilestone)
            {
                string path = null;
                try
                {
                    if (!String.IsNullOrEmpty(folder))
                    {
                        path = Paths.VmDetailsPath(Vm, folder);
                        using (new CompatibleFileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, FileAttrib.NoPreallocate, logger))
                        { }
                    }
                }
                catch (Exception ex)
                {
                    logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to save VM details for file path: " + path, ex);
                }
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), "uncommitted version created");

            return fileIds;
        }

        /// <summary>
        /// Reshapes the existing replica's hardware to match config without recreating kept disks,
        /// in four ReconfigVM calls: remove old devices except the video card and kept disks, apply
        /// non-device settings, add new devices except the video card and kept disks, then turn
        /// kept disks into edits of the existing disk devices.
        /// </summary>
        private void ReconfigureVm(VirtualMachineConfigInfo config, DateTime version)
        {
            // The datastore must be among the compute resource's datastores, a wider set than the
            // host datastore list CreateNewVm checks.
            var datastore = computeResource.datastore?.FirstOrDefault(x => x.name == ReplicationHost.DatastoreName);
            if (datastore == null)
            {
                throw new Exception($"datastore not found or is not part of the same ComputeResource as the host");
            }

            var liveVmName = GetReplicationVmName(config, false);
            var lastDatastoreName = datastore.summary.name;
            var existingDiskMapList = VirtualMachineHelper.GetVmdksData(config, null).ToList();
            var maintainSwapPath = false;
            VirtualMachineHelper.CloneVirtualMachine(config, liveVmName, lastDatastoreName, existingDiskMapList, maintainSwapPath, null);


            // Key and value are both cut at the first dot and then the first backslash: Identifier
            // abc.vmdk with source path xyz\disk.vmdk maps abc to xyz, and the value is the text
            // searched for in disk backing uuids below.
            var newDisksMapping = Files(version)
                .ToDictionary(x => x.Identifier.Split('.')[0].Split('\\')[0], x => x.FileSourcePath.Split('.')[0].Split('\\')[0],
                StringComparer.OrdinalIgnoreCase);

            var oldConfig = remoteVm.config;

            var deleteChanges = new List<VirtualDeviceConfigSpec>();
            // Built-in devices are left alone; this is the same set BuildConfigSpec keeps out of
            // its spec.
            var existingDevices = oldConfig.hardware.device.Where(x => !(x is VirtualIDEController || x is VirtualPS2Controller || x is VirtualPCIController || x is VirtualSIOController || x is VirtualKeyboard || x is VirtualMachineVMCIDevice || x is VirtualPointingDevice));

            // Reversed so the lookups below go from source-path prefix to identifier; two files
            // with the same prefix make ToDictionary throw.
            var newReverseDisksMapping =
                newDisksMapping.ToDictionary(x => x.Value, x => x.Key);

            // Kept disks are existing flat or SE sparse disks whose backing uuid contains any
            // source-path prefix, compared case-insensitively; disks with other backings are never
            // kept.
            var modDisks = existingDevices.OfType<VirtualDisk>()
                .Where(x =>
                    (x.backing is VirtualDiskFlatVer2BackingInfo || x.backing is VirtualDiskSeSparseBackingInfo) &&
                    newReverseDisksMapping.Any(
                        y => (x.backing is VirtualDiskFlatVer2BackingInfo
                                    ? ((VirtualDiskFlatVer2BackingInfo)x.backing).uuid
                                    : ((VirtualDiskSeSparseBackingInfo)x.backing).uuid)
                                .IndexOf(y.Key, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();

            // Every other non-built-in device except the video card is removed; removed disks also
            // have their files destroyed, while kept disks are skipped.
            foreach (var x in existingDevices)
            {
                if (!(x is VirtualMachineVideoCard))
                {
                    var deleteChange = new VirtualDeviceConfigSpec
                    {
                        operation = VirtualDeviceConfigSpecOperation.remove,
                        operationSpecified = true,
                        device = x,
                    };

                    if (x is VirtualDisk)
                    {
                        if (modDisks.Any(y => y.key == x.key))
                        {
                            continue;
                        }
                        deleteChange.fileOperation = VirtualDeviceConfigSpecFileOperation.destroy;
                        deleteChange.fileOperationSpecified = true;
                    }

                    deleteChanges.Add(deleteChange);
                }
            }

            remoteVm.ReconfigVM(new VirtualMachineConfigSpec()
            {
                deviceChange = deleteChanges.ToArray()
            });

            // BuildConfigSpec negates the keys of new devices and replaces disk uuids through
            // newDisksMapping, so the new disks' uuids are the same prefixes matched above.
            var nonCloneConfigSpec = BuildConfigSpec(s, config,
                                $"{s.apiMajor}.{s.apiMinor}", newDisksMapping);

            // Device changes are held back so the second call applies only VM settings.
            var addChanges = nonCloneConfigSpec.deviceChange;

            nonCloneConfigSpec.deviceChange = null;
            // changeVersion is cleared because the first call already changed the configuration
            // and vSphere rejects a reconfigure whose changeVersion no longer matches; uuid is
            // cleared so the VM keeps the uuid that remotevmuuid finds it by.
            nonCloneConfigSpec.changeVersion = null;
            nonCloneConfigSpec.uuid = null;

            remoteVm.ReconfigVM(nonCloneConfigSpec);

            nonCloneConfigSpec = new VirtualMachineConfigSpec { deviceChange = addChanges };

            var conflictingKeys = new HashSet<int>(modDisks.Select(x => x.key));

            var usedKeys = new HashSet<int>(nonCloneConfigSpec.deviceChange
                .Select(x => x.device.key < 0 ? -x.device.key : x.device.key));

            // just in case the tags changed somehow in the new config
            for (int i = nonCloneConfigSpec.deviceChange.Length - 1; i >= 0; i--)
            {
                var dev = nonCloneConfigSpec.deviceChange[i].device;

                var key = dev.key < 0 ? -dev.key : dev.key;

                if (conflictingKeys.Contains(key))
                {
                    int newKey = key;
                    while (usedKeys.Contains(++newKey) || conflictingKeys.Contains(newKey)) ;
                    usedKeys.Remove(key);
                    usedKeys.Add(key);

                    foreach (var spec in nonCloneConfigSpec.deviceChange)
                    {
                        if (spec.device.key < 0)
                        {
                            if (-spec.device.key == key)
                            {
                                spec.device.key = -key;
                            }
                        }
                        else if (spec.device.key == key)
                        {
                            spec.device.key = key;
                        }

                        if (spec.device.controllerKey < 0)
                        {
                            if (-spec.device.controllerKey == key)
                            {
                                spec.device.controllerKey = -key;
                            }
                        }
                        else if (spec.device.controllerKey == key)
                        {
                            spec.device.controllerKey = key;
                        }
                    }
                }
            }

            // cloneConfigSpec holds all new device changes; the third and fourth calls each take a
            // filtered subset of it.
            var cloneConfigSpec = nonCloneConfigSpec.deviceChange;

            nonCloneConfigSpec.deviceChange =
                cloneConfigSpec.Where(change =>
                {
                    if (change.device is VirtualMachineVideoCard)
                    {
                        return false;
                    }

                    // Each new disk must match some source-path prefix, otherwise it throws; disks
                    // that match a kept disk are left for the fourth call.
                    if (change.device is VirtualDisk)
                    {
                        string uuid = newReverseDisksMapping.Keys.FirstOrDefault(y =>
                                    (change.device.backing is VirtualDiskSeSparseBackingInfo
                                            ? ((VirtualDiskSeSparseBackingInfo)change.device.backing).uuid
                                            : ((VirtualDiskFlatVer2BackingInfo)change.device.backing).uuid)
                                        .IndexOf(y, StringComparison.OrdinalIgnoreCase) >= 0);

                        if (uuid == null)
                        {
                            throw new Exception();
                        }

                        if (Array.Find(modDisks, x => (x.backing is VirtualDiskFlatVer2BackingInfo
                                ? ((VirtualDiskFlatVer2BackingInfo)x.backing).uuid
                                : ((VirtualDiskSeSparseBackingInfo)x.backing).uuid)
                                    .IndexOf(uuid, StringComparison.OrdinalIgnoreCase) >= 0) != null)
                        {
                            return false;
                        }
                    }

                    return true;
                }).ToArray();

            // Third call adds the new devices; negative keys and controller keys tie together
            // devices added in the same call.
            remoteVm.ReconfigVM(nonCloneConfigSpec);

            // Fourth call: each new disk matching a kept disk becomes an edit of the existing
            // device, reusing its backing and key so no new disk file is created.
            nonCloneConfigSpec.deviceChange =
                cloneConfigSpec.Where(x => x.device is VirtualDisk).Where(change =>
                {
                    var vDisk = (VirtualDisk)change.device;

                    string uuid = newReverseDisksMapping.Keys.FirstOrDefault(y =>
                                (vDisk.backing is VirtualDiskSeSparseBackingInfo
                                            ? ((VirtualDiskSeSparseBackingInfo)vDisk.backing).uuid
                                            : ((VirtualDiskFlatVer2BackingInfo)vDisk.backing).uuid)
                                    .IndexOf(y, StringComparison.OrdinalIgnoreCase) >= 0);

                    if (uuid == null)
                    {
                        throw new Exception();
                    }

                    var found = Array.Find(modDisks, x => (x.backing is VirtualDiskFlatVer2BackingInfo
                            ? ((VirtualDiskFlatVer2BackingInfo)x.backing).uuid
                            : ((VirtualDiskSeSparseBackingInfo)x.backing).uuid)
                                .IndexOf(uuid, StringComparison.OrdinalIgnoreCase) >= 0);

                    if (found == null)
                    {
                        return false;
                    }

                    // A kept disk must have the same capacity as in the new configuration; a
                    // resized disk fails with the ALTERR_REPLICATIONSERVICE_009 code and the VM
                    // name.
                    if (vDisk.capacityInKB != found.capacityInKB)
                    {
                        throw new Exception($"ALTERR_REPLICATIONSERVICE_009|^|{config.name}");
                    }

                    change.device.backing = found.backing;
                    change.device.key = found.key;
                    // The controller key is made positive again, since the edit refers to a
                    // controller by its existing key rather than one added in this call.
                    change.device.controllerKey =
                        change.device.controllerKey < 0
                            ? -change.device.controllerKey
                            : change.device.controllerKey;
                    change.operation = VirtualDeviceConfigSpecOperation.edit;
                    // Leaving fileOperation unspecified stops the edit from creating or destroying
                    // a file.
                    change.fileOperationSpecified = false;
                    return true;
                }).ToArray();

            remoteVm.ReconfigVM(nonCloneConfigSpec);
        }

        /// <summary>
        /// Turns a source VM configuration into a spec for creating or reconfiguring a replica:
        /// built-in devices are left out, every other device becomes an add change with negated
        /// keys, network, video, CD-ROM and disk devices are adapted, and most VM settings are
        /// copied with their Specified flags set. It changes the device objects of config in place.
        /// </summary>
        public static VirtualMachineConfigSpec BuildConfigSpec(VmwareSession session, VirtualMachineConfigInfo config, string apiVersion,
            Dictionary<string, string> includedDisks = null, ILogProvider logProvider = null)
        {
            // Ports handed out or found in use during this call, by switch uuid and then portgroup
            // key, so one card does not receive a port already taken.
            var changes = new Dictionary<string, Dictionary<string, HashSet<string>>>();

            try
            {
                // Only major and minor are parsed, in the invariant culture: 6.7.3 gives 6.7 and 5
                // gives 5; a non-numeric part throws and is wrapped by the outer catch.
                var versionSplit = apiVersion.Split('.');
                var realAPIVersion = Convert.ToDouble(versionSplit[0] + (versionSplit.Length > 1 ? "." + versionSplit[1] : string.Empty), CultureInfo.InvariantCulture);

                var configSpec = new VirtualMachineConfigSpec();
                // Keys of built-in devices, which keep their positive keys and are not added.
                var statesToChange = new HashSet<int>();

                foreach (var d in config.hardware.device)
                {
                    if (d is VirtualIDEController || d is VirtualPS2Controller || d is VirtualPCIController ||
                        d is VirtualSIOController || d is VirtualKeyboard || d is VirtualMachineVMCIDevice ||
                        d is VirtualPointingDevice)
                    {
                        statesToChange.Add(d.key);
                    }
                }

                var changeSpecList = new List<VirtualDeviceConfigSpec>();
                foreach (var item in config.hardware.device)
                {
                    try
                    {
                        // Example: a SCSI controller with key 1000 becomes -1000 and its disk's
                        // controllerKey 1000 becomes -1000, so the disk points at the controller
                        // added in the same spec, while a disk on IDE controller 200 keeps
                        // controllerKey 200. Because the negation is done on config itself, a
                        // second call with the same object flips the keys back.
                        if (!statesToChange.Contains(item.key))
                        {
                            item.key = -item.key;
                        }

                        if (!statesToChange.Contains(item.controllerKey))
                        {
                            item.controllerKey = -item.controllerKey;
                        }

                        if (!(item is VirtualIDEController || item is VirtualPS2Controller || item is VirtualPCIController ||
                        item is VirtualSIOController || item is VirtualKeyboard || item is VirtualMachineVMCIDevice ||
                        item is VirtualPointingDevice))
                        {
                            // A network card on a distributed switch is kept only if its switch
                            // and portgroup exist at the target and a port is free; otherwise
                            // continue drops the card from the spec with a warning.
                            if (item is VirtualEthernetCard)
                            {
                                var castedItem = (VirtualEthernetCard)item;
                                VirtualEthernetCardDistributedVirtualPortBackingInfo backing;

                                if (castedItem.backing is VirtualEthernetCardDistributedVirtualPortBackingInfo)
                                {
                                    backing = (VirtualEthernetCardDistributedVirtualPortBackingInfo)castedItem.backing;
                                    var method = MethodBase.GetCurrentMethod();
                                    var portkey = backing.port.portKey;
                                    var portgroupKey = backing.port.portgroupKey;
                                    var switchuuid = backing.port.switchUuid;

                                    var vs = session.SearchDistributedVirtualSwitchByUUID(switchuuid);
                                    if (vs == null)
                                    {
                                        logProvider?.TraceWarning(null, method, $"Virtual Switch could not be found with uuid {switchuuid} , removing nic");
                                        continue;
                                    }

                                    var portgroup = Array.Find(vs.portgroup, x => x.key == portgroupKey);
                                    if (portgroup == null)
                                    {
                                        logProvider?.TraceWarning(null, method, $"Portgroup not found: {portgroupKey}, removing nic");
                                        continue;
                                    }

                                    // Candidates start as all port keys of the portgroup; the
                                    // steps below remove ports taken earlier in this call, ports
                                    // used by VMs on the portgroup and ports used by host virtual
                                    // NICs.
                                    var ports = portgroup.portKeys.ToList();

                                    // remove existing
                                    if (changes.ContainsKey(switchuuid) && changes[switchuuid].ContainsKey(portgroupKey))
                                    {
                                        var currentPorts = changes[switchuuid][portgroupKey];

                                        for (int i = ports.Count - 1; i >= 0; i--)
                                        {
                                            if (currentPorts.Contains(ports[i]))
                                            {
                                                ports.RemoveAt(i);
                                            }
                                        }
                                    }

                                    // Ports found in use by VMs on the portgroup are removed from
                                    // the candidates and also recorded in changes.
                                    foreach (var vm in portgroup.vm)
                                    {
                                        var connections =
                                            vm.Devices.OfType<VirtualEthernetCard>()
                                                .Where(x => x.backing is VirtualEthernetCardDistributedVirtualPortBackingInfo)
                                                .Select(x => ((VirtualEthernetCardDistributedVirtualPortBackingInfo)x.backing).port).Where(
                                                        x => x.switchUuid == switchuuid && x.portgroupKey == portgroupKey);

                                        foreach (var conn in connections)
                                        {
                                            var index = ports.IndexOf(conn.portKey);
                                            if (index >= 0)
                                            {
                                                if (!changes.ContainsKey(switchuuid))
                                                {
                                                    changes.Add(switchuuid, new Dictionary<string, HashSet<string>>());
                                                }

                                                var switchChanges = changes[switchuuid];
                                                if (!switchChanges.ContainsKey(portgroupKey))
                                                {
                                                    switchChanges.Add(portgroupKey, new HashSet<string>());
                                                }

                                                var pgChanges = switchChanges[portgroupKey];
                                                if (!pgChanges.Contains(conn.portKey))
                                                {
                                                    pgChanges.Add(conn.portKey);
                                                }

                                                ports.RemoveAt(index);
                                            }
                                        }
                                    }

                                    // Host virtual NICs on the same switch and portgroup count as
                                    // used too.
                                    foreach (var host in session.Hosts)
                                    {
                                        var networkSystem = ManagedObject.Construct<HostNetworkSystem>(host.configManager.networkSystem, session);

                                        if (networkSystem == null)
                                        {
                                            logProvider.TraceWarning(null, method, $"Network System not found, removing nic");
                                            continue;
                                        }

                                        foreach (var v in networkSystem.networkConfig.vnic)
                                        {
                                            if (v.spec == null)
                                            {
                                                continue;
                                            }

                                            var conn = v.spec.distributedVirtualPort;

                                            if (conn == null ||
                                                conn.switchUuid != switchuuid ||
                                                conn.portgroupKey == null ||
                                                conn.portgroupKey != portgroupKey ||
                                                conn.portKey == null)
                                            {
                                                continue;
                                            }

                                            var index = ports.IndexOf(conn.portKey);
                                            if (index >= 0)
                                            {
                                                if (!changes.ContainsKey(switchuuid))
                                                {
                                                    changes.Add(switchuuid, new Dictionary<string, HashSet<string>>());
                                                }

                                                var switchChanges = changes[switchuuid];
                                                if (!switchChanges.ContainsKey(portgroupKey))
                                                {
                                                    switchChanges.Add(portgroupKey, new HashSet<string>());
                                                }

                                                var pgChanges = switchChanges[portgroupKey];
                                                if (!pgChanges.Contains(conn.portKey))
                                                {
                                                    pgChanges.Add(conn.portKey);
                                                }

                                                ports.RemoveAt(index);
                                            }
                                        }
                                    }

                                    // Example: portgroup ports p1, p2 and p3 with p1 used by
                                    // another VM; a card asking for p1 gets p2, which is recorded,
                                    // and a second card asking for p1 then gets p3. A card whose
                                    // own port is still free keeps it.
                                    if (!ports.Contains(portkey))
                                    {
                                        if (ports.Count == 0)
                                        {
                                            logProvider.TraceWarning(null, method, $"No available port keys, removing nic");
                                            continue;
                                        }

                                        backing.port.portKey = ports[0];

                                        if (!changes.ContainsKey(switchuuid))
                                        {
                                            changes.Add(switchuuid, new Dictionary<string, HashSet<string>>());
                                        }

                                        var switchChanges = changes[switchuuid];
                                        if (!switchChanges.ContainsKey(portgroupKey))
                                        {
                                            switchChanges.Add(portgroupKey, new HashSet<string>());
                                        }

                                        var pgChanges = switchChanges[portgroupKey];
                                        if (!pgChanges.Contains(ports[0]))
                                        {
                                            pgChanges.Add(ports[0]);
                                        }


                                        ports.RemoveAt(0);
                                    }
                                }
                            }
                            else if (item is VirtualMachineVideoCard)
                            {
                                var castedItem = (VirtualMachineVideoCard)item;
                                // Video cards lose auto-detection, and for API 5 and lower
                                // use3dRenderer is also cleared.
                                castedItem.useAutoDetect = false;
                                castedItem.useAutoDetectSpecified = true;
                                if (realAPIVersion <= 5)
                                {
                                    castedItem.use3dRenderer = null;
                                }
                            }
                            else if (item is VirtualCdrom)
                            {
                                var castedItem = (VirtualCdrom)item;
                                // CD-ROM drives get a remote ATAPI backing with an empty device
                                // name, so no source media or host device is carried over.
                                var backing = new VirtualCdromRemoteAtapiBackingInfo
                                {
                                    useAutoDetectSpecified = true,
                                    useAutoDetect = false,
                                    deviceName = ""
                                };

                                castedItem.backing = backing;
                            }
                            else if (item is VirtualDisk)
                            {
                                var castedItem = (VirtualDisk)item;
                                var backing1 = castedItem.backing;

                                if (backing1 is VirtualDiskFlatVer2BackingInfo)
                                {
                                    var castedBacking = (VirtualDiskFlatVer2BackingInfo)backing1;
                                    var uuid = castedBacking.uuid;
                                    // Disks are included only when their uuid is a key of
                                    // includedDisks; the uuid is replaced by the mapped value,
                                    // parent and changeId are cleared, and for API 6.5 and later
                                    // the datastore is cleared as well.
                                    if (!includedDisks.TryGetValue(uuid, out var newuuid))
                                    {
                                        continue;
                                    }

                                    castedBacking.uuid = newuuid;
                                    castedBacking.parent = null;
                                    castedBacking.changeId = null;

                                    if (realAPIVersion >= 6.5)
                                    {
                                        castedBacking.datastore = null;
                                    }

                                    if (castedBacking.eagerlyScrubSpecified)
                                    {
                                        castedBacking.eagerlyScrubSpecified = false;
                                    }
                                }
                                else if (backing1 is VirtualDiskSeSparseBackingInfo)
                                {
                                    var castedBacking = (VirtualDiskSeSparseBackingInfo)backing1;
                                    var uuid = castedBacking.uuid;
                                    if (!includedDisks.TryGetValue(uuid, out var newuuid))
                                    {
                                        continue;
                                    }

                                    castedBacking.uuid = newuuid;
                                    castedBacking.parent = null;
                                    castedBacking.changeId = null;
                                    if (realAPIVersion >= 6.5)
                                    {
                                        castedBacking.datastore = null;
                                    }
                                }
                                else
                                {
                                    // Disks with any other backing type are left out of the spec.
                                    continue;
                                }
                            }
                            else if (item is VirtualController)
                            {
                                ((VirtualController)item).device = null;
                            }
                        }
                        else
                        {
                            // Built-in devices are not added; only their key set above matters.
                            continue;
                        }

                        var changeSpec = new VirtualDeviceConfigSpec();
                        changeSpec.operation = VirtualDeviceConfigSpecOperation.add;
                        changeSpec.operationSpecified = true;
                        // Disk adds carry a create file operation.
                        if (item is VirtualDisk)
                        {
                            changeSpec.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                            changeSpec.fileOperationSpecified = true;
                        }
                        changeSpec.device = item;

                        changeSpecList.Add(changeSpec);
                    }
                    catch (Exception ex)
                    {
                        // A per-device failure carries the ALTERR_VMWAREVMHELPER_009 code with the
                        // device key, and the outer catch wraps it again with the VM name.
                        throw new Exception("ALTERR_VMWAREVMHELPER_009|^|" + item.key, ex);
                    }
                }

                configSpec.deviceChange = changeSpecList.ToArray();

                // Each source CPU feature mask becomes an add entry.
                var cpuMasks = config.cpuFeatureMask;
                var cpuMaskSpecs = new List<VirtualMachineCpuIdInfoSpec>();
                if (cpuMasks != null)
                {
                    foreach (HostCpuIdInfo item in cpuMasks)
                    {
                        var newcpumask = new VirtualMachineCpuIdInfoSpec
                        {
                            operation = ArrayUpdateOperation.add,
                            info = item
                        };
                        cpuMaskSpecs.Add(newcpumask);
                    }
                }
                configSpec.cpuFeatureMask = cpuMaskSpecs.ToArray();

                configSpec.annotation = config.annotation;
                configSpec.bootOptions = config.bootOptions;
                // Change tracking is turned off and ctkEnabled entries are dropped from
                // extraConfig below.
                configSpec.changeTrackingEnabled = false;
                configSpec.changeTrackingEnabledSpecified = true;
                configSpec.changeVersion = config.changeVersion;
                configSpec.consolePreferences = config.consolePreferences;
                configSpec.cpuAffinity = config.cpuAffinity;
                configSpec.cpuAllocation = config.cpuAllocation;
                configSpec.cpuHotAddEnabled = config.cpuHotAddEnabled;
                configSpec.cpuHotAddEnabledSpecified = true;
                configSpec.cpuHotRemoveEnabled = config.cpuHotRemoveEnabled;
                configSpec.cpuHotRemoveEnabledSpecified = true;

                var extraStuff = new List<OptionValue>();
                foreach (OptionValue item in config.extraConfig)
                {
                    if (!item.key.Contains("ctkEnabled"))
                    {
                        extraStuff.Add(item);
                    }
                }
                // A key id in the source requests encryption with that key.
                if (config.keyId != null)
                {
                    configSpec.crypto = new CryptoSpecEncrypt
                    {
                        cryptoKeyId = config.keyId
                    };
                }

                configSpec.extraConfig = extraStuff.ToArray();
                configSpec.files = config.files;
                configSpec.flags = config.flags;
                configSpec.ftInfo = config.ftInfo;
                // Fields from later vSphere API levels are copied only at 5 and above, or 5.1 and
                // above.
                if (realAPIVersion >= 5)
                {
                    configSpec.firmware = config.firmware;
                    configSpec.guestAutoLockEnabled = config.guestAutoLockEnabled;
                    configSpec.guestAutoLockEnabledSpecified = true;
                    configSpec.managedBy = config.managedBy;
                    configSpec.maxMksConnections = config.maxMksConnections;
                    configSpec.maxMksConnectionsSpecified = true;
                    configSpec.memoryReservationLockedToMax = config.memoryReservationLockedToMax;
                    configSpec.memoryReservationLockedToMaxSpecified = true;
                }

                if (realAPIVersion >= 5.1)
                {
                    configSpec.latencySensitivity = config.latencySensitivity;
                    configSpec.nestedHVEnabled = config.nestedHVEnabled;
                    configSpec.nestedHVEnabledSpecified = true;
                    configSpec.scheduledHardwareUpgradeInfo = config.scheduledHardwareUpgradeInfo;
                    configSpec.vPMCEnabled = config.vPMCEnabled;
                    configSpec.vPMCEnabledSpecified = true;
                }

                configSpec.guestId = config.guestId;
                configSpec.instanceUuid = config.instanceUuid;
                configSpec.locationId = config.locationId;
                configSpec.memoryAffinity = config.memoryAffinity;
                configSpec.memoryAllocation = config.memoryAllocation;
                configSpec.memoryHotAddEnabled = config.memoryHotAddEnabled;
                configSpec.memoryHotAddEnabledSpecified = true;
                configSpec.memoryMB = config.hardware.memoryMB;
                configSpec.memoryMBSpecified = true;
                configSpec.name = config.name;
                configSpec.networkShaper = config.networkShaper;
                configSpec.npivDesiredNodeWwns = config.npivDesiredNodeWwns;
                configSpec.npivDesiredNodeWwnsSpecified = true;
                configSpec.npivDesiredPortWwns = config.npivDesiredPortWwns;
                configSpec.npivDesiredPortWwnsSpecified = true;
                configSpec.npivNodeWorldWideName = config.npivNodeWorldWideName;
                configSpec.npivOnNonRdmDisks = config.npivOnNonRdmDisks;
                configSpec.npivOnNonRdmDisksSpecified = true;
                configSpec.npivPortWorldWideName = config.npivPortWorldWideName;
                configSpec.npivTemporaryDisabled = config.npivTemporaryDisabled;
                configSpec.npivTemporaryDisabledSpecified = true;
                configSpec.npivWorldWideNameType = config.npivWorldWideNameType;
                configSpec.numCPUs = config.hardware.numCPU;
                configSpec.numCPUsSpecified = true;
                configSpec.numCoresPerSocket = config.hardware.numCoresPerSocket;
                configSpec.numCoresPerSocketSpecified = true;
                configSpec.powerOpInfo = config.defaultPowerOps;
                configSpec.swapPlacement = config.swapPlacement;
                configSpec.tools = config.tools;
                // The source uuid is copied here; ReconfigureVm clears it again before
                // reconfiguring an existing replica.
                configSpec.uuid = config.uuid;
                configSpec.vAssertsEnabled = config.vAssertsEnabled;
                configSpec.vAssertsEnabledSpecified = true;
                configSpec.version = config.version;
                configSpec.virtualICH7MPresent = config.hardware.virtualICH7MPresent;
                configSpec.virtualICH7MPresentSpecified = true;
                configSpec.virtualSMCPresent = config.hardware.virtualSMCPresent;
                configSpec.virtualSMCPresentSpecified = true;
                return configSpec;
            }
            catch (Exception ex)
            {
                // Every failure leaves with the ALTERR_VMWAREVMHELPER_010 code and the VM name,
                // wrapping the original exception.
                throw new Exception($"ALTERR_VMWAREVMHELPER_010|^|{config.name}", ex);
            }
        }
    }
}
