/*
 * Runs one backup of a VMware virtual machine over a vSphere session. It looks up the VM by its id
 * and replaces any snapshot of the given name with a fresh quiesced one. It then gives the caller
 * that snapshot's configuration and disks. The expected order is PrepareBackup, then
 * GetConfigStream or GetVirtualDisksKeys, then SetupVirtualDisk for one disk, then
 * GetChangedBlocksSize or GetChangedBlocks for that disk, and finally RemoveSnapshot. The public
 * properties carry the shared state: PrepareBackup sets the VM and snapshot references and the
 * snapshot config, and SetupVirtualDisk sets the disk key, capacity and change ids that the block
 * queries read. Failures are rethrown as exceptions whose message is an error code, optionally
 * followed by arguments joined with "|^|".
 */
namespace Lannoto.Providers.Vmware
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    using Lannoto.Contracts.Data.HostManagement.Vss;
    using Lannoto.Contracts.Data.Vmware;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Providers.Vmware.Helpers;

    using VimApi;

    using VirtualDisk = VimApi.VirtualDisk;

    /// <summary>
    /// Serves one VM per instance; its per-disk properties describe only the disk most recently
    /// passed to SetupVirtualDisk.
    /// </summary>
    public class BackupOperation
    {
        /// <summary>
        /// vSphere session whose VimService makes every server call; required, and fixed at
        /// construction.
        /// </summary>
        private readonly SessionManager session;

        /// <summary>
        /// Id passed to the by-UUID lookup each time PrepareBackup or RemoveSnapshot resolves the
        /// VM reference.
        /// </summary>
        private readonly string virtualMachineId;

        private ILogProvider logProvider;

        /// <summary>
        /// The VM's snapshot tree as last read from the server; it is read again before each search
        /// or delete because snapshots change between calls.
        /// </summary>
        private VirtualMachineSnapshotInfo snapshotInfo;

        /// <summary>
        /// Node that FindVirtualMachineSnapshotTree found for the backup snapshot;
        /// SnapshotCreateTime is copied from it.
        /// </summary>
        private VirtualMachineSnapshotTree virtualMachineSnapshotTree;

        public Stream BackupDataStream { get; set; }

        /// <summary>
        /// Set by SetupVirtualDisk: true when there is no previous change id, or when its part
        /// before '/' differs from the current one.
        /// </summary>
        public bool FullBackup { get; private set; }
        
        /// <summary>
        /// Configuration of the snapshot rather than the live VM, set by PrepareBackup; the disk
        /// lists and the serialized config are built from it.
        /// </summary>
        public VirtualMachineConfigInfo VirtualMachineConfig { get; private set; }

        public ManagedObjectReference VirtualMachineMor { get; private set; }

        /// <summary>
        /// Snapshot whose disks the changed-area queries read; PrepareBackup must set it before the
        /// block methods run.
        /// </summary>
        public ManagedObjectReference VMSnapshotMor { get; private set; }

        /// <summary>
        /// Change id the queries start from: the caller's previous id for an incremental backup, or
        /// '*' for a full one.
        /// </summary>
        public string PreviousDiskChangeId { get; private set; }

        /// <summary>
        /// Change id on the snapshot's disk backing, which a caller can keep as the next run's
        /// previousChangeId.
        /// </summary>
        public string CurrentDiskChangeId { get; private set; }

        public string Filename { get; private set; }

        public bool ActiveDiskAreasSupported { get; private set; }

        public bool CbtEnabled { get; private set; }

        /// <summary>
        /// Disk size in bytes; the block methods stop paging at this value and cut the last block
        /// to it.
        /// </summary>
        public long DiskCapacity { get; private set; }

        /// <summary>
        /// Device key of the disk set up last; 0 means no disk has been set up, and the block
        /// methods reject it.
        /// </summary>
        public int Key { get; private set; }

        public DateTime SnapshotCreateTime { get; set; }

        /// <summary>
        /// A null log provider is replaced with BlankLogProvider. An empty id is rejected the same
        /// way as a null one.
        /// </summary>
        public BackupOperation(ILogProvider logProvider, SessionManager session, string virtualMachineId)
        {
            this.logProvider = logProvider ?? new BlankLogProvider();

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            if (string.IsNullOrEmpty(virtualMachineId))
            {
                throw new ArgumentNullException("virtualMachineId");
            }

            this.session = session;
            this.virtualMachineId = virtualMachineId;
        }

        /// <summary>
        /// Returns true only when the final quiesced snapshot was created and its reference is
        /// non-null. vssSuccess and notSupportedReason first come from the pre-snapshot check, and
        /// then from the manifest check when that check runs. vssDocuments stays null unless the
        /// manifest check fills it. Any failure, including a missing VM, is rethrown as error 002
        /// with the original as inner exception.
        /// </summary>
        public bool PrepareBackup(
            string tempFolderPath,
            string snapshotName,
            string snapshotDescription,
            out bool vssSuccess,
            out NotSupportedReason notSupportedReason, 
            out IEnumerable<string> vssDocuments)
        {
            try
            {
                bool clonedSnapshotCreated = false;
                vssDocuments = null;
                // The VM reference is resolved again on each call; a null result means no VM
                // matched this id.
                this.VirtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(this.session, this.virtualMachineId);
                if (this.VirtualMachineMor == null)
                {
                    this.Log(string.Format("MOR of Virtual Machine {0} is null", this.virtualMachineId), MethodBase.GetCurrentMethod().Name);
                    // Error code and VM id are joined with '|^|'; the catch below wraps this
                    // exception again as 002.
                    throw new Exception("ALTERR_VMWAREBACKUPOPERATION_001|^|" + this.virtualMachineId);
                }

                this.Log("Virtual Machine MOR retrieved", MethodBase.GetCurrentMethod().Name);

                this.snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(this.session, this.VirtualMachineMor, "VirtualMachine", "snapshot");

                // A VM without snapshots returns a null snapshot property, so the delete of a
                // leftover same-named snapshot is skipped in that case.
                if (this.snapshotInfo != null)
                {
                    VirtualMachineHelper.DeleteSnapshot(this.session, snapshotName, this.snapshotInfo.rootSnapshotList);
                }

                // The VSS pre-check runs before any snapshot exists; its result decides whether
                // the manifest check after the quiesced snapshot is tried.
                vssSuccess = VirtualMachineHelper.CheckVssSupportPreSnapshot(this.logProvider, this.session, this.VirtualMachineMor, out notSupportedReason);

                // First snapshot, with neither memory nor quiescing; it is removed again before
                // the quiesced one is taken.
                this.VMSnapshotMor = VirtualMachineHelper.WaitForTaskToCompleteAndGetSnapshotMor(
                    this.session,
                    this.session.VimService.CreateSnapshot_Task(this.VirtualMachineMor, snapshotName, snapshotDescription, false, false));

                this.Log("Snapshot Created", MethodBase.GetCurrentMethod().Name);

                // The first flag set true also removes child snapshots; the call waits until the
                // removal task finishes.
                TaskHelper.WaitForTaskAndGetMor(this.session, this.session.VimService.RemoveSnapshot_Task(this.VMSnapshotMor, true, false, false));

                this.Log("Snapshot has been deleted", MethodBase.GetCurrentMethod().Name);

                // Second snapshot, with quiesce set true; the rest of the backup reads this
                // snapshot.
                this.VMSnapshotMor = VirtualMachineHelper.WaitForTaskToCompleteAndGetSnapshotMor(
                    this.session,
                    this.session.VimService.CreateSnapshot_Task(this.VirtualMachineMor, snapshotName, snapshotDescription, false, true));

                if (this.VMSnapshotMor != null)
                {
                    clonedSnapshotCreated = true;
                }

                if (vssSuccess)
                {
                    // The manifest check finds the quiesced snapshot by name; it can still turn
                    // vssSuccess false and set the reason.
                    vssSuccess = VirtualMachineHelper.CheckVssSupportByCheckingManifestPostSnapshot(
                        tempFolderPath,
                        this.logProvider,
                        this.session,
                        this.VirtualMachineMor,
                        snapshotName,
                        out notSupportedReason,
                        out vssDocuments);
                }
                else
                {
                    this.Log("VM Does not support VSS", MethodBase.GetCurrentMethod().Name);
                }

                // The config is read from the snapshot so that disk backings and change ids
                // describe the frozen state.
                this.VirtualMachineConfig = VirtualMachineHelper.GetVirtualMachineSnapshotConfigInfo(this.session, this.VMSnapshotMor);

                // The tree is read again because only the new read contains the snapshot just
                // created.
                this.snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(this.session, this.VirtualMachineMor, "VirtualMachine", "snapshot");

                if (this.snapshotInfo != null)
                {
                    this.FindVirtualMachineSnapshotTree(snapshotName, this.snapshotInfo.rootSnapshotList);
                    this.SnapshotCreateTime = this.virtualMachineSnapshotTree.createTime;
                }

                return clonedSnapshotCreated;
            }
            catch (Exception ex)
            {
                this.Log(string.Format("Exception occured while preparing backup in temp folder: {0}", tempFolderPath), MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREBACKUPOPERATION_002", ex);
            }
        }

        /// <summary>
        /// Deletes the named snapshot wherever it sits in the VM's tree. A VM with no snapshots
        /// returns without error; any failure becomes error 003 wrapping the original.
        /// </summary>
        public void RemoveSnapshot(string snapshotName)
        {
            try
            {
                this.VirtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(this.session, this.virtualMachineId);
                if (this.VirtualMachineMor == null)
                {
                    this.Log(string.Format("MOR of Virtual Machine {0} is null", this.virtualMachineId), MethodBase.GetCurrentMethod().Name);
                    throw new Exception("ALTERR_VMWAREBACKUPOPERATION_001|^|" + this.virtualMachineId);
                }

                this.Log("Virtual Machine MOR retrieved", MethodBase.GetCurrentMethod().Name);

                this.snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(this.session, this.VirtualMachineMor, "VirtualMachine", "snapshot");

                if (snapshotInfo == null)
                {
                    return;
                }

                VirtualMachineHelper.DeleteSnapshot(this.session, snapshotName, this.snapshotInfo.rootSnapshotList);
            }
            catch (Exception ex)
            {
                this.Log(string.Format("Exception occured while removing lannoto snapshot"), MethodBase.GetCurrentMethod().Name, ex);
                throw new Exception("ALTERR_VMWAREBACKUPOPERATION_003", ex);
            }
        }

        /// <summary>
        /// Depth-first search of the snapshot tree. A node whose name matches is stored and its
        /// children are not searched; every other node is searched recursively. If several nodes
        /// share the name, the one visited last is kept. A null list, such as a leaf's children,
        /// ends that branch.
        /// </summary>
        private void FindVirtualMachineSnapshotTree(string snapshotName, IEnumerable<VirtualMachineSnapshotTree> snapshotTree)
        {
            if (snapshotTree == null)
            {
                return;
            }

            foreach (VirtualMachineSnapshotTree vmSnapshotTree in snapshotTree)
            {
                if (vmSnapshotTree.name == snapshotName)
                {
                    this.Log(string.Format("Snapshot {0} CreateTime is: {1}", snapshotName, vmSnapshotTree.createTime), MethodBase.GetCurrentMethod().Name);
                    this.virtualMachineSnapshotTree = vmSnapshotTree;
                    continue;
                }

                this.FindVirtualMachineSnapshotTree(snapshotName, vmSnapshotTree.childSnapshotList);

                this.Log("Snapshot is not an Lannoto snapshot. Recursively get child snapshot", MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Serializes the snapshot config with BinaryFormatter into a new MemoryStream, which the
        /// caller then owns. PrepareBackup must run first. A null config fails with error 004; that
        /// throw sits before the try, so it is not rewrapped as 005.
        /// </summary>
        public MemoryStream GetConfigStream()
        {
            if (this.VirtualMachineConfig == null)
            {
                this.Log("Cannot serialize a null Virtual Machine Config", MethodBase.GetCurrentMethod().Name);
                throw new Exception("ALTERR_VMWAREBACKUPOPERATION_004");
            }

            try
            {
                this.Log("Serializing VirtualMachineConfigInfo", MethodBase.GetCurrentMethod().Name);

                IFormatter binaryFormatter = new BinaryFormatter();
                var configMemoryStream = new MemoryStream();
                
                binaryFormatter.Serialize(configMemoryStream, this.VirtualMachineConfig);
                configMemoryStream.Flush();
                // Rewinds the stream so a reader starts at the first byte instead of the end
                // position that Serialize left.
                configMemoryStream.Position = 0;

                this.Log("VirtualMachineConfigInfo serialized", MethodBase.GetCurrentMethod().Name);

                return configMemoryStream;
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_VMWAREBACKUPOPERATION_005|^|" + this.VirtualMachineConfig.name, ex);
            }
        }

        /// <summary>
        /// Lists the snapshot's disks as Vmdk records for the caller to choose from. Each Key is
        /// the device key written as invariant-culture text, the same form SetupVirtualDisk
        /// compares against. A failure on one disk is thrown as 006, and the outer catch wraps it
        /// again as 007.
        /// </summary>
        public IEnumerable<Vmdk> GetVirtualDisksKeys()
        {
            var disks = new List<Vmdk>();

            try
            {
                List<VimApi.VirtualDisk> virtualDisks = this.VirtualMachineConfig.hardware.device.OfType<VimApi.VirtualDisk>().ToList();

                foreach (VimApi.VirtualDisk vd in virtualDisks)
                {
                    string changeId = null;
                    string filename = null;

                    try
                    {
                        VirtualDeviceBackingInfo backingInfo = vd.backing;

                        // Raw-device mappings and version-1 flat or sparse backings are left out
                        // of the list entirely.
                        if (backingInfo is VirtualDiskRawDiskMappingVer1BackingInfo)
                        {
                            continue;
                        }

                        if (backingInfo is VirtualDiskFlatVer1BackingInfo || backingInfo is VirtualDiskSparseVer1BackingInfo)
                        {
                            continue;
                        }

                        // Only version-2 flat and sparse backings supply a change id and a file
                        // name; a disk with any other backing type is still listed, with both left
                        // null.
                        if (backingInfo is VirtualDiskFlatVer2BackingInfo)
                        {
                            VirtualDiskFlatVer2BackingInfo vddFlatVer2BackingInfo = (VirtualDiskFlatVer2BackingInfo)vd.backing;
                            changeId = vddFlatVer2BackingInfo.changeId;
                            filename = vddFlatVer2BackingInfo.fileName;
                        }
                        else if (backingInfo is VirtualDiskSparseVer2BackingInfo)
                        {
                            VirtualDiskSparseVer2BackingInfo vddSparseVer2BackingInfo = (VirtualDiskSparseVer2BackingInfo)vd.backing;
                            changeId = vddSparseVer2BackingInfo.changeId;
                            filename = vddSparseVer2BackingInfo.fileName;
                        }

                        // Capacity is converted to bytes: 2,048 KB gives 2,097,152.
                        disks.Add(new Vmdk()
                                      {
                                          ChangeId = changeId, 
                                          Key = vd.key.ToString(CultureInfo.InvariantCulture), 
                                          Filename = filename, 
                                          DiskCapacity = vd.capacityInKB * 1024
                                      });

                        this.Log(string.Format("Virtual Disk Key: {0} added", vd.key), MethodBase.GetCurrentMethod().Name);
                    }
                    catch (Exception ex)
                    {
                        this.Log(
                            string.Format("Failed to process virtual disk key: {0} with change id: {1} with filename: {2}", vd.key, changeId, filename),
                            MethodBase.GetCurrentMethod().Name,
                            ex);
                        // Key, change id and file name are joined with '|^|'; the last two are
                        // empty in the text when still null.
                        throw new Exception("ALTERR_VMWAREBACKUPOPERATION_006|^|" + vd.key + "|^|" + changeId + "|^|" + filename, ex);
                    }
                }

                return disks;
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_VMWAREBACKUPOPERATION_007|^|" + VirtualMachineConfig.name, ex);
            }
        }

        /// <summary>
        /// Returns every disk device in the snapshot config, whatever its backing, as a new list; a
        /// failure is wrapped as error 008.
        /// </summary>
        public IEnumerable<VimApi.VirtualDisk> GetVirtualDisks()
        {
            try
            {
                return this.VirtualMachineConfig.hardware.device.OfType<VimApi.VirtualDisk>().ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_VMWAREBACKUPOPERATION_008|^|" + VirtualMachineConfig.name, ex);
            }
        }

        /// <summary>
        /// Selects one disk by key and records what the block methods need: the CBT and active-area
        /// flags, file name, current change id, full-or-incremental choice, capacity and device
        /// key. An unknown key returns without changing anything. Version-1 and raw-mapping
        /// backings return once the two flags are set, so Key, DiskCapacity and the change ids keep
        /// their earlier values. Failures become error 010 with the key and the previous id.
        /// </summary>
        public void SetupVirtualDisk(string virtualDiskKey, string previousChangeId)
        {
            try
            {
                this.Log("Setting up Virtual Disk", MethodBase.GetCurrentMethod().Name);

                VimApi.VirtualDisk virtualDisk = null;

                // Keys are compared as invariant-culture text, matching the strings from
                // GetVirtualDisksKeys; if several disks match, the last one is used.
                foreach (VimApi.VirtualDisk vd in this.GetVirtualDisks())
                {
                    if (vd.key.ToString(CultureInfo.InvariantCulture) == virtualDiskKey)
                    {
                        virtualDisk = vd;
                    }
                }

                if (virtualDisk == null)
                {
                    return;
                }

                // CBT state is read from the live VM config, not from the snapshot config.
                this.CbtEnabled = this.IsCbtEnabled();

                this.Log(string.Format("CBT is {0}", this.CbtEnabled ? "supported" : "not supported"), MethodBase.GetCurrentMethod().Name);

                this.ActiveDiskAreasSupported = this.IsActiveDiskAreasSupported(virtualDisk);

                this.Log(string.Format("Active disk areas is {0}", this.ActiveDiskAreasSupported ? "supported" : "not supported"), MethodBase.GetCurrentMethod().Name);

                VirtualDeviceBackingInfo backingInfo = virtualDisk.backing;

                if (backingInfo is VirtualDiskRawDiskMappingVer1BackingInfo || backingInfo is VirtualDiskFlatVer1BackingInfo ||
                    backingInfo is VirtualDiskSparseVer1BackingInfo)
                {
                    return;
                }

                string currentChangeId = null;
                // Cleared first, so a backing without a file name leaves null rather than the
                // previous disk's name.
                this.Filename = null;

                if (backingInfo is VirtualDiskFlatVer2BackingInfo)
                {
                    VirtualDiskFlatVer2BackingInfo vddFlatVer2BackingInfo = (VirtualDiskFlatVer2BackingInfo)backingInfo;
                    currentChangeId = vddFlatVer2BackingInfo.changeId;
                    this.Filename = vddFlatVer2BackingInfo.fileName;
                }
                else if (backingInfo is VirtualDiskSparseVer2BackingInfo)
                {
                    VirtualDiskSparseVer2BackingInfo vddSparseVer2BackingInfo = (VirtualDiskSparseVer2BackingInfo)backingInfo;
                    currentChangeId = vddSparseVer2BackingInfo.changeId;
                    this.Filename = vddSparseVer2BackingInfo.fileName;
                }

                this.CurrentDiskChangeId = currentChangeId;

                if (string.IsNullOrEmpty(previousChangeId))
                {
                    FullBackup = true;
                }
                else
                {
                    // Only the part before the first '/' is compared. For example, 'abc/7' against
                    // 'abc/9' matches and allows an incremental backup, while 'abd/9' forces a
                    // full one. An id without '/' makes IndexOf return -1, Substring then throws,
                    // and the call fails as error 010.
                    string previousDatastoreChangeId = previousChangeId.Substring(0, previousChangeId.IndexOf("/", StringComparison.Ordinal));

                    if (currentChangeId != null)
                    {
                        string currentDatastoreChangeId = currentChangeId.Substring(0, currentChangeId.IndexOf("/", StringComparison.Ordinal));
                        
                        if (previousDatastoreChangeId != currentDatastoreChangeId)
                        {
                            this.FullBackup = true;
                        }
                        else
                        {
                            FullBackup = false;
                            this.PreviousDiskChangeId = previousChangeId;
                        }
                    }
                    else
                    {
                        // An incremental backup needs the current change id; without it the setup
                        // fails instead of choosing a backup type.
                        this.Log("Cannot take an incremental backup with a null changeId", MethodBase.GetCurrentMethod().Name);
                        throw new Exception("ALTERR_VMWAREBACKUPOPERATION_009");
                    }
                }

                if (FullBackup)
                {
                    this.Log("Must Take a Full Backup. Setting ChangeId to *", MethodBase.GetCurrentMethod().Name);
                    // With '*' as change id, QueryChangedDiskAreas returns all allocated areas of
                    // the disk rather than changes since an earlier id.
                    this.PreviousDiskChangeId = "*";
                }
                else
                {
                    this.Log("Must take an Incremental Backup", MethodBase.GetCurrentMethod().Name);
                }

                // capacityInKB times 1024: a 10,485,760 KB disk gives 10,737,418,240 bytes.
                this.DiskCapacity = virtualDisk.capacityInKB * 1024;
                this.Log(string.Format("Disk capacity in bytes: {0}", this.DiskCapacity), MethodBase.GetCurrentMethod().Name);

                this.Key = virtualDisk.key;
                this.Log(string.Format("Disk Key: {0}", this.Key), MethodBase.GetCurrentMethod().Name);

                this.Log("Virtual disk has been set up", MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                this.Log(
                    string.Format("Failed to setup virtual disk with key: {0} and previous change id: {1}", virtualDiskKey, previousChangeId),
                    MethodBase.GetCurrentMethod().Name);

                throw new Exception("ALTERR_VMWAREBACKUPOPERATION_010|^|" + virtualDiskKey + "|^|" + previousChangeId, ex);
            }
        }

        /// <summary>
        /// Returns how many bytes a backup of the set-up disk will read for changeId. With a change
        /// id it pages through QueryChangedDiskAreas from offset 0. Each reply covers startOffset
        /// to startOffset + length, and paging stops once the next start reaches DiskCapacity. With
        /// align it counts whole blocks of alignToBlockSize; without it, raw area lengths. A null
        /// changeId means the whole disk.
        /// </summary>
        public long GetChangedBlocksSize(string changeId, bool align = true, long alignToBlockSize = 128 * 1024)
        {
            if (VMSnapshotMor == null)
            {
                throw new ArgumentNullException("VMSnapshotMor");
            }

            if (VirtualMachineMor == null)
            {
                throw new ArgumentNullException("VirtualMachineMor");
            }

            // A Key of 0 is read as no disk having been set up.
            if (Key == 0)
            {
                throw new ArgumentNullException("Key");
            }

            long totalSize = 0;

            if (changeId != null)
            {
                long startPosition = 0;

                if (align)
                {
                    // To align blocks we use a "last changed block" method.
                    // Instead of getting DiskChangeInfo for blocks starting after the altarostartoffset,
                    // Some blocks might be initially skipped.
                    // To ensure this is not calculated for multiple blocks we keep track
                    // of the last changed block.
                    long lastChangedBlock = -1;

                    do
                    {
                        // Each call covers only part of the disk. The loop continues from
                        // startOffset + length until DiskCapacity is reached, also past a reply
                        // with no area list.
                        DiskChangeInfo changes = this.session.VimService.QueryChangedDiskAreas(
                            this.VirtualMachineMor,
                            this.VMSnapshotMor,
                            this.Key,
                            startPosition,
                            changeId);

                        // A null reply stops the calculation with error 011, carrying the start
                        // position and the change id.
                        if (changes == null)
                        {
                            this.Log(
                                string.Format("The call QueryChangedDiskAreas with start position: {0} and change id: {1} failed", startPosition, changeId),
                                MethodBase.GetCurrentMethod().Name);
                            throw new Exception("ALTERR_VMWAREBACKUPOPERATION_011|^|" + startPosition + "|^|" + changeId);
                        }

                        if (changes.changedArea == null)
                        {
                            startPosition = changes.startOffset + changes.length;
                            continue;
                        }

                        // Areas in one reply are handled in order. lastChangedBlock carries over
                        // between replies, so a block touched by two replies is also counted once.
                        for (int changedAreaCount = 0; changedAreaCount < changes.changedArea.Length; changedAreaCount++)
                        {
                            try
                            {
                                long offset = changes.changedArea[changedAreaCount].start;
                                long length = changes.changedArea[changedAreaCount].length;

                                // Calculate the starting block for this set of changes
                                long startingBlock = offset / alignToBlockSize * alignToBlockSize;

                                // Calculate the end block for this set of changes
                                long endingBlock = (offset + length - 1) / alignToBlockSize * alignToBlockSize;

                                // Calculate the size of each block we "merged" for this change set.
                                for (long block = startingBlock; block <= endingBlock; block += alignToBlockSize)
                                {
                                    // Example with 131,072-byte blocks: an area at offset 200,000
                                    // with length 100,000 ends at byte 299,999. Blocks 131,072 and
                                    // 262,144 are counted, 262,144 bytes in total. A later area
                                    // inside block 262,144 adds nothing, since that block is not
                                    // above lastChangedBlock.
                                    if (block > lastChangedBlock)
                                    {
                                        // The last block is cut at the disk end: with DiskCapacity
                                        // 1,000,000, the block at 917,504 adds 82,496 bytes
                                        // instead of 131,072.
                                        lastChangedBlock = block;

                                        // We don't want to add more than the disk capacity
                                        // So we must make an exception for the last block
                                        totalSize += (block + alignToBlockSize) <= this.DiskCapacity ? alignToBlockSize : this.DiskCapacity - block;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                this.Log("Failed to retrieve changed block size", MethodBase.GetCurrentMethod().Name, ex);
                                throw new Exception("ALTERR_VMWAREBACKUPOPERATION_012", ex);
                            }
                        }

                        // The next query starts where this reply's covered range ends, not after
                        // its last changed area.
                        startPosition = changes.startOffset + changes.length;
                    }
                    while (startPosition < this.DiskCapacity);
                }
                else
                {
                    // Unaligned: the raw area lengths are added as returned, with no merging of
                    // overlapping areas.
                    do
                    {
                        DiskChangeInfo changes = this.session.VimService.QueryChangedDiskAreas(
                            this.VirtualMachineMor,
                            this.VMSnapshotMor,
                            this.Key,
                            startPosition,
                            changeId);

                        if (changes == null)
                        {
                            // Same error code as the aligned path, but the message carries no
                            // position or change id.
                            throw new Exception("ALTERR_VMWAREBACKUPOPERATION_011");
                        }

                        if (changes.changedArea == null)
                        {
                            startPosition = changes.startOffset + changes.length;
                            continue;
                        }

                        for (int changedAreaCount = 0; changedAreaCount < changes.changedArea.Length; changedAreaCount++)
                        {
                            totalSize += changes.changedArea[changedAreaCount].length;
                        }

                        startPosition = changes.startOffset + changes.length;
                    }
                    while (startPosition < this.DiskCapacity);
                }
            }
            else
            {
                // No change id, so the whole disk is counted. Aligned, the blocks add up to
                // exactly DiskCapacity: full blocks plus a shorter tail. Unaligned, each pass
                // simply sets DiskCapacity. A capacity of zero skips the loop and returns 0.
                for (long count = 0; count < this.DiskCapacity; count += alignToBlockSize)
                {
                    if (align)
                    {
                        totalSize += (count + alignToBlockSize) <= this.DiskCapacity ? alignToBlockSize : this.DiskCapacity - count;
                    }
                    else
                    {
                        totalSize = this.DiskCapacity;
                    }
                }
            }

            return totalSize;
        }

        /// <summary>
        /// Yields, in the same order, the ranges that GetChangedBlocksSize counts, as ChangedBlock
        /// offset and length pairs. Because this is an iterator, the checks below and every server
        /// query run only when the caller enumerates, and a second enumeration queries the server
        /// again.
        /// </summary>
        public IEnumerable<ChangedBlock> GetChangedBlocks(string changeId, bool align = true, long alignToBlockSize = 128 * 1024)
        {
            if (VMSnapshotMor == null)
            {
                throw new ArgumentNullException("VMSnapshotMor");
            }

            if (VirtualMachineMor == null)
            {
                throw new ArgumentNullException("VirtualMachineMor");
            }

            if (Key == 0)
            {
                throw new ArgumentNullException("Key");
            }

            if (changeId != null)
            {
                long startPosition = 0;

                if (align)
                {
                    // To align blocks we use a "last changed block" method.
                    // Instead of getting DiskChangeInfo for blocks starting after the altarostartoffset,
                    // Some blocks might be initially skipped.
                    // To ensure this is not calculated for multiple blocks we keep track
                    // of the last changed block.
                    long lastchangedblock = -1;

                    do
                    {
                        DiskChangeInfo changes = this.session.VimService.QueryChangedDiskAreas(
                            this.VirtualMachineMor,
                            this.VMSnapshotMor,
                            this.Key,
                            startPosition,
                            changeId);

                        if (changes == null)
                        {
                            throw new Exception("ALTERR_VMWAREBACKUPOPERATION_011");
                        }

                        if (changes.changedArea == null)
                        {
                            startPosition = changes.startOffset + changes.length;
                            continue;
                        }

                        for (int i = 0; i < changes.changedArea.Length; i++)
                        {
                            long offset = changes.changedArea[i].start;
                            long length = changes.changedArea[i].length;

                            // Calculate the starting block for this set of changes
                            long startoffset = offset / alignToBlockSize * alignToBlockSize;

                            // Calculate the end block for this set of changes
                            long endOffset = (offset + length - 1) / alignToBlockSize * alignToBlockSize;

                            // Calculate the size of each block we "merged" for this change set.
                            for (long x = startoffset; x <= endOffset; x += alignToBlockSize)
                            {
                                // A block at or below the last one yielded is skipped, so each
                                // aligned block appears at most once.
                                if (x > lastchangedblock)
                                {
                                    lastchangedblock = x;

                                    // We don't want to add more than the disk capacity
                                    // So we must make an exception for the last block
                                    yield return new ChangedBlock(
                                        x,
                                        (x + alignToBlockSize) <= this.DiskCapacity ? alignToBlockSize : this.DiskCapacity - x);
                                }
                            }
                        }

                        startPosition = changes.startOffset + changes.length;
                    }
                    while (startPosition < this.DiskCapacity);
                }
                else
                {
                    do
                    {
                        DiskChangeInfo changes = this.session.VimService.QueryChangedDiskAreas(
                            this.VirtualMachineMor,
                            this.VMSnapshotMor,
                            this.Key,
                            startPosition,
                            changeId);

                        if (changes == null)
                        {
                            throw new Exception("ALTERR_VMWAREBACKUPOPERATION_011");
                        }

                        if (changes.changedArea == null)
                        {
                            startPosition = changes.startOffset + changes.length;
                            continue;
                        }

                        for (int i = 0; i < changes.changedArea.Length; i++)
                        {
                            long length = changes.changedArea[i].length;
                            long offset = changes.changedArea[i].start;

                            // Unaligned areas are passed on with the server's start and length
                            // unchanged.
                            yield return new ChangedBlock(offset, length);
                        }

                        startPosition = changes.startOffset + changes.length;
                    }
                    while (startPosition < this.DiskCapacity);
                }
                    
            }
            else
            {
                // Null changeId: aligned, consecutive blocks cover the whole disk, with the last
                // one cut to DiskCapacity; unaligned, a single block (0, DiskCapacity) is yielded
                // and the loop stops. A capacity of zero yields nothing.
                for (long x = 0; x < this.DiskCapacity; x += alignToBlockSize)
                {
                    yield return align
                                     ? new ChangedBlock(x, x + alignToBlockSize <= this.DiskCapacity ? alignToBlockSize : this.DiskCapacity - x)
                                     : new ChangedBlock(0, this.DiskCapacity);

                    if (!align)
                    {
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads changeTrackingEnabled from the live VM's config property on every call, so it
        /// shows the current server setting.
        /// </summary>
        private bool IsCbtEnabled()
        {
            return ((VirtualMachineConfigInfo)DataAccessHelper.GetProperty(this.session, this.VirtualMachineMor, "VirtualMachine", "config")).changeTrackingEnabled;
        }

        /// <summary>
        /// True only when CBT is on and the disk's datastore has summary type VMFS; the type is
        /// upper-cased first, so letter case does not matter. The backing is cast to the
        /// file-backing type to reach its datastore reference.
        /// </summary>
        private bool IsActiveDiskAreasSupported(VimApi.VirtualDevice virtualDisk)
        {
            if (this.IsCbtEnabled())
            {
                object datastoreType = DataAccessHelper.GetProperty(
                    this.session,
                    ((VirtualDeviceFileBackingInfo)virtualDisk.backing).datastore,
                    "Datastore",
                    "summary.type");

                return datastoreType.ToString().ToUpper() == "VMFS";
            }

            return false;
        }

        /// <summary>
        /// Writes a trace labelled with this type and the given method name, including the
        /// exception when one is passed. In an interactive session the text also goes to the
        /// console, without the exception.
        /// </summary>
        private void Log(string text, string methodName, Exception ex = null)
        {
            if (this.logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName), text);
            }
            else
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName), text, ex);
            }

            if (!Environment.UserInteractive)
            {
                return;
            }

            Console.WriteLine(text);
        }
    }
}
