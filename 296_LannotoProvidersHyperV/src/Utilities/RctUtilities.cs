/*
 * Drives Hyper-V through WMI in the root\virtualization\v2 namespace to support change-tracking
 * backups. It creates and renames production checkpoints, converts them into reference points,
 * reads changed byte ranges of a disk, deletes reference points and snapshots, and lists VMs,
 * snapshots, configuration versions and disk paths. Each WMI method call passes its out parameters
 * to CheckResult, which waits on asynchronous jobs and turns failures into RctWmiException. Most
 * public operations catch errors, log them and return them through an out Exception, but some
 * argument checks throw before the try. DeleteVmProductionCheckpoint chains
 * ConvertVmBackupCheckpoint and DeleteVmReferencePoint, and CreateVmProductionCheckpoint finishes
 * by calling RenameVmProductionCheckpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Data.HyperV;
using static Lannoto.Contracts.Data.HyperV.Checkpoints;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HyperV.Contracts;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using DiscUtils;
using LannotoStrings = Lannoto.Resources.Strings;
// ReSharper disable InconsistentNaming

namespace Lannoto.Providers.HyperV.Utilities
{
    public class RctUtilities : IRctUtilities
    {
        /// <summary>
        /// Never null after construction, because the constructor substitutes a BlankLogProvider.
        /// Methods can therefore call it without checks.
        /// </summary>
        private readonly ILogProvider logger;


        /// <summary>
        /// Sends every message at trace level. The overload that takes an exception is used only
        /// when one is supplied, so plain progress messages carry no null exception argument.
        /// </summary>
        private void Log(MethodBase methodBase, string message, Exception ex = null)
        {
            if (ex == null)
                this.logger.Trace(this, methodBase, message);
            else
                this.logger.Trace(this, methodBase, message, ex);
        }

        public RctUtilities(ILogProvider logger)
        {
            this.logger = logger ?? new BlankLogProvider();
        }

        #region Common Methods

        /// <summary>
        ///     Escapes a value so that it can be placed inside a quoted WQL string literal
        /// </summary>
        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped, and the order matters. If quotes
            // were escaped first, their new backslash would be doubled again and the quote would
            // end the literal. Example: O'Neil\a becomes O\'Neil\\a. A null value yields null,
            // which string interpolation inserts as nothing.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        ///     Checks result of WMI action and proceeds to wait for job completion
        /// </summary>
        /// <param name="scope">Management scope</param>
        /// <param name="outParams">result parameters</param>
        /// <remarks>Taken from MSDN</remarks>
        private void CheckResult(ManagementScope scope, ManagementBaseObject outParams)
        {
            // Handles three cases of ReturnValue. If it is Started, the method waits for the job.
            // If it is Completed, it passes straight through. Any other value throws with that
            // value as the error code.
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Waiting for job completion...");
            // Stays at -1 unless a job was waited on, so the final check throws for any
            // non-Completed value that never started a job.
            var returnCode = -1;
            // Unboxes ReturnValue as uint, so an out parameter of another numeric type throws
            // InvalidCastException here.
            if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
            {
                // Async Processing is required - Wait for job completion
                returnCode = WmiBase.WaitForJobCompletion(outParams, scope);
                // A started job that finishes with a non-zero code throws here, so the later check
                // never sees a failed job.
                if (returnCode != 0)
                    throw new RctWmiException("WMI Job: failed with error code: " + returnCode,
                        (uint)returnCode);
            }

            Log(method, "Job completed");

            // Trace of the cases: Started with job code 0 gives returnCode 0, so this passes.
            // Completed passes on the first clause. Any other value, with returnCode still -1,
            // throws.
            if ((uint)outParams["ReturnValue"] != ReturnCode.Completed && returnCode != 0)
            {
                var errVal = (uint)outParams["ReturnValue"];
                throw new RctWmiException("WMI job failed to start: error " + errVal, errVal);
            }

            Log(method, "Job completed successfully");
        }
        #endregion

        #region Create VM Production Checkpoint

        public void RenameVmProductionCheckpoint(string vmId, string checkpointId, string newName, bool appendNewName,
            out Exception ex)
        {
            // Cleared first so callers can treat a null ex as success.
            ex = null;
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - rename checkpoint for: " + vmId);

            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");

                using (var imageService = WmiBase.GetServiceObject(scope, "Msvm_VirtualSystemManagementService"))
                using (var inParams = imageService.GetMethodParameters("ModifySystemSettings"))
                using (var checkpoint = GetSnapshot(vmId, checkpointId))
                {
                    // When appendNewName is true, newName is placed in front of the current name.
                    // Example: newName "P:-" and current name "Backup" give "P:-Backup". If
                    // GetSnapshot found nothing, the indexer on null throws and the error is
                    // returned through ex.
                    var name = appendNewName ? newName + checkpoint["ElementName"] : newName;
                    // Names longer than 100 characters are cut to the first 100, so an appended
                    // prefix can push the end of the old name off.
                    if (name.Length > 100)
                        name = name.Substring(0, 100);
                    checkpoint["ElementName"] = name;
                    
                    // ModifySystemSettings takes the whole modified settings object as embedded
                    // instance text, so the edited ElementName travels inside this serialized
                    // string.
                    inParams["SystemSettings"] = checkpoint.GetText(TextFormat.WmiDtd20);

                    Log(method, "Invoking ModifySystemSettings");
                    using (var outParams = imageService.InvokeMethod("ModifySystemSettings", inParams, null))
                    {
                        Log(method, "ModifySystemSettings Invoked");
                        if (outParams == null)
                            throw new ArgumentNullException("outParams");
                        // The rename counts as done only after CheckResult returns, so any failure
                        // to start or finish the job ends in ex.
                        CheckResult(scope, outParams);
                        Log(method, "Checkpoint renamed");
                    }
                }
            }
            catch (Exception e)
            {
                Log(method, "Error", e);
                ex = e;
            }
        }

        /// <summary>
        /// Returns the InstanceID of every Msvm_VirtualSystemSettingData object for the VM, with no
        /// filter on type or name. Returns an empty list when nothing matches.
        /// </summary>
        public List<string> GetSnapshotsInstanceIDs(string vmId)
        {
            using (var searcher =
                new ManagementObjectSearcher("root\\virtualization\\v2",
                    $"SELECT * FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemIdentifier = '{EscapeWql(vmId)}'"))
            using (var snapshotObjects = searcher.Get())
                return snapshotObjects.Cast<ManagementObject>().ToList().ConvertAll(x => x["InstanceID"].ToString());
        }

        /// <summary>
        ///     Gets information about snapshots that should exist for a given VM from WMI
        ///     with the intention to be compared with corresponding snapshots in Hyper-V Manager
        /// </summary>
        /// <param name="vmId">Virtual machine id</param>
        /// <returns>A Dictionary of Checkpoint Name vs. (Ordered by created time) CheckpointId </returns>
        public Dictionary<string, string> GetSnapshotsToCleanup(string vmId)
        {
            // Keeps only settings whose ElementName starts with either checkpoint-name prefix and
            // whose VirtualSystemType contains "Recovery". It orders them newest first by the DMTF
            // CreationTime. Because ToDictionary is keyed by ElementName, two matching checkpoints
            // with the same name make it throw ArgumentException.
            using (var searcher =
                new ManagementObjectSearcher("root\\virtualization\\v2",
                    $"SELECT * FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemIdentifier = '{EscapeWql(vmId)}'"))
            using (var snapshotObjects = searcher.Get())
                return snapshotObjects.Cast<ManagementObject>()
                    .Where(snapshot => (snapshot["ElementName"].ToString().StartsWith(LannotoStrings.FileAndFolderNames.HyperVCheckpointName)
						|| snapshot["ElementName"].ToString().StartsWith(LannotoStrings.FileAndFolderNames.HyperVCheckpointNameRebrand))
						&& snapshot["VirtualSystemType"].ToString().Contains("Recovery"))
                    .OrderByDescending(o => ManagementDateTimeConverter.ToDateTime(o["CreationTime"].ToString()))
                    .ToDictionary(key => key["ElementName"].ToString(), value => value["InstanceID"].ToString());
        }

        /// <summary>
        /// Get production VM checkpoint files
        /// </summary>
        /// <param name="vmId">Vm Id</param>
        /// <param name="checkpointId">Checkpoint Id</param>
        /// <param name="files">files</param>
        /// <param name="ex">exception</param>
        public void GetVmProductionCheckpointFiles(string vmId, string checkpointId, out string[] files,
            out Exception ex)
        {
            // Cleared first, and files stays null unless the whole lookup succeeds.
            ex = null;
            var newFiles = new List<string>();
            files = null;
            // Allows 10 lookups with a 5 second sleep between them. A checkpoint that never
            // appears costs 9 sleeps, about 45 seconds, before the tenth miss throws.
            var waitChances = 10;
            var waitTime = TimeSpan.FromSeconds(5);
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - getting vm " + vmId + " files for checkpoint " + checkpointId + " ");
            // Read outside the try, so a WMI failure while reading the version escapes to the
            // caller instead of arriving in ex. A version that cannot be read becomes 0.0 and
            // skips the guest state file.
            var vmConfigurationVersion = GetVmConfigurationVersion(vmId);
            Log(method, $"configversion: {vmConfigurationVersion}");
            try
            {
                while (waitChances > 0)
                {
                    // Reset on every attempt so a retry never keeps paths from an earlier pass.
                    newFiles = new List<string>();
                    using (var checkpoint = GetSnapshot(vmId, checkpointId))
                    {
                        if (checkpoint == null)
                        {
                            // Decrementing before the test means the tenth miss throws instead of
                            // sleeping again.
                            waitChances--;
                            if (waitChances > 0)
                            {
                                Log(method, "Check point not available...waiting before retry");
                                Thread.Sleep(waitTime);
                            }
                            else
                            {
                                Log(method, "Check point not available");
                                throw new Exception("Checkpoint " + checkpointId + " for vmId " + vmId + " not found");
                            }
                        }
                        else
                        {
                            //Grab required RCT values
                            //------------------------

                            newFiles.Add(Paths.Combine(checkpoint["ConfigurationDataRoot"].ToString(),
                                checkpoint["ConfigurationFile"].ToString()));

                            //snapshot's memory file
                            newFiles.Add(Paths.Combine(Paths.GetDirectoryName(newFiles[0]),
                                checkpoint["ConfigurationID"] + ".VMRS"));

                            //if version is >= 8.2 grab the guest state file
                            if (vmConfigurationVersion >= 8.2)
                            {
                                Log(method,$"configversion: {vmConfigurationVersion} is greater or equal to 8.2");
                                // Only for configuration version 8.2 or later. Example: version
                                // 9.0 yields three paths (configuration, .VMRS, guest state),
                                // while 8.0 yields two. GetFullPath normalizes the combined guest
                                // state path.
                                var guestStatePath = Paths.Combine(checkpoint["GuestStateDataRoot"].ToString(),
                                    checkpoint["GuestStateFile"].ToString());
                                newFiles.Add(System.IO.Path.GetFullPath(guestStatePath));
                            }

                            // Leaves the retry loop on the first attempt that finds the
                            // checkpoint.
                            break;
                        }
                    }
                }

                // Reached only after a successful attempt, because a tenth miss throws first.
                files = newFiles.ToArray();
            }
            catch (Exception e)
            {
                Log(method, "Exception while Getting Vm Production Checkpoint File", e);
                ex = e;
            }
        }

        public void CreateVmProductionCheckpoint(string vmId, BackupConsistencyLevel level, out string checkPointId,
            out DateTime versionTime, out Exception ex)
        {
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - creating production checkpoint for: " + vmId);

            ex = null;
            // Defaults returned through the outs whenever the checkpoint is not created.
            versionTime = DateTime.MinValue;
            checkPointId = "";

            // Thrown directly instead of through ex, because the check sits outside the try.
            if (string.IsNullOrEmpty(vmId))
                throw new ArgumentNullException("vmId");

            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");

                using (var imageService
                    = WmiBase.GetServiceObject(scope, "Msvm_VirtualSystemSnapshotService"))
                using (var inParams = imageService.GetMethodParameters("CreateSnapshot"))
                using (var vm = GetTargetComputerById(vmId, scope))
                {
                    // GetTargetComputerById returns null for an unknown id. This turns that null
                    // into a readable error before vm.Path is touched.
                    if (vm == null)
                        throw new Exception($"The virtual machine \"{vmId}\" could not be found.");

                    inParams["AffectedSystem"] = vm.Path.Path;
                    // copy and configure snapshot settings
                    using (var imageManagementClass = new ManagementClass("\\\\" + Environment.MachineName + "\\root\\virtualization\\v2",
                        "Msvm_VirtualSystemSnapshotSettingData", null))
                    using (var snapShotData = imageManagementClass.CreateInstance())
                    {
                        if (snapShotData == null)
                            throw new ArgumentNullException("snapShotData");

                        // The BackupConsistencyLevel enum value is passed as its underlying
                        // integer.
                        snapShotData["ConsistencyLevel"] = (int)level;
                        //Use listed services, apply to all selected VSS writers.
                        snapShotData["GuestBackupType"] = 1;
                        //VM snapshot-Create Production Checkpoint
                        //https://technet.microsoft.com/en-us/library/hh850044.aspx
                        //msvm_VirtualSystemSnapshotSettingData-Snapshot Setting Data
                        //https://msdn.microsoft.com/en-us/library/hh833000.aspx
                        snapShotData["IgnoreNonSnapshottableDisks"] = true;
                        inParams["SnapshotSettings"] = snapShotData.GetText(TextFormat.WmiDtd20);
                        // The snapshot type is passed to CreateSnapshot exactly as written here.
                        inParams["SnapshotType"] = 32768;

                        Log(method, "Invoking snapshot method");
                        using (var outParams = imageService.InvokeMethod("CreateSnapshot", inParams, null))
                        {
                            Log(method, "Snapshot method invoked");
                            if (outParams == null)
                                throw new ArgumentNullException("outParams");
                            // The Job out parameter is read only after CheckResult has confirmed
                            // the job succeeded.
                            CheckResult(scope, outParams);
                            Log(method, "Snapshot create success");

                            // The finished job object is opened from its path so its related
                            // settings can be found; the first related
                            // Msvm_VirtualSystemSettingData is taken as the new checkpoint. First
                            // throws if the job has none.
                            using (var job = new ManagementObject(outParams["Job"].ToString()))
                            {
                                // Create the rct Ref point using the time this snapshot was created as the disk consistency point:
                                using (var objects = job.GetRelated("Msvm_VirtualSystemSettingData"))
                                using (var checkpoint = objects.Cast<ManagementObject>().First())
                                {
                                    // Both outs are set here, before the rename. A later rename
                                    // failure therefore returns a filled checkPointId and
                                    // versionTime together with a non-null ex.
                                    checkPointId = checkpoint.Properties["InstanceId"].Value.ToString();
                                    versionTime =
                                        ManagementDateTimeConverter.ToDateTime(
                                            checkpoint.Properties["CreationTime"].Value.ToString());
                                    //Strip off any milliseconds on the creationTime
                                    versionTime = versionTime.AddTicks(-(versionTime.Ticks % TimeSpan.TicksPerSecond));
                                }
                            }

                            Log(method, "Parameters analysed");

                            //Circumvents a Hyper-V issue, logged with Microsoft, with renaming checkpoints that contain symbols.
                            var tempName = LannotoStrings.FileAndFolderNames.HyperVCheckpointName + ":-";
                            RenameVmProductionCheckpoint(vmId, checkPointId, tempName, true, out var renameEx);
                            if (renameEx != null)
                            {
                                Log(method, "Error while renaming checkpoint");
                                // Rethrown so the rename error lands in ex through the catch
                                // below, even though the checkpoint already exists.
                                throw renameEx;
                            }
                            Log(method, "Snapshot create completed");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs through TraceWarning, unlike the other methods here, which log errors at
                // trace level.
                logger.TraceWarning(this, method, e);
                ex = e;
            }
        }

        #endregion

        /// <summary>
        ///     Returns the current state of the virtual machine.
        /// </summary>
        /// <param name="vmGuid">VM ID</param>
        public VirtualMachineState GetVMState(string vmGuid)
        {
            // The raw integer state is compared with MachineState values. Only Saved, Off and
            // Running are mapped.
            var machineState = VirtualMachineOperations.GetVmState(vmGuid);

            switch (machineState)
            {
                case (int)MachineState.Saved:
                    return VirtualMachineState.Saved;

                case (int)MachineState.Off:
                    return VirtualMachineState.TurnedOff;

                case (int)MachineState.Running:
                    return VirtualMachineState.Running;

                default:
                    // Any other state, such as one in transition, throws with the raw number.
                    // There is no catch here, so the exception reaches the caller.
                    throw new NotSupportedException("State: " + machineState);
            }
        }

        public void ExportVm(string vmId, string backupPath, out Exception ex)
        {
            ex = null;
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - exporting checkpoint for: " + vmId);
            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");

                using (var imageService = WmiBase.GetServiceObject(scope, "Msvm_VirtualSystemManagementService"))
                using (var inParams = imageService.GetMethodParameters("ExportSystemDefinition"))
                using (var vm = GetTargetComputerById(vmId, scope))
                using (var vmExportSettings =
                    vm.GetRelated("Msvm_VirtualSystemExportSettingData", "Msvm_SystemExportSettingData", null, null,
                        null, null, false, null))
                using (var vmExportSetting = vmExportSettings.Cast<ManagementObject>().First())
                {
                    // ExportSystemDefinition is given the computer system object itself, not its
                    // path string.
                    inParams["ComputerSystem"] = vm;

                    // The export directory is created beforehand when it is missing.
                    if (!FolderOp.Exists(backupPath))
                        FolderOp.Create(backupPath);
                    inParams["ExportDirectory"] = backupPath;

                    // These settings limit the export to the VM definition. Runtime state and
                    // storage are not copied, and no subdirectory is created, so files land
                    // directly in backupPath.
                    vmExportSetting["CopySnapshotConfiguration"] = 0;
                    vmExportSetting["CopyVmRuntimeInformation"] = false; // Do not copy the runtime state of the VM
                    vmExportSetting["CopyVmStorage"] = false; // Do not copy the storage backing for the VM
                    vmExportSetting["CreateVmExportSubdirectory"] = false; // Do not create a subdirectory for the export

                    // Serialized as CIM DTD 2.0 text, while the other calls in this class use the
                    // WMI DTD 2.0 format.
                    inParams["ExportSettingData"] = vmExportSetting.GetText(TextFormat.CimDtd20);

                    using (var outParams = imageService.InvokeMethod("ExportSystemDefinition", inParams, null))
                    {
                        if (outParams == null)
                            throw new ArgumentNullException("outParams");
                        CheckResult(scope, outParams);
                    }
                }
            }
            catch (Exception e)
            {
                Log(method, "Error", e);
                ex = e;
            }
        }

        public void ConvertVmBackupCheckpoint(string vmId, string checkPointId, out string referencePointId,
            out List<string> diskIds,
            out List<string> rctIds, out Exception ex)
        {
            ex = null;
            // The outs start as empty lists and an empty id, so a failed conversion still returns
            // non-null lists.
            diskIds = new List<string>();
            rctIds = new List<string>();
            referencePointId = "";
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - converting backup checkpoint to reference point");

            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");

                using (var checkPoint = GetSnapshot(vmId, checkPointId))
                {
                    // A missing checkpoint is reported as ArgumentNullException, which the catch
                    // turns into ex.
                    if (checkPoint == null)
                        throw new ArgumentNullException("checkPoint");
                    using (var imageService = WmiBase.GetServiceObject(scope, "Msvm_VirtualSystemSnapshotService"))
                    using (var inParams = imageService.GetMethodParameters("ConvertToReferencePoint"))
                    {
                        inParams["AffectedSnapshot"] = checkPoint;
                        Log(method, "Invoking ConvertToReferencePoint");
                        using (var outParams = imageService.InvokeMethod("ConvertToReferencePoint", inParams, null))
                        {
                            Log(method, "ConvertToReferencePoint invoked");
                            if (outParams == null)
                                throw new ArgumentNullException("outParams");
                            // Must succeed before the Job path is read, because the reference
                            // point is found only through the finished job.
                            CheckResult(scope, outParams);
                            // Create the rct Ref point using the time this snapshot was created as the disk consistency point:
                            using (var job = new ManagementObject(outParams["Job"].ToString()))
                            using (var objects = job.GetRelated("Msvm_VirtualSystemReferencePoint"))
                            using (var reference = objects.Cast<ManagementObject>().First())
                            {
                                var failMessage = "ConvertVmBackupCheckpoint - ReferencePoint is null";
                                if (reference == null)
                                    throw new Exception(failMessage);

                                referencePointId = reference.GetPropertyValue("InstanceId").ToString();
                                // The property is accepted only when it is a collection of
                                // strings. Any other shape yields null and raises the error below.
                                var diskcollection =
                                    reference.GetPropertyValue("VirtualDiskIdentifiers") as ICollection<string>;
                                if (diskcollection == null)
                                    throw new Exception("ConvertVmBackupCheckpoint - DiskIds collection is null");
                                diskIds = new List<string>(diskcollection);

                                // Reference points carry change-tracking identifiers in
                                // ResilientChangeTrackingIdentifiers. These are returned alongside
                                // the disk ids.
                                var rctcollection =
                                    reference.GetPropertyValue("ResilientChangeTrackingIdentifiers") as ICollection<string>;
                                if (rctcollection == null)
                                    throw new Exception("ConvertVmBackupCheckpoint - RctIds collection is null");
                                rctIds = new List<string>(rctcollection);
                                Log(method, "Convert success");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log(method, "Error", e);
                ex = e;
            }
        }

        public void GetRctChangesForDisk(string diskPath, long diskSize, string rctIdBaseline, string checkPointId,
            out ICollection<ulong> rctOffsets, out ICollection<ulong> rctLengths, out ulong totalBytesProcessed,
            out Exception ex)
        {
            ex = null;
            // Empty defaults for the outs. The null checks below can still leave an out null,
            // after the cast fails and the exception is thrown.
            rctOffsets = new List<ulong>();
            rctLengths = new List<ulong>();
            totalBytesProcessed = 0;

            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - getting RCT changes for disk: " + diskPath);
            Log(method, "rctIdBaseline: " + rctIdBaseline);
            Log(method, "checkPointId: " + checkPointId);

            // Argument checks sit outside the try, so they throw to the caller instead of arriving
            // in ex.
            if (string.IsNullOrEmpty(diskPath))
                throw new ArgumentNullException("diskPath");
            if (string.IsNullOrEmpty(rctIdBaseline))
                throw new ArgumentException("rctIdBaseline");
            if (string.IsNullOrEmpty(checkPointId))
                throw new ArgumentException("checkPointId");

            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");

                using (var imageService = WmiBase.GetServiceObject(scope, "Msvm_ImageManagementService"))
                using (var inParams = imageService.GetMethodParameters("GetVirtualDiskChanges"))
                {
                    // Asks for changes over the whole disk, from byte 0 to diskSize. They are
                    // measured from the baseline id in LimitId up to the checkpoint in
                    // TargetSnapshotId.
                    inParams["Path"] = diskPath;
                    inParams["LimitId"] = rctIdBaseline;
                    inParams["TargetSnapshotId"] = checkPointId;
                    inParams["ByteOffset"] = 0;
                    inParams["ByteLength"] = diskSize;

                    Log(method, "Invoking GetVirtualDiskChanges");
                    using (var outParams = imageService.InvokeMethod("GetVirtualDiskChanges", inParams, null))
                    {
                        Log(method, "GetVirtualDiskChanges invoked");
                        if (outParams == null)
                            throw new ArgumentNullException("outParams");
                        CheckResult(scope, outParams);
                        // Unboxes as ulong, so ProcessedByteLength must come back as UInt64.
                        totalBytesProcessed = (ulong)outParams["ProcessedByteLength"];
                        // Offsets and lengths are read as two parallel arrays. Entry i of each
                        // describes one changed range, for example offset 4096 with length 65536.
                        rctOffsets = outParams["ChangedByteOffsets"] as ulong[];
                        if (rctOffsets == null)
                            throw new Exception("rctOffsets is null");
                        rctLengths = outParams["ChangedByteLengths"] as ulong[];
                        if (rctLengths == null)
                            throw new Exception("rctLengths is null");
                        Log(method, "Got: " + rctOffsets.Count + " offsets");
                    }
                }
            }
            catch (Exception e)
            {
                Log(method, "Error", e);
                ex = e;
            }
        }

        public void DeleteVmProductionCheckpoint(string vmId, string checkpointId, string checkpointName,
            out Exception ex, bool logException = false)
        {
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - Deleting production checkpoint");
            try
            {
                // With no checkpoint id, the checkpoint is looked up by name, and the first name
                // match is used.
                if (string.IsNullOrEmpty(checkpointId))
                {
                    //Try to find the corresponding checkpoint
                    checkpointId = GetSnapshotIdFromName(vmId, checkpointName);

                    // No checkpoint with that name counts as success: ex is null and nothing is
                    // deleted.
                    if (string.IsNullOrEmpty(checkpointId))
                    {
                        //no snapshot was found with that name so we just return
                        Log(method, "No backup checkpoint found with name: " + checkpointName);
                        ex = null;
                        return;
                    }
                }

                // First convert the backup checkpoint to a reference point so that we can get to the reference point's id
                ConvertVmBackupCheckpoint(vmId, checkpointId, out var referencePointId, out _, out _, out ex);
                if (ex != null)
                    throw ex;
                Log(method, "Converted backup checkpoint");

                // Then delete the reference point
                DeleteVmReferencePoint(vmId, referencePointId, "", out ex);

                if (ex != null)
                    throw ex;
                Log(method, "Deleted reference point");
            }
            catch (Exception e)
            {
                // Errors are logged only on request, but they are always returned through ex.
                if (logException)
                    Log(method, "Error", e);
                ex = e;
            }
        }

        /// <summary>
        ///     Destroys a reference checkpoint created by a backup.
        /// </summary>
        public void DeleteVmReferencePoint(string vmId, string referencePointId, string rctId, out Exception ex)
        {
            ex = null;
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - Deleting reference checkpoint");
            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");

                using (var imageService = WmiBase.GetServiceObject(scope, "Msvm_VirtualSystemReferencePointService"))
                using (var inParams = imageService.GetMethodParameters("DestroyReferencePoint"))
                {
                    // Selection follows GetReferencePoints. With both ids empty, every reference
                    // point of the VM is destroyed.
                    var refPoints = GetReferencePoints(vmId, referencePointId, rctId);
                    foreach (var referencePoint in refPoints)
                    {
                        if (referencePoint != null)
                        {
                            // The same input parameters object is reused, and only the affected
                            // reference point changes on each pass.
                            inParams["AffectedReferencePoint"] = referencePoint;
                            Log(method, "Invoking DestroyReferencePoint");
                            using (var outParams = imageService.InvokeMethod("DestroyReferencePoint", inParams, null))
                            {
                                Log(method, "DestroyReferencePoint invoked");
                                if (outParams == null)
                                    throw new ArgumentNullException("outParams");
                                // A failed destroy throws out of the loop, so later matching
                                // points are not destroyed and the error ends in ex.
                                CheckResult(scope, outParams);
                            }
                        }
                    }

                    foreach (var referencePoint in refPoints)
                    {
                        referencePoint.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Log(method, "Error", e);
                ex = e;
            }

            // Logged after both success and failure.
            Log(method, "Delete reference checkpoint complete");
        }


        public List<string> GetDiskPathsForDiskIds(string vmId, List<string> diskIds, out Exception ex)
        {
            ex = null;
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - GetDiskPathsForDiskIds");
            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");
                // Reads the VM's current settings, then their storage allocation entries, which
                // hold the disk paths in HostResource.
                using (var vm = GetTargetComputerById(vmId, scope))
                using (var vmSetting = vm.GetRelated("Msvm_VirtualSystemSettingData",
                    "Msvm_SettingsDefineState", null, null, null, null, false, null))
                using (var setting = vmSetting.Cast<ManagementObject>().First())
                using (var diskSettings = setting.GetRelated("Msvm_StorageAllocationSettingData",
                    "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
                {
                    // More than one related settings object counts as a failure.
                    if (vmSetting.Count != 1)
                        throw new Exception("Msvm_VirtualSystemSettingData is not valid");

                    var diskPaths = new List<string>();
                    // A null diskIds returns the first HostResource path of every entry whose
                    // subtype is a virtual hard disk, compared case-insensitively.
                    if (diskIds == null)
                    {
                        diskPaths = diskSettings.Cast<ManagementObject>()
                            .Where(w => w["ResourceSubType"].ToString().Equals("Microsoft:Hyper-V:Virtual Hard Disk", StringComparison.InvariantCultureIgnoreCase))
                            .Select(m => (m["HostResource"] as string[]).FirstOrDefault()).ToList();
                    }
                    else
                    {
                        foreach (var diskId in diskIds)
                        {
                            // Each id must match an InstanceID exactly. First throws when none
                            // does, which ends the whole call with ex and an empty list.
                            using (var matchingSetting = diskSettings.Cast<ManagementObject>()
                                .Where(diskSetting => diskSetting.Properties["InstanceID"].Value.ToString() == diskId).First())
                            {
                                var hostResourceArray = matchingSetting["HostResource"] as string[];
                                if (hostResourceArray == null)
                                    throw new Exception("hostResourceArray is null - diskId: " + diskId);
                                // Output order follows the order of diskIds, taking the first host
                                // path of each match.
                                diskPaths.Add(hostResourceArray[0]);
                                Log(method, "Translated: " + diskId + " to " + hostResourceArray[0]);
                            }
                        }
                    }

                    Log(method, $"Returning...{diskPaths.Count}");
                    return diskPaths;
                }
            }
            catch (Exception e)
            {
                Log(method, "Error", e);
                ex = e;
            }

            // Reached only after an error, so an empty list always comes with a non-null ex.
            return new List<string>();
        }

        /// <summary>
        ///     Gets Primary Vhds and their ids for a Virtual Machine
        /// </summary>
        /// <param name="vmId"></param>
        /// <param name="ex"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetDiskPathsIdsForVm(string vmId, out Exception ex)
        {
            ex = null;
            var method = MethodBase.GetCurrentMethod();

            Log(method, "Entered method - GetDiskPathsIdsForVm");
            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");

                using (var vm = GetTargetComputerById(vmId, scope))
                using (var vmSetting = vm.GetRelated("Msvm_VirtualSystemSettingData",
                    "Msvm_SettingsDefineState", null, null, null, null, false, null))
                using (var setting = vmSetting.Cast<ManagementObject>().First())
                using (var diskSettings = setting.GetRelated("Msvm_StorageAllocationSettingData",
                    "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null))
                {
                    if (vmSetting.Count != 1)
                        throw new Exception("Msvm_VirtualSystemSettingData is not valid");

                    // Maps each virtual hard disk's InstanceID to its first HostResource path. A
                    // duplicate InstanceID would make ToDictionary throw and arrive in ex.
                    var diskPaths = diskSettings.Cast<ManagementObject>()
                        .Where(w => w["ResourceSubType"].ToString().Equals("Microsoft:Hyper-V:Virtual Hard Disk", StringComparison.InvariantCultureIgnoreCase))
                        .ToDictionary(k => k["InstanceID"].ToString(),
                            v => (v["HostResource"] as string[]).FirstOrDefault());
                    Log(method, $"Returning...{diskPaths.Count}");
                    return diskPaths;
                }
            }
            catch (Exception e)
            {
                Log(method, "Error", e);
                ex = e;
            }

            // Reached only after an error, so an empty dictionary always comes with a non-null ex.
            return new Dictionary<string, string>();
        }

        /// <summary>
        ///     Returns the managment object of the target computer
        /// </summary>
        /// <param name="vmId"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        private static ManagementObject GetTargetComputerById(string vmId, ManagementScope scope)
        {
            // Matches the VM by the Name property, the same value GetVmGuidByName returns as the
            // id.
            var query = $"select * from Msvm_ComputerSystem Where Name = '{EscapeWql(vmId)}'";

            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
            using (var computers = searcher.Get())
                return computers.Cast<ManagementObject>().FirstOrDefault();
        }

        /// <summary>
        ///     Returns the current settings data of the vm with the given id
        /// </summary>
        private static ManagementObject GetVmSettingData(string vmId, ManagementScope scope)
        {
            // An unknown VM makes vm null, so GetRelated throws to the caller. With no related
            // settings, the result is null.
            using (var vm = GetTargetComputerById(vmId, scope))
            using (var settings = vm.GetRelated("Msvm_VirtualSystemSettingData",
                "Msvm_SettingsDefineState", null, null, null, null, false, null))
                return settings.Cast<ManagementObject>().FirstOrDefault();
        }

        /// <summary>
        ///     Returns the snapshot with the specified VMId and SnapshotId
        /// </summary>
        /// <param name="vmId">The id of the virtual machine</param>
        /// <param name="snapshotId">The id of the snapshot</param>
        /// <returns></returns>
        private static ManagementObject GetSnapshot(string vmId, string snapshotId)
        {
            ManagementObject checkPoint = null;

            using (var searcher =
                new ManagementObjectSearcher("root\\virtualization\\v2",
                    $"Select * from Msvm_VirtualSystemSettingData where VirtualSystemIdentifier = '{EscapeWql(vmId)}'"))
            {
                // Scans every settings object of the VM and compares InstanceId
                // case-insensitively.
                foreach (var snapshotObj in searcher.Get())
                    if (snapshotObj["InstanceId"].ToString().Equals(snapshotId, StringComparison.OrdinalIgnoreCase))
                    {
                        // A second match throws with a fixed code string, so at most one
                        // checkpoint is ever returned.
                        if (checkPoint != null)
                            throw new Exception("ALTERR_RCTUTILITES_001");
                        checkPoint = (ManagementObject)snapshotObj;
                    }
            }

            // Null when nothing matched. Callers check for this.
            return checkPoint;
        }

        /// <summary>
        ///     Returns the snapshot with the specified VMId and snapshotName
        /// </summary>
        private static string GetSnapshotIdFromName(string vmId, string snapshotName)
        {
            using (var searcher =
                new ManagementObjectSearcher("root\\virtualization\\v2",
                    $"Select * from Msvm_VirtualSystemSettingData where VirtualSystemIdentifier = '{EscapeWql(vmId)}'"))
            {
                // Names are compared case-insensitively, and the first match wins when several
                // checkpoints share a name.
                foreach (var snapshotObj in searcher.Get())
                    if (snapshotObj["ElementName"].ToString().Equals(snapshotName, StringComparison.OrdinalIgnoreCase))
                        return snapshotObj["InstanceId"].ToString();
            }

            // An empty string, not null, means no match. DeleteVmProductionCheckpoint checks for
            // this with IsNullOrEmpty.
            return "";
        }

        /// <summary>
        ///     Return reference points for a vm
        /// </summary>
        /// <param name="vmId"></param>
        /// <param name="referencePointId"></param>
        /// <param name="rctId"></param>
        /// <returns></returns>
        private List<ManagementObject> GetReferencePoints(string vmId, string referencePointId, string rctId)
        {
            var refPoints = new List<ManagementObject>();
            using (var searcher =
                new ManagementObjectSearcher("root\\virtualization\\v2",
                    $"Select * from Msvm_VirtualSystemReferencePoint where VirtualSystemIdentifier = '{EscapeWql(vmId)}'"))
            {
                foreach (var snapshotObj in searcher.Get())
                {
                    // Three modes. A non-empty referencePointId matches on that id only,
                    // case-insensitively, and ignores rctId. With both ids empty, every point is
                    // returned. Otherwise a point is kept when its change-tracking ids contain
                    // rctId.
                    if (!string.IsNullOrEmpty(referencePointId))
                    {
                        if (referencePointId.Equals(snapshotObj["InstanceId"].ToString(),
                            StringComparison.OrdinalIgnoreCase))
                            refPoints.Add((ManagementObject)snapshotObj);
                    }
                    else if (string.IsNullOrEmpty(rctId))
                    {
                        refPoints.Add((ManagementObject)snapshotObj);
                    }
                    else
                    {
                        //rct is also not null or empty, so we can only delete a reference point if one of the
                        //ids is a match
                        var snapShotRctIds = snapshotObj["ResilientChangeTrackingIdentifiers"] as string[];
                        if (snapShotRctIds != null)
                        {
                            // The comparison is exact and case-sensitive. A point that lists the
                            // same rctId twice is added twice.
                            for (var i = 0; i < snapShotRctIds.Length; i++)
                            {
                                if (snapShotRctIds[i] == rctId)
                                    refPoints.Add((ManagementObject)snapshotObj);
                            }
                        }
                    }
                }
            }

            return refPoints;
        }

        /// <summary>
        /// Gets the reference points a vms hyper-v version can see
        /// </summary>
        /// <param name="vmId"></param>
        /// <returns></returns>
        public List<WMIReferencePoint> GetReferencePoints(string vmId)
        {
            // Null for both ids selects every reference point of the VM, and each one is wrapped
            // as a WMIReferencePoint.
            var refPoints = GetReferencePoints(vmId, null, null);
            return refPoints.ConvertAll(x => new WMIReferencePoint(x));
        }

        /// <summary>
        /// Gets just the reference point ids for reference points whose names mark them as
        /// backup checkpoints
        /// </summary>
        /// <param name="vmId">Id of the vm to get the reference points for</param>
        /// <param name="referencePointsToKeep">List of reference point ids to always keep regardless if they are listed as points to clean up</param>
        /// <returns></returns>
        public List<string> GetReferencePointsToCleanup(string vmId, List<string> referencePointsToKeep)
        {
            // Keeps points whose names start with either checkpoint-name prefix, takes their
            // InstanceIDs and removes every id in referencePointsToKeep. Except also drops
            // duplicate ids, and a null keep list throws ArgumentNullException.
            return GetReferencePoints(vmId, null, null)
                .Where(snapshot => (snapshot["ElementName"].ToString().StartsWith(LannotoStrings.FileAndFolderNames.HyperVCheckpointName)
						|| snapshot["ElementName"].ToString().StartsWith(LannotoStrings.FileAndFolderNames.HyperVCheckpointNameRebrand)))
                .Select(pt => pt["InstanceID"].ToString()).Except(referencePointsToKeep).ToList();
        }

        /// <summary>
        ///     Returns the version of the vm
        ///     as a double value so that 0.50 stays as is and not 0.5
        ///     and thus, do NOT try to fix it using an int or long value
        /// </summary>
        /// <param name="vmId">Id of the vm to get the version of</param>
        /// <returns>default is 0.0 if something gone wrong</returns>
        public double GetVmConfigurationVersion(string vmId)
        {
            var methodInfo = MethodBase.GetCurrentMethod();
            var version = GetVmConfigurationVersionStr(vmId);
            // No version string at all gives 0.0.
            if (version == null) return 0.0;

            Log(methodInfo, $"Current Culture Locale: {CultureInfo.CurrentCulture}");
            // Parsed with the invariant culture, so "8.2" means 8.2 under any locale.
            // AllowDecimalPoint permits no surrounding whitespace or sign, hence the Trim. Because
            // the literal 8.2 rounds to the same double, a parsed "8.2" passes a >= 8.2 test.
            if (double.TryParse(version.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var versionDouble))
            {
                Log(methodInfo, $"Parsed Version: {versionDouble}");
                return versionDouble;
            }

            //if parse failed return the leading integer part of the version
            Log(methodInfo, "Extracting Version");
            // Fallback for strings that do not parse. Only the leading digits are kept. Example:
            // "10.0a" gives 10, and "-1" gives 0 because the first character is not a digit.
            var value = 0;
            //start extraction
            for (var i = 0; i < version.Length; i++)
            {
                if (version[i] < '0' || version[i] > '9') break;
                value = value * 10 + (version[i] - '0');
            }

            Log(methodInfo, $"Extracted Value: {value}");
            return value;
        }

        /// <summary>
        ///     Returns the version of the vm
        /// </summary>
        /// <param name="vmId">Id of the vm to get the version of</param>
        /// <returns></returns>
        public string GetVmConfigurationVersionStr(string vmId)
        {
            var methodInfo = MethodBase.GetCurrentMethod();
            using (var searcher =
                new ManagementObjectSearcher("root\\virtualization\\v2",
                    $"SELECT * FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemIdentifier = '{EscapeWql(vmId)}'"))
            {
                // Takes the first settings object of the VM whose Parent property is null and
                // returns its Version. Returns null when none matches.
                var config = searcher.Get()
                    .Cast<ManagementObject>()
                    .Where(snapshot => snapshot["Parent"] == null)
                    .Select(pt => pt["Version"].ToString())
                    .FirstOrDefault();
                Log(methodInfo, "Version: " + (config == null ? "NULL" : "'" + config + "'"));
                return config;
            }
        }

        /// <summary>
        ///     Returns the parent path of the vhd or vhdx at the given path
        ///     Only 1 vhd is checked for a parent, which is what is expected
        ///     for an ART
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string GetAnyParent(string path)
        {
            var method = MethodBase.GetCurrentMethod();
            var vhd = new VhdUtilities();
            // The region is closed in the finally block, so start and end log entries stay paired
            // even when the fallback throws.
            logger.StartRegion(logger.GetTypeMethodLabel(GetType().Name, method.Name), $"Getting parent paths for: {path}");
            try
            {
                // Only the parent path out value is used; the other outputs are discarded.
                vhd.GetParentPaths(path, out var _, out var _, out var _, out var parentDiskPath, logger);
                return parentDiskPath;
            }
            catch (Exception e)
            {
                Log(method, $"CANNOT GET PARENT FOR: {path}", e);
                //there are not locks on the disk at this point, so we are safe to read again the path
                //and act accordingly if we find it is not a VHD or VHDX disk...
                //a side bonus of this is that only VHD or VHDX are parsed for parents
                return vhd.GetParentHardDisk(path);
            }
            finally
            {
                logger.EndRegion(logger.GetTypeMethodLabel(GetType().Name, method.Name), $"Completed getting parent paths for: {path}");
            }
        }

        /// <summary>
        ///     Returns Vhd paths and their main hierarchical master Vhd path Values
        ///     Dictionary Key = current path, Value = main Path
        /// </summary>
        /// <param name="vmId">Hyper-V VM Id</param>
        /// <param name="snapshotId">Snapshot Id</param>
        /// <returns></returns>
        public Dictionary<string, string> GetVhdPathDetailsForVM(string vmId, string snapshotId = "")
        {
            var method = MethodBase.GetCurrentMethod();
            var scope = new ManagementScope("root\\virtualization\\v2");
            var vhdPaths = new Dictionary<string, string>();
            Log(method, "Getting VHD paths for VM: " + vmId);
            Log(method, $"Snapshot Id quoted as: {snapshotId}");
            // An empty snapshotId uses the VM's current settings; otherwise the named checkpoint
            // is used. The method has no catch, so lookup and disk errors reach the caller.
            var checkPoint = string.IsNullOrEmpty(snapshotId) ? GetVmSettingData(vmId, scope) : GetSnapshot(vmId, snapshotId);
            Log(method, "Got snapshot");
            using (var vhds = checkPoint
                .GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null,
                    null, null, null, false, null))
            {
                foreach (ManagementObject sasd in vhds)
                {
                    using (sasd)
                    {
                        // Only storage entries whose ResourceType equals 31 are processed.
                        if ((ushort)sasd["ResourceType"] == 31)
                        {
                            // The same entry is found again in the collection by InstanceID, and
                            // its first host path is taken.
                            var hostResourceArray = vhds
                                .Cast<ManagementObject>()
                                .Where(diskSetting => diskSetting.Properties["InstanceID"].Value.ToString() == sasd["InstanceId"].ToString())
                                .First()["HostResource"] as string[];
                            if (hostResourceArray == null)
                                throw new Exception("hostResourceArray is null");
                            var originalDiskPath = hostResourceArray[0];
                            // Passthrough disks have no file chain to follow, so they are left out
                            // of the result.
                            if (SourceFileTypes.IsPassthroughDisk(originalDiskPath))
                            {
                                Log(method, "Skipping pass through disk: " + originalDiskPath);
                                continue;
                            }
                            Log(method, "Setting main path as: " + originalDiskPath);
                            var currentDiskPath = originalDiskPath;
                            //we try going backwards and finding the master or main Vhd path
                            if (SourceFileTypes.IsFileHyperVDisk(originalDiskPath))
                            {
                                //keep going backwards until no parent was found
                                string parentDiskPath;
                                // Follows parents until none is found, so the value is the root of
                                // the chain. Example: a.avhdx whose parent b.vhdx has no parent
                                // gives the entry a.avhdx to b.vhdx.
                                do
                                {
                                    parentDiskPath = GetAnyParent(currentDiskPath);
                                    if (!string.IsNullOrEmpty(parentDiskPath))
                                    {
                                        Log(method, "Setting parent path: " + parentDiskPath);
                                        currentDiskPath = parentDiskPath;
                                    }
                                } while (!string.IsNullOrEmpty(parentDiskPath));
                            }

                            // Add throws if two entries share the same original path.
                            vhdPaths.Add(originalDiskPath, currentDiskPath);
                        }
                    }
                }
            }

            return vhdPaths;
        }
        
        public Dictionary<string, List<string>> GetVhdPathsForVm(string vmId, string snapshotId = "")
        {
            var method = MethodBase.GetCurrentMethod();
            var scope = new ManagementScope("root\\virtualization\\v2");
            var vhdPaths = new Dictionary<string, List<string>>();
            Log(method, "Getting VHD paths for VM: " + vmId);
            Log(method, $"Snapshot Id quoted as: {snapshotId}");
            // Same source selection as GetVhdPathDetailsForVM. Here passthrough disks are not
            // skipped, and no file type check is made before walking parents.
            var checkPoint = string.IsNullOrEmpty(snapshotId) ? GetVmSettingData(vmId, scope) : GetSnapshot(vmId, snapshotId);
            Log(method, "Got snapshot");
            using (var vhds = checkPoint
                .GetRelated("Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null,
                    null, null, null, false, null))
            {
                foreach (ManagementObject sasd in vhds)
                {
                    // A new list for each entry, holding that disk's ancestors nearest first.
                    var disksVhdPaths = new List<string>();
                    using (sasd)
                    {
                        if ((ushort)sasd["ResourceType"] == 31)
                        {
                            var hostResourceArray = vhds
                                .Cast<ManagementObject>()
                                .Where(diskSetting => diskSetting.Properties["InstanceID"].Value.ToString() == sasd["InstanceId"].ToString())
                                .First()["HostResource"] as string[];
                            if (hostResourceArray == null)
                                throw new Exception("hostResourceArray is null");
                            var originalDiskPath = hostResourceArray[0];
                            Log(method, "Setting main path as: " + originalDiskPath);
                            //we try going backwards and finding the master or main Vhd path
                            //keep going backwards until no parent was found
                            var currentDiskPath = originalDiskPath;
                            string parentDiskPath;
                            do
                            {
                                parentDiskPath = GetAnyParent(currentDiskPath);
                                // The current path moves to the parent even when the parent is
                                // empty, which ends the loop. Example: a.avhdx, then b.avhdx, then
                                // c.vhdx gives [b.avhdx, c.vhdx]; a disk with no parent gives an
                                // empty list.
                                currentDiskPath = parentDiskPath;
                                //keep track of all parent paths
                                if (!string.IsNullOrEmpty(parentDiskPath))
                                {
                                    Log(method, "Adding parent path: " + parentDiskPath);
                                    disksVhdPaths.Add(parentDiskPath);
                                }
                            } while (!string.IsNullOrEmpty(parentDiskPath));

                            vhdPaths.Add(originalDiskPath, disksVhdPaths);
                        }
                    }
                }
            }

            return vhdPaths;
        }

        /// <summary>
        ///     Returns the managment object of the target computer
        /// </summary>
        /// <param name="vmName"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        private ManagementObject GetTargetComputerByName(string vmName, ManagementScope scope)
        {
            // Matches on the display name ElementName. When several VMs share a name, the first
            // one returned is used.
            var query = $"select * from Msvm_ComputerSystem Where ElementName = '{EscapeWql(vmName)}'";

            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
            using (var computers = searcher.Get())
                return computers.Cast<ManagementObject>().FirstOrDefault();
        }

        /// <summary>
        ///     Returns the guid associated to a vm with the specified name
        ///     If no vm is found, null is returned
        /// </summary>
        /// <param name="vmName"></param>
        /// <returns></returns>
        public string GetVmGuidByName(string vmName)
        {
            var scope = new ManagementScope("root\\virtualization\\v2");
            var vm = GetTargetComputerByName(vmName, scope);
            // Null when no VM has that name.
            return vm?["Name"].ToString();
        }

        /// <summary>
        /// Gets all snapshots and returns objects for the vm with the given id
        /// </summary>
        /// <param name="vmId">Id of the vm to get snapshots for</param>
        /// <returns>A list of wmi snapshots for the given vm</returns>
        public List<WMISnapShot> GetSnapShots(string vmId)
        {
            using (var searcher =
                new ManagementObjectSearcher("root\\virtualization\\v2",
                    $"SELECT * FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemIdentifier = '{EscapeWql(vmId)}'"))
            using (var snapshotObjects = searcher.Get())
                return snapshotObjects.Cast<ManagementObject>().ToList().ConvertAll(x => new WMISnapShot(x));
        }

        /// <summary>
        /// Gets all vm's on the hyperv host except for the actual host itself
        /// </summary>
        /// <returns>List of vm's on the host</returns>
        public List<WMIComputer> GetVMsOnCurrentHost()
        {
            var vms = new List<WMIComputer>();

            var scope = new ManagementScope("root\\virtualization\\v2");
            var query = $"select * from Msvm_ComputerSystem";

            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
            using (var computers = searcher.Get())
                vms.AddRange(computers.Cast<ManagementObject>().Select(instance => new WMIComputer(instance)).Where(comp => !comp.IsHost));

            return vms;
        }

        /// <summary>
        ///     Destroys a snapshot so that the disk change is merged into the backed disks.
        /// </summary>
        public void DestroySnapshot(string vmId, string checkPointId, out Exception ex)
        {
            ex = null;
            var methodBase = MethodBase.GetCurrentMethod();

            Log(methodBase, "Entered method - destroy snapshot");
            try
            {
                var scope = new ManagementScope("root\\virtualization\\v2");

                using (var checkPoint = GetSnapshot(vmId, checkPointId))
                {
                    // A missing checkpoint is reported as ArgumentNullException, which the catch
                    // turns into ex.
                    if (checkPoint == null)
                        throw new ArgumentNullException("checkPoint");
                    using (var imageService = WmiBase.GetServiceObject(scope, "Msvm_VirtualSystemSnapshotService"))
                    using (var inParams = imageService.GetMethodParameters("DestroySnapshot"))
                    {
                        inParams["AffectedSnapshot"] = checkPoint;
                        logger.Trace(this, methodBase, "Invoking DestroySnapshot");
                        using (var outParams = imageService.InvokeMethod("DestroySnapshot", inParams, null))
                        {
                            Log(methodBase, "DestroySnapshot invoked");
                            if (outParams == null)
                                throw new ArgumentNullException("outParams");
                            // The snapshot counts as destroyed only after CheckResult confirms the
                            // job.
                            CheckResult(scope, outParams);
                        }
                    }
                }

                Log(methodBase, "Destroyed snapshot");
            }
            catch (Exception e)
            {
                Log(methodBase, "Error", e);
                ex = e;
            }
        }
    }
}
