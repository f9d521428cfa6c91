/*
 * Drives the VMware side of a VM backup and of changed block tracking (CBT). PrepareBackup, or
 * VssFreezeSnapshot followed by CompleteFreezeSnapshot, creates the named backup snapshot and
 * stores its reference, config and create time in fields. The disk listing, the serializers,
 * GetBackupStream and GetChangedBlocks read those fields, so one of these paths must run first.
 * ReleaseBackup deletes the snapshot and by default disposes the shared session. The CBT methods
 * read capability and config through the property collector and change tracking with reconfigure
 * tasks, each applied through a temporary snapshot. Errors mostly surface as exceptions whose
 * message is a code, with extra values joined by "|^|".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using static Lannoto.Contracts.Data.HostManagement.Vss;
using Lannoto.Contracts.Data.Vmware;
using static Lannoto.Contracts.Data.Vmware.GuestHelper;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Providers.Vmware.Vddk;
using Newtonsoft.Json;
using Vim25Api;

namespace Lannoto.Providers.Vmware.BackupRestore
{
    public partial class VmwareBackupProvider : IVmwareBackupProvider
    {
        public Stream BackupDataStream { get; set; }

        public bool FullBackup { get; private set; }

        /// <summary>
        /// Config captured from the backup snapshot, not the live VM, by PrepareBackup or
        /// CompleteFreezeSnapshot. The disk listing, GetBackupStream and both serializers read it,
        /// so it must be set before any of them is called.
        /// </summary>
        public VirtualMachineConfigInfo VirtualMachineConfig { get; private set; }

        /// <summary>
        /// Reference to the VM being backed up, shared by every server call in this class.
        /// ReleaseBackup looks it up again by virtualMachineId before deleting the snapshot.
        /// </summary>
        public ManagedObjectReference VirtualMachineMor { get; private set; }

        /// <summary>
        /// Reference to the snapshot made by PrepareBackup or VssFreezeSnapshot. It holds whatever
        /// the create task returned, so it can be null. GetChangedBlocks refuses to run without it,
        /// and GetVmSnapshotConfig queries it for the frozen disk layout.
        /// </summary>
        public ManagedObjectReference VMSnapshotMor { get; private set; }

        public string PreviousDiskChangeId { get; private set; }

        public string CurrentDiskChangeId { get; private set; }

        public string Filename { get; private set; }

        public bool ActiveDiskAreasSupported { get; private set; }

        public bool CbtEnabled { get; private set; }

        public int Key { get; private set; }

        /// <summary>
        /// Creation time of the backup snapshot, converted to local time when it is read from the
        /// snapshot tree. GetSnapshotCreateTime turns it back into UTC on request.
        /// </summary>
        public DateTime SnapshotCreateTime { get; set; }

        private readonly ILogProvider logProvider;

        private readonly SessionManager session;

        private readonly string virtualMachineId;

        /// <summary>
        /// Last read of the VM's snapshot property. Every method that needs it reads it again from
        /// the server, because creating or deleting a snapshot makes an earlier read stale.
        /// </summary>
        private VirtualMachineSnapshotInfo snapshotInfo = null;

        /// <summary>
        /// Tree node that FindVirtualMachineSnapshotTree matched by name. It is set only on a
        /// match, so a search that finds nothing leaves the previous value in place.
        /// </summary>
        private VirtualMachineSnapshotTree virtualMachineSnapshotTree = null;

        /// <summary>
        /// TypeNameHandling.All writes .NET type names into the JSON. The config holds derived
        /// device and backing types, and these names let them be told apart when the JSON is read
        /// back with the same settings.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

        /// <summary>
        /// Passed unchanged to each VmwareBackupStream that GetBackupStream creates.
        /// </summary>
        public readonly IVmwareControllerOptions vmwareControllerOptions;

        /// <summary>
        /// Name given to the backup snapshot. The delete, verify and tree-search steps all find the
        /// snapshot by this name, so the same value must be in place from PrepareBackup through
        /// ReleaseBackup.
        /// </summary>
        private readonly string lannotoBackupSnapshotName;

        private readonly string lannotoBackupSnapshotDescription;

        private const string VellarelSnapshotPrefix = "VELLAREL_TEMP_SNAPSHOT_DO_NOT_DELETE_";

        /// <summary>
        /// Writes the backup components document to a file and lets
        /// VirtualMachineHelper.VssSucceeded judge the writer results from that file. If anything
        /// throws, the method returns false with WritersPresent.None and two empty lists, so
        /// callers always get non-null outs.
        /// </summary>
        public bool CheckVssBackupComponentsDocument(
            string backupComponentDocument,
            string tempFolderPath,
            out WritersPresent writersPresent,
            out List<KeyValuePair<string, bool>> writerResults,
            out List<KeyValuePair<string, string>> writerNames)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                Log(currentMethod, "Checking VSS metadata");
                // A new GUID in each file name keeps repeated or parallel checks in the same temp
                // folder from overwriting one another's document.
                var path = Path.Combine(tempFolderPath, "BCD_" + Guid.NewGuid() + ".xml");
                File.WriteAllText(path, backupComponentDocument);
                Log(currentMethod, "Metadata file created at: " + path);
                return VirtualMachineHelper.VssSucceeded(path, logProvider, out writersPresent, out writerResults, out writerNames);
            }
            catch (Exception e)
            {
                Log(currentMethod, "EXCEPTION WHILE CHECKING METADATA", e);
                writersPresent = WritersPresent.None;
                writerResults = new List<KeyValuePair<string, bool>>();
                writerNames = new List<KeyValuePair<string, string>>();
                return false;
            }
        }

        /// <summary>
        /// Returns true when the create task returned a snapshot reference, which means
        /// ReleaseBackup has to be called later. quiesced is passed to VMware as the snapshot's
        /// quiesce flag and also gates both VSS checks. With quiesced false, vssSuccess is false
        /// and the writer outs keep their empty defaults.
        /// </summary>
        public bool PrepareBackup(
            string tempFolderPath,
            out bool vssSuccess,
            out NotSupportedReason notSupportedReason,
            out WritersPresent writersPresent,
            out List<KeyValuePair<string, bool>> writerResults,
            out List<KeyValuePair<string, string>> writerNames,
            out IEnumerable<string> vssDocuments,
            bool quiesced = true)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                // Defaults for the outs. The VSS helpers overwrite them only when they are called,
                // so when quiescing is off the caller receives these values, including
                // KnownUnsupportedWorkload as the reason.
                notSupportedReason = NotSupportedReason.KnownUnsupportedWorkload;
                writersPresent = WritersPresent.None;
                writerResults = new List<KeyValuePair<string, bool>>();
                writerNames = new List<KeyValuePair<string, string>>();
                Log(currentMethod, $"Preparing Backup in TempFolderPath: {tempFolderPath}");
                var snapshotExisted = false;
                vssDocuments = null;
                // A snapshot with the backup name left over from an earlier run is deleted first.
                // The tree is then read again, so the check for other agents sees the state after
                // the delete rather than before it.
                snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "snapshot");
                Log(currentMethod, "Snapshot Info retrieved");
                if (snapshotInfo != null)
                {
                    Log(currentMethod, "Searching for the Vellarel snapshot in order to delete it");
                    VirtualMachineHelper.DeleteSnapshot(session, lannotoBackupSnapshotName, snapshotInfo.rootSnapshotList);
                    snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "snapshot");
                    Log(currentMethod, "Snapshot Info retrieved (refreshed)");
                    if (snapshotInfo != null)
                    {
                        // Runs only when snapshots other than the deleted one remain. A VM that
                        // has no snapshot tree at all skips this check.
                        VirtualMachineHelper.VerifyNoOtherAgentsHaveSnapshots(session,
                            lannotoBackupSnapshotName, snapshotInfo.rootSnapshotList, logProvider);
                        Log(currentMethod, "No Vellarel Backup Snapshot has been found linked to another Agent");
                    }
                }

                // Because of the && short-circuit, the pre-snapshot check and its
                // notSupportedReason assignment are skipped entirely when quiesced is false.
                vssSuccess = quiesced && VirtualMachineHelper.CheckVssSupportPreSnapshot(logProvider, session, VirtualMachineMor, out notSupportedReason);
                Log(currentMethod, $"First Vss Check: Vss is: {(vssSuccess ? "supported" : "not supported")}");
                // In CreateSnapshot_Task the fourth argument, false, leaves guest memory out of
                // the snapshot, and the fifth passes the quiesce choice through.
                // WaitForTaskAndGetMor blocks until the task finishes and returns the new
                // snapshot's reference.
                VMSnapshotMor = session.WaitForTaskAndGetMor(session.VimService.CreateSnapshot_Task(VirtualMachineMor, lannotoBackupSnapshotName, lannotoBackupSnapshotDescription, false, quiesced), logProvider);
                // snapshotExisted records only that this call got a snapshot reference. It becomes
                // the return value that tells the caller a release is owed.
                if (VMSnapshotMor != null)
                {
                    Log(currentMethod, "Virtual Machine Snapshot has been created - Release is required");
                    snapshotExisted = true;
                }

                if (vssSuccess)
                {
                    // The second check works against the snapshot that now exists, found by its
                    // name. It can turn vssSuccess back to false, and it fills vssDocuments along
                    // with the writer and reason outs.
                    vssSuccess = VirtualMachineHelper.CheckVssSupportByCheckingManifestPostSnapshot(tempFolderPath, logProvider, session, VirtualMachineMor, lannotoBackupSnapshotName, out notSupportedReason, out vssDocuments, out writersPresent, out writerResults, out writerNames);
                    Log(currentMethod, $"Second Check: Vss is: {(vssSuccess ? "successful" : "not successful")}");
                }
                else
                {
                    // Reached either because quiescing was requested but the first check failed,
                    // or because quiescing was turned off by the caller. The log text tells the
                    // two cases apart.
                    Log(currentMethod, quiesced ? "VM Does not support VSS" : "Vmware quiescing is disabled because the Vellarel guest agent is being used");
                }

                // Config is read from the snapshot rather than the VM, so the disks, backings and
                // change IDs describe the frozen state that the backup will read.
                VirtualMachineConfig = VirtualMachineHelper.GetVirtualMachineSnapshotConfigInfo(session, VMSnapshotMor);
                Log(currentMethod, "Virtual Machine Config retrieved");

                //required to get the snapshot create time
                snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "snapshot");
                Log(currentMethod, "Snapshot Info has been refreshed");

                // FindVirtualMachineSnapshotTree stores the matching node in
                // virtualMachineSnapshotTree as a side effect, and the next line reads that node's
                // createTime.
                if (snapshotInfo != null)
                {
                    FindVirtualMachineSnapshotTree(lannotoBackupSnapshotName, snapshotInfo.rootSnapshotList);
                    this.SnapshotCreateTime = virtualMachineSnapshotTree.createTime.ToLocalTime();
                    Log(currentMethod, $"Snapshot Create Time: {this.SnapshotCreateTime}");

                    // The raw createTime from the host is compared with the agent's UTC clock. A
                    // large gap only produces a warning and does not stop the backup.
                    LogAndCompareUtcTime(virtualMachineSnapshotTree.createTime);
                }

                Log(currentMethod, "Backup Prepared");
                return snapshotExisted;
            }
            catch (Exception e)
            {
                {
                    Log(currentMethod, $"Exception occurred while preparing backup in temp folder: {tempFolderPath}", e);
                    // The error code depends on the mode: 003 reports a failure on the quiesced
                    // path and 104 a failure on the unquiesced path. The original exception is
                    // kept as the inner exception.
                    if (quiesced)
                    {
                        throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_003", e);
                    }

                    throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_104", e);
                }
            }
        }

        // UTC method that checks if VMware Host's time and Agent's time differ more than 5 minutes
        private void LogAndCompareUtcTime(DateTime vmwareHostUtcTime)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            // The agent clock is read in UTC so that it is compared like for like with the host's
            // createTime.
            DateTime agentHostUtcTime = DateTime.UtcNow;
            Log(currentMethod, $"Agent UTC time: {agentHostUtcTime} and VMware host UTC time: {vmwareHostUtcTime}");
            // Duration makes the gap absolute, so the warning fires whichever clock is ahead.
            // Example: agent 12:00 and host 11:53 gives 7 minutes, which is over 5 and logs a
            // warning; a 3-minute gap logs nothing.
            TimeSpan timeSpanBetweenHosts = agentHostUtcTime.Subtract(vmwareHostUtcTime).Duration();
            if (timeSpanBetweenHosts > TimeSpan.FromMinutes(5))
            {                        
                logProvider.TraceWarning(this, currentMethod,
                    "Time difference between Agent Host and VMware is approximately : "
                    + timeSpanBetweenHosts.TotalMinutes.ToString("##.##") + " minutes. This can cause problems", null);
            }
        }

        /// <summary>
        /// Snapshot step of the freeze path. It creates the backup snapshot with no memory and no
        /// quiescing, with no cleanup beforehand and no VSS checks, and returns whether a reference
        /// came back. CompleteFreezeSnapshot must run afterwards to load the config and create
        /// time. tempFolderPath is used only in log text.
        /// </summary>
        public bool VssFreezeSnapshot(string tempFolderPath)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                Log(currentMethod, $"Preparing Backup in TempFolderPath: {tempFolderPath}");
                // Both false arguments mean no memory and no VMware quiescing. The snapshot still
                // uses the shared backup name, so ReleaseBackup and DeleteSnapshotIfPresent can
                // find it later.
                VMSnapshotMor = session.WaitForTaskAndGetMor(session.VimService.CreateSnapshot_Task(VirtualMachineMor, lannotoBackupSnapshotName, lannotoBackupSnapshotDescription, false, false), logProvider);
                if (VMSnapshotMor != null)
                {
                    Log(currentMethod, "Virtual Machine Snapshot has been created - Release is required");
                    return true;
                }

                Log(currentMethod, "Virtual Machine Snapshot is null - returning false");
                return false;
            }
            catch (Exception e)
            {
                Log(currentMethod, $"Exception occurred while taking VSS freeze snapshot: {tempFolderPath}", e);
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_103", e);
            }
        }

        /// <summary>
        /// Second half of the freeze path. It does the same config and create-time steps as the end
        /// of PrepareBackup, without the clock comparison, and it uses VMSnapshotMor from
        /// VssFreezeSnapshot.
        /// </summary>
        public void CompleteFreezeSnapshot()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                VirtualMachineConfig = VirtualMachineHelper.GetVirtualMachineSnapshotConfigInfo(session, VMSnapshotMor);
                Log(currentMethod, "Virtual Machine Config retrieved");

                //required to get the snapshot create time
                snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "snapshot");
                Log(currentMethod, "Snapshot Info has been refreshed");

                // With no snapshot tree on the VM, SnapshotCreateTime keeps its earlier value.
                if (snapshotInfo != null)
                {
                    FindVirtualMachineSnapshotTree(lannotoBackupSnapshotName, snapshotInfo.rootSnapshotList);
                    this.SnapshotCreateTime = virtualMachineSnapshotTree.createTime.ToLocalTime();
                    Log(currentMethod, $"Snapshot Create Time: {this.SnapshotCreateTime}");
                }

                Log(currentMethod, "Backup Prepared");
            }
            catch (Exception e)
            {
                {
                    Log(currentMethod, $"Exception occurred while completing snapshot", e);
                    throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_103", e);
                }
            }
        }

        /// <summary>
        /// Standalone form of the cleanup that opens PrepareBackup. A VM with no snapshots at all
        /// returns without doing anything, and any failure is rethrown with code 105.
        /// </summary>
        public void DeleteSnapshotIfPresent()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "snapshot");
                Log(currentMethod, "Snapshot Info retrieved");

                if (snapshotInfo != null)
                {
                    Log(currentMethod, "Searching for the Vellarel snapshot in order to delete it");
                    // The snapshot is found by the backup name inside the tree. The tree is then
                    // read again, because the delete changes it.
                    VirtualMachineHelper.DeleteSnapshot(session, lannotoBackupSnapshotName, snapshotInfo.rootSnapshotList);
                    snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "snapshot");
                    Log(currentMethod, "Snapshot Info retrieved (refresheD)");

                    // After the delete, a null snapshot property means the VM has no snapshots
                    // left, so there is nothing more to verify.
                    if (snapshotInfo != null)
                    {
                        VirtualMachineHelper.VerifyNoOtherAgentsHaveSnapshots(session,
                            lannotoBackupSnapshotName, snapshotInfo.rootSnapshotList, logProvider);
                        Log(currentMethod, "No Vellarel Backup Snapshot has been found linked to another Agent");
                    }
                }
            }
            catch (Exception e)
            {
                {
                    Log(currentMethod, $"Exception occurred while deleting snapshot", e);
                    throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_105", e);
                }
            }
        }

        /// <summary>
        /// Depth-first search of the snapshot tree. A node whose name matches is stored but its
        /// children are not searched, while a node that does not match is searched recursively. The
        /// loop does not stop after a match, so when names repeat, the last match visited wins.
        /// </summary>
        private void FindVirtualMachineSnapshotTree(
            string snapshotName,
            IEnumerable<VirtualMachineSnapshotTree> snapshotTree)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            // Leaf nodes have null child lists, and this check is what ends the recursion.
            if (snapshotTree == null)
            {
                Log(currentMethod, "Snapshot Tree is NULL - Returning");
                return;
            }

            foreach (var snap in snapshotTree)
            {
                // Names are compared with ordinal ==, so letter case must match exactly.
                if (snap.name == snapshotName)
                {
                    Log(currentMethod, $"Snapshot {snapshotName} CreateTime is: {snap.createTime}");
                    virtualMachineSnapshotTree = snap;
                }
                else
                {
                    FindVirtualMachineSnapshotTree(snapshotName, snap.childSnapshotList);
                    Log(currentMethod, "Snapshot is not a Vellarel snapshot or it was not created on this agent. Recursively get child snapshot");
                }
            }
        }

        /// <summary>
        /// Produces the JSON form of the snapshot config with embedded type names. A null config is
        /// refused with code 004 before serializing. A serializer failure is wrapped in code 005
        /// with the VM name appended.
        /// </summary>
        public string GetVirtualMachineConfigString()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            if (VirtualMachineConfig == null)
            {
                Log(currentMethod, "Cannot serialize a null Virtual Machine Config");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_004");
            }

            try
            {
                Log(currentMethod, "Serializing VirtualMachineConfigInfo to json");
                // Formatting.None keeps the output on a single line, with no indentation.
                var configString = JsonConvert.SerializeObject(VirtualMachineConfig, Formatting.None, jsonSettings);
                Log(currentMethod, "VirtualMachineConfigInfo serialized to json");
                return configString;
            }
            catch (Exception e)
            {
                Log(currentMethod, "Could not retrieve the virtual machine config to json", e);
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_005|^|" + VirtualMachineConfig.name, e);
            }
        }

        /// <summary>
        /// Binary-serializes the same config into a new MemoryStream. The caller receives the
        /// stream and is responsible for disposing it.
        /// </summary>
        public MemoryStream GetVirtualMachineConfigStream()
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            if (VirtualMachineConfig == null)
            {
                Log(currentMethod, "Cannot serialize a null Virtual Machine Config");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_004");
            }

            try
            {
                Log(currentMethod, "Serializing VirtualMachineConfigInfo");
                // BinaryFormatter needs every type in the config graph to be marked serializable,
                // and a failure here surfaces as code 005.
                var binaryFormatter = new BinaryFormatter();
                var memoryStream = new MemoryStream();
                binaryFormatter.Serialize(memoryStream, VirtualMachineConfig);
                memoryStream.Flush();
                // Rewinding to 0 is needed because the stream is left at its end after writing,
                // and a reader would otherwise get zero bytes.
                memoryStream.Position = 0;
                Log(currentMethod, "VirtualMachineConfigInfo serialized");
                return memoryStream;
            }
            catch (Exception e)
            {
                Log(currentMethod, "Could not retrieve the virtual machine config stream", e);
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_005|^|" + VirtualMachineConfig.name, e);
            }
        }

        /// <summary>
        /// Filters the snapshot config's device list down to VirtualDisk entries and copies them
        /// into a list. A failure is reported with code 006 and the VM name.
        /// </summary>
        public IEnumerable<VirtualDisk> GetVirtualDisksFromConfig()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                return VirtualMachineConfig.hardware.device.OfType<VirtualDisk>().ToList();
            }
            catch (Exception e)
            {
                Log(currentMethod, "Could not retrieve the virtual disks from config", e);
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_006|^|" + VirtualMachineConfig.name, e);
            }
        }

        /// <summary>
        /// useSnapshot chooses between the stored snapshot config and a fresh read of the live VM
        /// config. Disks whose backing is neither flat version 2 nor SE sparse are skipped, and so
        /// are disks whose mode mentions independent. The rest become Vmdk records. A failure on
        /// any single disk stops the whole listing.
        /// </summary>
        public IEnumerable<Vmdk> GetVirtualDisksAndConvertToVmdks(bool useSnapshot)
        {
            var vmdks = new List<Vmdk>();
            var currentMethod = MethodBase.GetCurrentMethod();

            try
            {
                List<VirtualDisk> vmDisks;
                if (useSnapshot)
                {
                    Log(currentMethod, "Getting VM Config from Snapshot");
                    vmDisks = VirtualMachineConfig.hardware.device.OfType<VirtualDisk>().ToList();
                }
                else
                {
                    Log(currentMethod, "Getting VM Config directly from VM");
                    vmDisks = VirtualMachineHelper.GetVirtualMachineConfigInfo(session, this.VirtualMachineMor, this.logProvider)
                        .hardware.device.OfType<VirtualDisk>().ToList();
                }

                foreach (var virtualDisk in vmDisks)
                {
                    Log(currentMethod, $"Processing Virtual Disk: {virtualDisk.key}");
                    // All three are reset for each disk, so the error message for a failing disk
                    // carries only that disk's values.
                    string changeId = null, filename = null, diskUuid = string.Empty;
                    try
                    {
                        var backing = virtualDisk.backing;
                        // Raw device mappings and every other backing type stop here, so they
                        // never appear in the returned list.
                        if (backing as VirtualDiskFlatVer2BackingInfo == null
                            && backing as VirtualDiskSeSparseBackingInfo == null)
                        {
                            Log(currentMethod, "Disk is not supported");
                            continue;
                        }

                        // A flat version 2 disk fills the three values from its own backing. If it
                        // is independent, it is dropped before the SE sparse branch is reached.
                        if (backing as VirtualDiskFlatVer2BackingInfo != null)
                        { 
                            
                            var flatDisk = (VirtualDiskFlatVer2BackingInfo)backing;
                            changeId = flatDisk.changeId;
                            filename = flatDisk.fileName;
                            diskUuid = flatDisk.uuid;
                            Log(currentMethod, "Virtual Disk is of type VirtualDiskFlatVer2BackingInfo");
                            Log(currentMethod, $"changeId: {changeId}");
                            Log(currentMethod, $"filename: {filename}");
                            Log(currentMethod, $"mode    : {flatDisk.diskMode}");
                            // The test is a case-insensitive substring match, so
                            // independent_persistent and independent_nonpersistent both match.
                            // Such disks are not captured by snapshots, which is why they are
                            // skipped.
                            if (flatDisk.diskMode != null && flatDisk.diskMode.ToLowerInvariant().Contains("independent"))
                            {
                                Log(currentMethod, "Disk is an independent disk. Will skip");
                                continue;
                            }
                        }

                        // The SE sparse case mirrors the flat case field for field. A backing can
                        // be only one of the two types, so at most one branch fills the values.
                        if (backing as VirtualDiskSeSparseBackingInfo != null)
                        {
                            var seSparseDisk = (VirtualDiskSeSparseBackingInfo)backing;
                            changeId = seSparseDisk.changeId;
                            filename = seSparseDisk.fileName;
                            diskUuid = seSparseDisk.uuid;
                            
                            Log(currentMethod, "Virtual Disk is of type VirtualDiskSeSparseBackingInfo");
                            Log(currentMethod, $"changeId: {changeId}");
                            Log(currentMethod, $"filename: {filename}");
                            Log(currentMethod, $"mode    : {seSparseDisk.diskMode}");
                            if (seSparseDisk.diskMode != null && seSparseDisk.diskMode.ToLowerInvariant().Contains("independent"))
                            {
                                Log(currentMethod, "Disk is an independent disk. Will skip");
                                continue;
                            }
                        }

                        // The key is formatted with the invariant culture so it reads the same on
                        // any machine. Capacity is KB times 1024; for example, 10485760 KB becomes
                        // 10737418240 bytes.
                        vmdks.Add(
                            new Vmdk
                            {
                                ChangeId = changeId,
                                Key = virtualDisk.key.ToString(CultureInfo.InvariantCulture),
                                Uuid = diskUuid,
                                Filename = filename,
                                DiskCapacity = virtualDisk.capacityInKB * 1024
                            });

                        Log(currentMethod,
                            $"Virtual Disk Key: {virtualDisk.key} has been added");
                    }
                    catch (Exception e)
                    {
                        Log(currentMethod,
                            $"Failed to process virtual disk key: {virtualDisk.key} with change id: {changeId} with filename: {filename}",
                            e);
                        // This exception is thrown inside the outer try, so the outer catch wraps
                        // it a second time with code 008. The disk key, change ID and filename
                        // stay in the inner exception.
                        throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_007|^|" + virtualDisk.key + "|^|" + changeId +
                                            "|^|" + filename, e);
                    }
                }

                return vmdks;
            }
            catch (Exception e)
            {
                Log(currentMethod, "Failed to retrieve the virtual disks", e);
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_008|^|" + VirtualMachineConfig.name, e);
            }
        }

        /// <summary>
        /// SnapshotCreateTime is stored in local time, so utc true converts it back with
        /// ToUniversalTime, and utc false returns it as stored.
        /// </summary>
        public DateTime GetSnapshotCreateTime(bool utc = false)
        {
            if (!utc)
            {
                return this.SnapshotCreateTime;
            }
            else
            {
                return this.SnapshotCreateTime.ToUniversalTime();
            }
        }

        /// <summary>
        /// Reads only the VM-wide changeTrackingEnabled flag from a fresh copy of the live config.
        /// Unlike IsCbtEnabled, it does not look at the specified flag or at any per-disk setting.
        /// </summary>
        public bool IsVirtualMachineCbtEnabled()
        {
            var vmConfigInfo =
                (VirtualMachineConfigInfo) DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "config");

            return vmConfigInfo.changeTrackingEnabled;
        }

        /// <summary>
        /// Finds the disk in the snapshot config whose flat or SE sparse backing UUID matches uuid,
        /// ignoring case, and returns a VmwareBackupStream over that disk in the snapshot. Example:
        /// "ABC.vmdk" is cut to "ABC", which then matches a backing UUID "abc".
        /// </summary>
        public Stream GetBackupStream(
            string uuid,
            Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOS,
            VmwareManagedProcessData managedProcessData)
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            VirtualDisk virtualDisk = null;
            // Only a final ".vmdk", in any letter case, is removed; for example, "x.vmdk.vmdk"
            // becomes "x.vmdk".
            uuid = uuid.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase) ? uuid.Substring(0, uuid.LastIndexOf(".vmdk", StringComparison.OrdinalIgnoreCase)) : uuid;

            // GetVirtualDisksFromConfig reads the stored snapshot config, so the disk is looked up
            // as it was at snapshot time.
            foreach (var disk in GetVirtualDisksFromConfig())
            {
                if (disk.backing as VirtualDiskFlatVer2BackingInfo != null)
                {
                    if (((VirtualDiskFlatVer2BackingInfo) disk.backing).uuid.Equals(
                        uuid, StringComparison.OrdinalIgnoreCase))
                    {
                        virtualDisk = disk;
                        break;
                    }

                    // A flat backing that does not match moves straight on to the next disk
                    // without trying the SE sparse test.
                    continue;
                }

                if (disk.backing as VirtualDiskSeSparseBackingInfo != null)
                {
                    if (((VirtualDiskSeSparseBackingInfo) disk.backing).uuid.Equals(
                        uuid, StringComparison.OrdinalIgnoreCase))
                    {
                        virtualDisk = disk;
                        break;
                    }
                }
            }

            // Raw device mappings and other backings never match above, so asking for one of them
            // ends here with code 009.
            if (virtualDisk == null)
            {
                Log(currentMethod, "Virtual disk was not found - Cannot backup file");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_009|^|" + uuid);
            }

            // Both accepted backing types derive from VirtualDeviceFileBackingInfo. Its fileName
            // is the datastore path handed to the stream.
            var backing = virtualDisk.backing as VirtualDeviceFileBackingInfo;
            if (backing == null)
            {
                Log(currentMethod, "Backing is null - Cannot backup file");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_010");
            }

            // The VDDK instance is built from managedProcessData and the cleaned uuid. Its
            // concrete type is logged because the provider can return different implementations.
            IVddkManaged vddkManaged = VddkInstanceProvider.GetVddkManagedInstance(managedProcessData, uuid, logProvider);
            Log(currentMethod, "VddkManaged type: " + vddkManaged.GetType().Name);

            // The stream receives the snapshot and VM references so it reads the frozen disk. Its
            // size is capacityInKB times 1024.
            return new VmwareBackupStream(vddkManaged, session, backing.fileName,
                                          virtualDisk.capacityInKB*1024, VMSnapshotMor, this.VirtualMachineMor, hostOS, this.vmwareControllerOptions);
        }

        /// <summary>
        /// Asks the connected service instance for its current time, which is the server's clock
        /// rather than the agent's.
        /// </summary>
        public DateTime GetServerTime()
        {
            return session.VimService.CurrentTime(session.ServiceInstanceMor);
        }

        /// <summary>
        /// Looks the VM up again by virtualMachineId instead of trusting the cached reference, then
        /// deletes the backup snapshot by name. A VM that cannot be found throws 011, which the
        /// catch below wraps as 012. A VM with no snapshots returns normally.
        /// </summary>
        public void ReleaseBackup(bool disposeSession = true)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                Log(currentMethod, "Releasing Backup");

                // The fresh lookup overwrites VirtualMachineMor, so every later call on this
                // instance uses the refreshed reference.
                VirtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, virtualMachineId, logProvider);
                if (VirtualMachineMor == null)
                {
                    Log(currentMethod, $"MOR of Virtual Machine {virtualMachineId} is null");
                    throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_011|^|" + virtualMachineId);
                }

                Log(currentMethod, "Virtual Machine MOR retrieved");

                snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, VirtualMachineMor, "VirtualMachine", "snapshot");

                Log(currentMethod, "Snapshot Info retrieved");

                if (snapshotInfo == null)
                {
                    Log(currentMethod, "Snapshot Info is NULL - Returning");
                    return;
                }

                // The snapshot is deleted by name rather than by VMSnapshotMor, so a snapshot that
                // carries the backup name is removed even when this instance never recorded its
                // reference.
                VirtualMachineHelper.DeleteSnapshot(session, lannotoBackupSnapshotName, snapshotInfo.rootSnapshotList);

                Log(currentMethod, "Snapshot Deleted");
            }
            catch (Exception e)
            {
                {
                    Log(currentMethod, $"Exception occurred while removing Vellarel snapshot", e);
                    throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_012", e);
                }
            }
            finally
            {
                // The finally block runs on success, on the early return and on failure. Pass
                // false when the same session is still needed afterwards.
                if (disposeSession)
                {
                    session.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends text to logProvider, together with the exception when there is one. When running
        /// interactively it also prints the text to the console. With no logProvider nothing is
        /// written anywhere, console included.
        /// </summary>
        private void Log(MethodBase methodBase, string text, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            if (ex == null)
            {
                logProvider.Trace(this, methodBase, text);
            }
            else
            {
                logProvider.Trace(this, methodBase, text, ex);
            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }

        /// <summary>
        /// Reads the live VM's config through the property collector. A null reply throws 013.
        /// Otherwise the last VirtualMachineConfigInfo value in the reply is returned, or null if
        /// the reply held none, and callers check for that null.
        /// </summary>
        private VirtualMachineConfigInfo GetVmConfig()
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            Log(currentMethod, "Retrieving VM Config");

            VirtualMachineConfigInfo VirtualMachineConfigInfo = null;
            // The filter names one object, the VM, and one property path, config. RetrieveOptions
            // is left at its defaults.
            var res = session.VimService.RetrievePropertiesEx(new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector,
                                                              new[]
                                                                  {
                                                                      new PropertyFilterSpec
                                                                          {
                                                                              objectSet = new[]
                                                                                              {
                                                                                                  new ObjectSpec
                                                                                                      {
                                                                                                          obj =
                                                                                                              VirtualMachineMor
                                                                                                      }
                                                                                              },
                                                                              propSet = new[]
                                                                                            {
                                                                                                new PropertySpec
                                                                                                    {
                                                                                                        type =
                                                                                                            "VirtualMachine",
                                                                                                        pathSet =
                                                                                                            new[]
                                                                                                                {
                                                                                                                    "config"
                                                                                                                }
                                                                                                    }
                                                                                            }
                                                                      }
                                                                  }, new RetrieveOptions()));

            if (res == null)
            {
                Log(currentMethod, "Could not retrieve the VM info");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_013");
            }

            // Flattens the property lists of all returned objects, skips objects that have no
            // properties, and keeps only values of the wanted type.
            foreach (var dp in res.returnval.objects.Where(oc => oc.propSet != null)
                                .SelectMany(oc => oc.propSet, (oc, dp) => new { oc, dp })
                                .Where(a => a.dp.val is VirtualMachineConfigInfo)
                                .Select(a => a.dp))
            {
                VirtualMachineConfigInfo = (VirtualMachineConfigInfo)dp.val;
            }

            Log(currentMethod, "VM Config retrieved");
            return VirtualMachineConfigInfo;
        }

        /// <summary>
        /// Same read as GetVmConfig, but against VMSnapshotMor with type VirtualMachineSnapshot, so
        /// disks and change IDs are taken from the snapshot. A null reply throws 014.
        /// </summary>
        private VirtualMachineConfigInfo GetVmSnapshotConfig()
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            Log(currentMethod, "Retrieving Vm Snapshot Config");

            VirtualMachineConfigInfo virtualMachineConfigInfo = null;

            var res = session.VimService.RetrievePropertiesEx(new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector,
                                                              new[]
                                                                  {
                                                                      new PropertyFilterSpec
                                                                          {
                                                                              objectSet = new[]
                                                                                              {
                                                                                                  new ObjectSpec
                                                                                                      {
                                                                                                          obj =
                                                                                                              VMSnapshotMor
                                                                                                      }
                                                                                              },
                                                                              propSet = new[]
                                                                                            {
                                                                                                new PropertySpec
                                                                                                    {
                                                                                                        type =
                                                                                                            "VirtualMachineSnapshot",
                                                                                                        pathSet =
                                                                                                            new[]
                                                                                                                {
                                                                                                                    "config"
                                                                                                                }
                                                                                                    }
                                                                                            }
                                                                      }
                                                                  }, new RetrieveOptions()));

            if (res == null)
            {
                Log(currentMethod, "Could not retrieve the VM Snapshot Config");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_014");
            }

            foreach (var dp in res.returnval.objects.Where(oc => oc.propSet != null)
                                .SelectMany(oc => oc.propSet, (oc, dp) => new { oc, dp })
                                .Where(a => a.dp.val is VirtualMachineConfigInfo)
                                .Select(a => a.dp))
            {
                virtualMachineConfigInfo = (VirtualMachineConfigInfo)dp.val;
            }

            Log(currentMethod, "Snapshot Config Info retrieved");
            return virtualMachineConfigInfo;
        }

        /// <summary>
        /// Reads the VM's capability object, whose changeTrackingSupported fields the CBT checks
        /// depend on. A null reply throws 015, and a reply with no capability value returns null.
        /// </summary>
        private VirtualMachineCapability GetVmCapability()
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            Log(currentMethod, "Retrieving VM Capability");

            VirtualMachineCapability virtualMachineCapabilities = null;
            var res = session.VimService.RetrievePropertiesEx(new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector,
                                                              new[]
                                                                  {
                                                                      new PropertyFilterSpec
                                                                          {
                                                                              objectSet = new[]
                                                                                              {
                                                                                                  new ObjectSpec
                                                                                                      {
                                                                                                          obj =
                                                                                                              VirtualMachineMor
                                                                                                      }
                                                                                              },
                                                                              propSet = new[]
                                                                                            {
                                                                                                new PropertySpec
                                                                                                    {
                                                                                                        type =
                                                                                                            "VirtualMachine",
                                                                                                        pathSet =
                                                                                                            new[]
                                                                                                                {
                                                                                                                    "capability"
                                                                                                                }
                                                                                                    }
                                                                                            }
                                                                      }
                                                                  }, new RetrieveOptions()));

            if (res == null)
            {
                Log(currentMethod, "Could not retrieve VM Capability");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_015");
            }

            foreach (var dp in res.returnval.objects.Where(oc => oc.propSet != null)
                                .SelectMany(oc => oc.propSet, (oc, dp) => new { oc, dp })
                                .Where(a => a.dp.val is VirtualMachineCapability)
                                .Select(a => a.dp))
            {
                virtualMachineCapabilities = (VirtualMachineCapability)dp.val;
            }

            Log(currentMethod, "VM Capability retrieved");
            return virtualMachineCapabilities;
        }

        /// <summary>
        /// Removes a ".vmdk" suffix, then keeps the text after the first backslash, if there is
        /// one. The match against uuid is exact and case-sensitive, unlike GetBackupStream.
        /// </summary>
        private static VirtualDisk RetrieveVirtualDiskFromConfig(VirtualMachineConfigInfo config, string virtualDiskKey)
        {
            // Steps run in this order: the suffix is removed first, then the folder part. Only a
            // final ".vmdk" is taken off.
            virtualDiskKey = virtualDiskKey.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase)
                ? virtualDiskKey.Substring(0, virtualDiskKey.LastIndexOf(".vmdk", StringComparison.OrdinalIgnoreCase))
                : virtualDiskKey;

            // Example: "dir\abc.vmdk" loses ".vmdk" in the step above, then everything up to and
            // including the first backslash, which leaves "abc".
            virtualDiskKey = virtualDiskKey.IndexOf("\\", StringComparison.Ordinal) >= 0
                                 ? virtualDiskKey.Substring(virtualDiskKey.IndexOf("\\", StringComparison.Ordinal) + 1)
                                 : virtualDiskKey;

            // Unlike GetBackupStream and the disk listing, this search also matches raw disk
            // mapping backings, so the CBT checks can reach RDM disks. The first disk that matches
            // is returned, or null if none does.
            return config.hardware.device.OfType<VirtualDisk>().FirstOrDefault(x =>
                                                                 {
                                                                     if (x != null && x.backing != null)
                                                                     {
                                                                         if ((x.backing as
                                                                              VirtualDiskFlatVer2BackingInfo !=
                                                                              null &&
                                                                              string.Equals(
                                                                                  ((
                                                                                       VirtualDiskFlatVer2BackingInfo
                                                                                       )x.backing).uuid,
                                                                                  virtualDiskKey)) ||
                                                                             (x.backing as
                                                                              VirtualDiskSeSparseBackingInfo !=
                                                                              null &&
                                                                              string.Equals(
                                                                                  ((
                                                                                       VirtualDiskSeSparseBackingInfo
                                                                                       )x.backing).uuid,
                                                                                  virtualDiskKey)) ||
                                                                             (x.backing as
                                                                              VirtualDiskRawDiskMappingVer1BackingInfo
                                                                              != null &&
                                                                              string.Equals(
                                                                                  ((
                                                                                       VirtualDiskRawDiskMappingVer1BackingInfo
                                                                                       )x.backing).uuid,
                                                                                  virtualDiskKey)))
                                                                         {
                                                                             return true;
                                                                         }
                                                                     }

                                                                     return false;
                                                                 });
        }

        private bool VirtualMachineHasSnapshots()
        {
            //retrieve Properties Serivce gives error with the following filter : filter = "snapshot.rootSnapshotList"
            //this api approach will retrieve the whole snapshot tree object
            var snapshots =
                DataAccessHelper.GetProperty<VirtualMachineSnapshotInfo>(session, VirtualMachineMor, "snapshot", logProvider);
            // Any snapshot counts, including the backup snapshot itself, so the CBT enable paths
            // refuse to run while a backup snapshot exists.
            return snapshots != null;
        }

        /// <summary>
        /// Re-applies change tracking on the VM. It returns without changing anything when
        /// capability or config is missing, or when support or state is unspecified. If tracking is
        /// on, it turns tracking off, applies that, checks that no snapshots remain, turns tracking
        /// back on and applies that too. If tracking is off, it turns it on only when
        /// enableIfDisabled is true.
        /// </summary>
        public void ReenableCbt(bool enableIfDisabled = false)
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            Log(currentMethod, $"Re-enabling CBT - enableIfDisabled: {enableIfDisabled}");

            var vmCapability = GetVmCapability();

            if (vmCapability == null)
            {
                Log(currentMethod, "VMCapability is NULL");
                return;
            }

            // The value of changeTrackingSupported means something only when the Specified flag is
            // set, so an unspecified value is treated as unknown and nothing is changed.
            if (!vmCapability.changeTrackingSupportedSpecified)
            {
                Log(currentMethod, "Change Tracking Supported is not specified in VM Capability");
                return;
            }

            if (!vmCapability.changeTrackingSupported)
            {
                Log(currentMethod, "Change Tracking is not supported in VM capability");
                return;
            }

            // Config is read only after capability has passed, because a VM without CBT support
            // has nothing to change.
            var vmConfig = GetVmConfig();
            Log(currentMethod, "VmConfig retrieved");
            if (vmConfig == null)
            {
                Log(currentMethod, "VmConfig is NULL");
                return;
            }

            if (!vmConfig.changeTrackingEnabledSpecified)
            {
                Log(currentMethod, "Change Tracking Supported is not specified in VM Config");
                return;
            }

            // When tracking is already on, this branch runs the full off-then-on cycle, and
            // enableIfDisabled is not looked at.
            if (vmConfig.changeTrackingEnabled)
            {
                Log(currentMethod, "Change Tracking is enabled");
                session.WaitForTask(session.VimService.ReconfigVM_Task(VirtualMachineMor, new VirtualMachineConfigSpec
                {
                    changeTrackingEnabledSpecified = true,
                    changeTrackingEnabled = false
                }), logProvider);

                Log(currentMethod, "VM reconfigured");

                // Each reconfigure is applied by creating and then removing a throwaway snapshot
                // with no memory and no quiescing. Its name and description mark it as temporary.
                var stunUnstunSnapshot = session.WaitForTaskAndGetMor(session.VimService.CreateSnapshot_Task(
                                                                            VirtualMachineMor,
                                                                            "VELLAREL_STUN_UNSTUN",
                                                                            "Temporary snapshot to enable/disable change block tracking",
                                                                            false,
                                                                            false),
                                                                        logProvider);

                Log(currentMethod, "Snapshot MOR retrieved");
                // The two true arguments remove any child snapshots and consolidate the disks, so
                // the throwaway snapshot leaves no delta behind.
                session.WaitForTask(session.VimService.RemoveSnapshot_Task(stunUnstunSnapshot, true, true), logProvider);
                Log(currentMethod, "Snapshot Removed");

                // This check runs after the first throwaway snapshot is removed. If any snapshot
                // is still present, the method throws here and leaves tracking disabled.
                if (VirtualMachineHasSnapshots())
                {
                    throw new Exception("ALTERR_VMWARECBT_805");
                }

                // Tracking is turned back on only after the VM is known to have no snapshots, and
                // it is then applied through a second throwaway snapshot.
                session.WaitForTask(session.VimService.ReconfigVM_Task(VirtualMachineMor, new VirtualMachineConfigSpec
                {
                    changeTrackingEnabledSpecified = true,
                    changeTrackingEnabled = true
                }), logProvider);
                Log(currentMethod, "VM Reconfigured");

                stunUnstunSnapshot = session.WaitForTaskAndGetMor(session.VimService.CreateSnapshot_Task(
                                                                      VirtualMachineMor,
                                                                      "VELLAREL_STUN_UNSTUN",
                                                                      "Temporary snapshot to enable/disable change block tracking",
                                                                      false,
                                                                      false),
                                                                  logProvider);

                Log(currentMethod, "Snapshot MOR retrieved");
                session.WaitForTask(session.VimService.RemoveSnapshot_Task(stunUnstunSnapshot, true, true), logProvider);
                Log(currentMethod, "Snapshot Removed");
            }
            else
            {
                // With enableIfDisabled false, a VM whose tracking is off is left as it is.
                if (enableIfDisabled)
                {
                    // Checked before any reconfigure, so a VM that has snapshots is left
                    // completely unchanged.
                    if (VirtualMachineHasSnapshots())
                    {
                        throw new Exception("ALTERR_VMWARECBT_805");
                    }

                    Log(currentMethod, "Change Tracking is disabled and is going to be enabled");
                    session.WaitForTask(session.VimService.ReconfigVM_Task(VirtualMachineMor, new VirtualMachineConfigSpec
                    {
                        changeTrackingEnabledSpecified = true,
                        changeTrackingEnabled = true
                    }), logProvider);
                    Log(currentMethod, "VM reconfigured");

                    var stunUnstunSnapshot = session.WaitForTaskAndGetMor(session.VimService.CreateSnapshot_Task(
                                                                              VirtualMachineMor,
                                                                              "VELLAREL_STUN_UNSTUN",
                                                                              "Temporary snapshot to enable/disable change block tracking",
                                                                              false,
                                                                              false),
                                                                          logProvider);

                    Log(currentMethod, "Snapshot MOR retrieved");
                    session.WaitForTask(session.VimService.RemoveSnapshot_Task(stunUnstunSnapshot, true, true), logProvider);
                    Log(currentMethod, "Snapshot Removed");
                }
            }
        }


        /// <summary>
        /// Throws ALTERR_VMWARECBT_805 while the VM has any snapshot. Otherwise it turns tracking
        /// on and applies that through a throwaway snapshot. No capability check is made here,
        /// unlike ReenableCbt.
        /// </summary>
        public void EnableCbt()
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            if (VirtualMachineHasSnapshots())
            {
                throw new Exception("ALTERR_VMWARECBT_805");
            }
            Log(currentMethod, "Enabling CBT");
            session.WaitForTask(session.VimService.ReconfigVM_Task(VirtualMachineMor, new VirtualMachineConfigSpec
            {
                changeTrackingEnabledSpecified = true,
                changeTrackingEnabled = true
            }), logProvider);
            Log(currentMethod, "VM reconfigured");

            // Same create-and-remove step as in ReenableCbt. This is what applies the reconfigure.
            var stunUnstunSnapshot = session.WaitForTaskAndGetMor(session.VimService.CreateSnapshot_Task(
                                                                      VirtualMachineMor,
                                                                      "VELLAREL_STUN_UNSTUN",
                                                                      "Temporary snapshot to enable/disable change block tracking",
                                                                      false,
                                                                      false),
                                                                  logProvider);

            Log(currentMethod, "Snapshot MOR retrieved");
            session.WaitForTask(session.VimService.RemoveSnapshot_Task(stunUnstunSnapshot, true, true), logProvider);
            Log(currentMethod, "Snapshot Removed");
        }

        /// <summary>
        /// Turns tracking off and applies that through a throwaway snapshot. Unlike EnableCbt it
        /// does not check for existing snapshots first.
        /// </summary>
        public void DisableCbt()
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            Log(currentMethod, "Disabling CBT");
            session.WaitForTask(session.VimService.ReconfigVM_Task(VirtualMachineMor, new VirtualMachineConfigSpec
            {
                changeTrackingEnabledSpecified = true,
                changeTrackingEnabled = false
            }), logProvider);
            Log(currentMethod, "VM reconfigured");

            var stunUnstunSnapshot = session.WaitForTaskAndGetMor(session.VimService.CreateSnapshot_Task(
                                                                      VirtualMachineMor,
                                                                      "VELLAREL_STUN_UNSTUN",
                                                                      "Temporary snapshot to enable/disable change block tracking",
                                                                      false,
                                                                      false),
                                                                  logProvider);

            Log(currentMethod, "Snapshot MOR retrieved");
            session.WaitForTask(session.VimService.RemoveSnapshot_Task(stunUnstunSnapshot, true, true), logProvider);
            Log(currentMethod, "Snapshot Removed");
        }

        public bool IsCbtSupported(string virtualDiskKey)
        {
            // Virtual Disks with raw disk mappings which are in physical compatibility mode do not support CBT.
            var currentMethod = MethodBase.GetCurrentMethod();

            // The VM-level capability is checked first, and every later test is per disk.
            var vmCapability = GetVmCapability();

            // Support has to be both specified and true. Failing either means no disk on this VM
            // supports CBT, and no config read is made.
            if (!vmCapability.changeTrackingSupportedSpecified || !vmCapability.changeTrackingSupported)
            {
                return false;
            }

            var vmConfig = GetVmConfig();

            if (vmConfig == null)
            {
                Log(currentMethod, "Could not retrieve VM config");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_016");
            }

            // The key is cleaned and matched as described on RetrieveVirtualDiskFromConfig, so a
            // key carrying a folder and a ".vmdk" suffix still finds the disk.
            var virtualDisk = RetrieveVirtualDiskFromConfig(vmConfig, virtualDiskKey);

            if (virtualDisk == null)
            {
                Log(currentMethod, $"Could not find disk with virtualDiskKey: {virtualDiskKey}");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_017|^|" + virtualDiskKey);
            }

            // Flat and SE sparse disks always qualify once the VM itself supports CBT.
            if (virtualDisk.backing as VirtualDiskFlatVer2BackingInfo != null ||
                virtualDisk.backing as VirtualDiskSeSparseBackingInfo != null)
            {
                Log(currentMethod, "CBT is supported");
                return true;
            }

            // What is left at this point is either a raw disk mapping or some other backing. Any
            // other backing returns false below.
            var backingInfo = virtualDisk.backing as VirtualDiskRawDiskMappingVer1BackingInfo;

            if (backingInfo == null)
            {
                Log(currentMethod, "CBT is not supported since it is of type VirtualDiskRawDiskMappingVer1BackingInfo");
                return false;
            }

            // Only the exact string virtualMode qualifies. Physical mode, a null mode or a
            // different letter case all give false.
            if (backingInfo.compatibilityMode != null &&
                string.CompareOrdinal(backingInfo.compatibilityMode, "virtualMode") == 0)
            {
                Log(currentMethod, "Backing is a raw disk mapping and it is virtual compatibility mode - CBT is supported");
                return true;
            }

            Log(currentMethod, "Backing is a raw disk mapping and it is not in virtual compatibility mode - CBT is not supported");
            return false;
        }

        /// <summary>
        /// A disk counts as enabled only when every level agrees. The disk must support CBT, the VM
        /// config must have tracking specified and on, and extraConfig must hold ctkEnabled true.
        /// The entry keyed by the disk's bus and unit must also be true. A missing disk or
        /// controller, or an unexpected controller type, throws instead of returning false.
        /// </summary>
        public bool IsCbtEnabled(string virtualDiskKey)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            if (!IsCbtSupported(virtualDiskKey))
            {
                Log(currentMethod, "CBT cannot be enabled since it is not supported");
                return false;
            }

            // The config is read again here, separately from the read inside IsCbtSupported.
            var vmConfig = GetVmConfig();

            if (vmConfig == null)
            {
                Log(currentMethod, "Could not retrieve snapshot config information");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_018");
            }

            if (!vmConfig.changeTrackingEnabledSpecified || !vmConfig.changeTrackingEnabled)
            {
                Log(currentMethod, "CBT is disabled for all disks in the VM");
                return false;
            }

            var disk = RetrieveVirtualDiskFromConfig(vmConfig, virtualDiskKey);

            if (disk == null)
            {
                Log(currentMethod, $"Could not find disk with virtualDiskKey: {virtualDiskKey}");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_019|^|" + virtualDiskKey);
            }

            // Without both a controller key and a unit number the per-disk key cannot be built, so
            // this throws 020.
            if (!disk.controllerKeySpecified || !disk.unitNumberSpecified)
            {
                Log(currentMethod, "disk.controllerKeySpecified: " + disk.controllerKeySpecified);
                Log(currentMethod, "disk.unitNumberSpecified: " + disk.unitNumberSpecified);
                Log(currentMethod, "Virtual disk is not connected to any controller");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_020|^|" + virtualDiskKey);
            }


            // The controller is found in the same device list by matching its key to the disk's
            // controllerKey.
            var diskController = vmConfig.hardware.device.OfType<VirtualController>().FirstOrDefault(
                x => x.key == disk.controllerKey);

            if (diskController == null)
            {
                Log(currentMethod, "Could not find disk controller");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_021|^|" + virtualDiskKey);
            }

            // The prefix depends on the controller type: "scsi" for SCSI, "ide" for IDE and "sata"
            // for AHCI. Any other controller type throws 022.
            var diskSpecificConfigString = string.Empty;
            if (diskController as VirtualSCSIController != null)
            {
                diskSpecificConfigString = "scsi";
            }
            else if (diskController as VirtualIDEController != null)
            {
                diskSpecificConfigString = "ide";
            }
            else if (diskController as VirtualAHCIController != null)
            {
                diskSpecificConfigString = "sata";
            }
            else
            {
                Log(currentMethod, "Disk is not connected to a virtual SCSI or IDE or AHCI controller");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_022|^|" + virtualDiskKey);
            }

            if (vmConfig.extraConfig == null)
            {
                Log(currentMethod, "Could not read extra config information from config");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_023|^|" + virtualDiskKey);
            }

            // The VM-wide ctkEnabled entry must be a string equal to "true", ignoring case. A
            // value stored as any other type counts as absent.
            if (!vmConfig.extraConfig.Any(x => string.Equals(x.key, "ctkEnabled", StringComparison.OrdinalIgnoreCase) &&
                                               x.value is string &&
                                               string.Equals((string)x.value, "true", StringComparison.OrdinalIgnoreCase)))
            {
                Log(currentMethod,
                    "ctkEnabled = true not present in extraConfig entries - CBT is disabled");
                return false;
            }

            // Example: a disk at unit 1 on SCSI bus 0 gives the key "scsi0:1.ctkEnabled".
            diskSpecificConfigString += diskController.busNumber.ToString(CultureInfo.InvariantCulture) + ":" +
                                        disk.unitNumber + ".ctkEnabled";

            // The per-disk key is compared ignoring case, and so is its "true" value. If the entry
            // is missing, or holds any other value, the result is false.
            if (vmConfig.extraConfig.Any(x => string.Equals(x.key, diskSpecificConfigString,
                                                            StringComparison.OrdinalIgnoreCase) && x.value is string &&
                                              string.Equals((string)x.value, "true", StringComparison.OrdinalIgnoreCase)))
            {
                Log(currentMethod, "CBT enabled for disk");
                return true;
            }

            Log(currentMethod, "CBT is not enabled for disk");
            return false;
        }


        /// <summary>
        /// Requires CBT support, a disk that is not an RDM, and a datastore whose summary.type is
        /// exactly "VMFS". A backing without a datastore reference returns false, while a failed or
        /// empty datastore read throws.
        /// </summary>
        public bool IsActiveDiskAreasSupported(string virtualDiskKey)
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            if (!IsCbtSupported(virtualDiskKey))
            {
                Log(currentMethod, "Active Disk Areas not supported since CBT is not supported");
                return false;
            }

            var vmConfig = GetVmConfig();
            if (vmConfig == null)
            {
                Log(currentMethod, "Could not retrieve VM config");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_024");
            }

            var virtualDisk = RetrieveVirtualDiskFromConfig(vmConfig, virtualDiskKey);

            if (virtualDisk == null)
            {
                Log(currentMethod, $"Could not find disk with virtualDiskKey: {virtualDiskKey}");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_025|^|" + virtualDiskKey);
            }

            // An RDM in virtual mode passes IsCbtSupported but is refused here.
            if (virtualDisk.backing as VirtualDiskRawDiskMappingVer1BackingInfo != null)
            {
                Log(currentMethod, "Active Disk Areas not supported since disk is an RDM");
                return false;
            }

            // With RDMs ruled out, the disk IsCbtSupported accepted is flat or SE sparse. Both are
            // file backings, which carry the datastore reference.
            var backingInfo = (VirtualDeviceFileBackingInfo)virtualDisk.backing;

            var dsMor = backingInfo.datastore;

            if (dsMor == null)
            {
                Log(currentMethod, "Backing does not refer to a datastore - It is not a VMFS datastore");
                return false;
            }

            string dsType = null;
            // Only the datastore's summary.type property is requested, so the single string in the
            // reply is the type.
            var res = session.VimService.RetrievePropertiesEx(new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector,
                                                              new[]
                                                                  {
                                                                      new PropertyFilterSpec
                                                                          {
                                                                              objectSet = new[]
                                                                                              {
                                                                                                  new ObjectSpec
                                                                                                      {obj = dsMor}
                                                                                              },
                                                                              propSet = new[]
                                                                                            {
                                                                                                new PropertySpec
                                                                                                    {
                                                                                                        type =
                                                                                                            "Datastore",
                                                                                                        pathSet =
                                                                                                            new[] {"summary.type"}
                                                                                                    }
                                                                                            }
                                                                      }
                                                                  }, new RetrieveOptions()));

            if (res == null)
            {
                Log(currentMethod, "Could not retrieve datastore type");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_026");
            }

            // If several string values were to come back, the last one would be used as the type.
            foreach (var dp in res.returnval.objects.Where(oc => oc.propSet != null)
                                .SelectMany(oc => oc.propSet, (oc, dp) => new { oc, dp })
                                .Where(a => a.dp.val is string)
                                .Select(a => a.dp))
            {
                dsType = (string)dp.val;
            }

            if (dsType == null)
            {
                Log(currentMethod, "Could not retrieve datastore type");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_027");
            }

            // The comparison is ordinal, so "vmfs" in lower case or "NFS" gives false.
            if (string.CompareOrdinal(dsType, "VMFS") == 0)
            {
                Log(currentMethod, "Active Disk Areas is supported");
                return true;
            }

            Log(currentMethod, "Datastore it not VMFS - Active Disk Areas not supported");
            return false;
        }

        /// <summary>
        /// Compares the part before the first '/' of the snapshot disk's change ID with that of the
        /// previous change ID. Example: "abc/5" against "ABC/3" gives false, meaning no reset,
        /// while "abd/5" against "abc/3" gives true. Missing or empty IDs, or IDs without a '/',
        /// also give true.
        /// </summary>
        public bool IsCbtResetRequired(string virtualDiskKey, string previousChangeSet)
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            // The current change ID comes from the snapshot config, so it matches the data that
            // will be read.
            var vmConfig = GetVmSnapshotConfig();
            if (vmConfig == null)
            {
                Log(currentMethod, "Could not retrieve snapshot config information");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_028");
            }

            var virtualDisk = RetrieveVirtualDiskFromConfig(vmConfig, virtualDiskKey);
            if (virtualDisk == null)
            {
                Log(currentMethod, $"Could not find disk with virtualDiskKey: {virtualDiskKey}");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_029|^|" + virtualDiskKey);
            }

            // Other backing types leave changeId null, which means a reset is required.
            string changeId = null;
            if (virtualDisk.backing as VirtualDiskFlatVer2BackingInfo != null)
            {
                changeId = ((VirtualDiskFlatVer2BackingInfo)virtualDisk.backing).changeId;
            }
            else if (virtualDisk.backing as VirtualDiskSeSparseBackingInfo != null)
            {
                changeId = ((VirtualDiskSeSparseBackingInfo)virtualDisk.backing).changeId;
            }
            else if (virtualDisk.backing as VirtualDiskRawDiskMappingVer1BackingInfo != null)
            {
                changeId = ((VirtualDiskRawDiskMappingVer1BackingInfo)virtualDisk.backing).changeId;
            }

            // Both null and empty count as missing here, although the two log lines below fire
            // only for null.
            if (string.IsNullOrEmpty(changeId) || string.IsNullOrEmpty(previousChangeSet))
            {
                if (changeId == null)
                {
                    Log(currentMethod, "ChangeID was not found - CBT Reset Required");
                }

                if (previousChangeSet == null)
                {
                    Log(currentMethod, "Previous Change ID was not found - CBT Reset Required");
                }

                return true;
            }

            Log(currentMethod, $"ChangeID: {changeId}");

            var idx = changeId.IndexOf('/');
            if (idx < 0)
            {
                Log(currentMethod, "ChangeID found was in an invalid format - CBT Reset Required");
                return true;
            }

            var uuid = changeId.Substring(0, idx).Trim();
            idx = previousChangeSet.IndexOf('/');
            // A previous ID with no '/' returns true without writing a log line.
            if (idx < 0)
            {
                return true;
            }

            var previousuuid = previousChangeSet.Substring(0, idx).Trim();

            // Trim and OrdinalIgnoreCase mean that spaces around the prefix and differences in
            // letter case do not trigger a reset.
            return (string.Compare(uuid, previousuuid, StringComparison.OrdinalIgnoreCase) != 0);
        }

        /// <summary>
        /// Adds up the lengths of the changed areas since previousChangeId, or the whole disk when
        /// it is null. For example, areas of 65536 and 131072 bytes total 196608.
        /// </summary>
        public long GetCbtSizeRequired(string virtualDiskKey, string previousChangeId)
        {
            // Sum forces the lazy GetChangedBlocks to run to the end, so every server query
            // happens inside this call.
            var changedBlocks = GetChangedBlocks(virtualDiskKey, previousChangeId, 128 * 1024);

            var bytesNeededToBackup = changedBlocks.Sum(block => block.Length);

            return bytesNeededToBackup;
        }

        /// <summary>
        /// Gets the capacity from the snapshot config, preferring capacityInBytes when the server
        /// specified it. Example: with capacityInBytes unspecified and capacityInKB 2048, the
        /// result is 2097152.
        /// </summary>
        public long GetDiskCapacity(string virtualDiskKey)
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            var vmConfig = GetVmSnapshotConfig();
            if (vmConfig == null)
            {
                Log(currentMethod, "Could not retrieve snapshot config information");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_030");
            }

            var virtualDisk = RetrieveVirtualDiskFromConfig(vmConfig, virtualDiskKey);
            if (virtualDisk == null)
            {
                Log(currentMethod, $"Could not find disk with virtualDiskKey: {virtualDiskKey}");
                throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_031|^|" + virtualDiskKey);
            }

            return virtualDisk.capacityInBytesSpecified ? virtualDisk.capacityInBytes : virtualDisk.capacityInKB * 1024;
        }

        /// <summary>
        /// This is an iterator, so the null checks, the config read and the queries run only when
        /// the caller starts enumerating, not when the method is called. With a previous change ID
        /// it queries from offset 0 and keeps querying until the offset reaches capacity, yielding
        /// each changed area. With null it yields the whole disk as one block.
        /// </summary>
        public IEnumerable<ChangedBlock> GetChangedBlocks(string virtualDiskKey, string previousChangeId, long alignToBlockSize = 128 * 1024)
        {
            // ArgumentNullException is thrown for these missing fields too, not only for the
            // argument, and only once enumeration has begun.
            if (VMSnapshotMor == null)
            {
                throw new ArgumentNullException("VMSnapshotMor");
            }

            if (VirtualMachineMor == null)
            {
                throw new ArgumentNullException("VirtualMachineMor");
            }

            if (virtualDiskKey == null)
            {
                throw new ArgumentNullException("Key");
            }

            // Disk size and key are taken from the snapshot config, so the query covers the disk
            // exactly as it was frozen.
            var vmConfig = this.GetVmSnapshotConfig();

            if (vmConfig == null)
            {
                throw new Exception("Could not retrieve vm snapshot config");
            }

            var disk = RetrieveVirtualDiskFromConfig(vmConfig, virtualDiskKey);

            if (disk == null)
            {
                throw new Exception("Could not find disk with virtualDiskKey: " + virtualDiskKey);
            }

            // Same capacity rule as GetDiskCapacity. This value is the end point of the query
            // loop.
            long capacity = disk.capacityInBytesSpecified ? disk.capacityInBytes : disk.capacityInKB * 1024;

            var currentMethod = MethodBase.GetCurrentMethod();

            if (previousChangeId != null)
            {
                long startOffset = 0;

                do
                {
                    // Each reply covers a range that starts at startOffset and whose length the
                    // server chooses. Example: with a 10 GiB disk and a first reply of start 0 and
                    // length 4 GiB, the next query starts at 4 GiB.
                    var changes = session.VimService.QueryChangedDiskAreas(this.VirtualMachineMor, this.VMSnapshotMor, disk.key, startOffset, previousChangeId);

                    if (changes == null)
                    {
                        Log(currentMethod, "Changes is null - Something went wrong");
                        throw new Exception("ALTERR_VMWAREBACKUPPROVIDER_033");
                    }

                    // A reply with no changed areas moves on to the next range until startOffset
                    // reaches capacity.
                    if (changes.changedArea == null)
                    {
                        startOffset = changes.startOffset + changes.length;
                        continue;
                    }

                    // Areas are yielded in the order the server returns them, one ChangedBlock for
                    // each area's start and length.
                    foreach (var area in changes.changedArea)
                    {
                        yield return new ChangedBlock(area.start, area.length);
                    }

                    // The next query begins where this reply's range ended, so the loop stops once
                    // that end reaches capacity.
                    startOffset = changes.startOffset + changes.length;
                }
                while (startOffset < capacity);
            }
            else
            {
                // A null previous ID means there is no baseline, so the whole capacity from offset
                // 0 is reported as changed.
                yield return new ChangedBlock(0, capacity);
            }
        }
    }
}
