using static Lannoto.Contracts.Data.HyperV.Checkpoints;
using System.Collections.Generic;
using System;

namespace Lannoto.Contracts.Interfaces.HyperV
{
    /// <summary>
    /// Provider to use RCT
    /// </summary>
    public interface IRctUtilities
    {
        /// <summary>
        /// Creates consistency point for HyperV virtual machine using Volume Shadow Copy Service. 
        /// </summary>
        /// <param name="vmId">Id of the virtual machine to create checkpoint for</param>
        /// <param name="level">Level of consistency desired</param>
        /// <param name="checkPointId">Id of the created checkpoint</param>
        /// <param name="versionTime">Version time, i.e. the time at which checkpoint was taken.</param>
        /// <param name="ex">Exception, if one occured</param>
        void CreateVmProductionCheckpoint(string vmId, BackupConsistencyLevel level, out string checkPointId, out System.DateTime versionTime, out Exception ex);

        /// <summary>
        /// Export the differencing disk of the vm, that is the virtual configuration files along with
        /// the system state
        /// </summary>
        /// <param name="vmId">Id of the virtual machine to export</param>
        /// <param name="ex">Exception if thrown</param>
        void ExportVm(string vmId, string backupPath, out Exception ex);

        /// <summary>
        /// Convert production Checkpoint (made through CreatePerVolumeSnapshots) into
        /// disaster recovery or backup checkpoint
        /// </summary>
        /// <param name="vmId">Id of the virtual machine</param>
        /// <param name="checkPointId">Id of the production Checkpoint</param>
        /// <param name="referencePointId">Id of the created reference point, if successful.</param>
        /// <param name="diskIds">List of the disk Ids found</param>
        /// <param name="rctIds">List of RCT Ids to use for incremental change lists.</param>
        /// <param name="ex">Exception that occured, or null if success</param>
        void ConvertVmBackupCheckpoint(string vmId, string checkPointId, out string referencePointId, out List<string> diskIds, out List<string> rctIds, out Exception ex);

        /// <summary>
        /// Renames an existing production checkpoint and amends the new name with
        /// the current timestamp. This will lose the existing timestamp (if any)
        /// </summary>
        /// <param name="vmId">Id of the virtual machine</param>
        /// <param name="checkpointId">Id of the checkpoint</param>
        /// <param name="newName">New name for the checkpoint. Must be unique for this virtual machine.</param>
        /// <param name="appendNewName">If true, the new name will be appended to the existing checkpoint name. This is used when the history is locked for a sandbox restore</param>
        /// <param name="ex">Exception, if any is occurred or null if operation is succesful.</param>
        void RenameVmProductionCheckpoint(string vmId, string checkpointId, string newName, bool appendNewName, out Exception ex);

        /// <summary>
        /// Returns the changed regions for a disk between checkpoints.
        /// </summary>
        /// <param name="diskPath">Path to the disk</param>
        /// <param name="diskSize">Size of the virtual disk</param>
        /// <param name="rctIdBaseline">Location of the RCT on the base image</param>
        /// <param name="checkPointId">Location of the RCT on the new snapshot</param>
        /// <param name="rctOffsets">List of offsets in bytes of the changed regions</param>
        /// <param name="rctLengths">List of lengths in bytes of the changed regions</param>
        /// <param name="totalBytesProcessed">Number of bytes processed</param>
        /// <param name="ex">A exception that occurred or null if no exception occured</param>
        void GetRctChangesForDisk(string diskPath, Int64 diskSize, string rctIdBaseline, string checkPointId, out ICollection<ulong> rctOffsets, out ICollection<ulong> rctLengths, out ulong totalBytesProcessed, out System.Exception ex);

        /// <summary>
        /// Deletes VM's production checkpoint
        /// </summary>
        /// <param name="vmId">Id of the virtual machine</param>
        /// <param name="checkpointId">Id of the checkpoint</param>
        /// <param name="ex">Exception, if any is occurred or null if operation is succesful.</param>
        /// <param name="logException">Flag to log errors</param>
        void DeleteVmProductionCheckpoint(string vmId, string checkpointId, string checkpointName, out Exception ex, bool logException = false);

        /// <summary>
        /// Destroys the differencing volume for the given snapshot id and ref point.
        /// </summary>
        /// <param name="vmId">Vm Id</param>
        /// <param name="checkPointId">Id of the production checkpoint</param>
        /// <param name="ex">Exception, if any is occurred or null if operation is succesful.</param>
        void DestroySnapshot(string vmId, string checkPointId, out Exception ex);

        /// <summary>
        /// Deletes a refpoint and the corresponding rcts for the vhdx of a vm.
        /// </summary>
        /// <param name="vmId">Id of the virtual machine.</param>
        /// <param name="referencePointId">Id of the reference point to be deleted.</param>
        /// <param name="rctId">Rct Info for the vhdx disk.</param>
        /// <param name="ex">Exception, if any is occurred or null if operation is succesful.</param>
        void DeleteVmReferencePoint(string vmId, string referencePointId, string rctId, out Exception ex);

        /// <summary>
        /// Returns the files associated to the production checkpoint with Id.
        /// </summary>
        /// <param name="vmId">Id of the vm to find the checkpoint and associated files on.</param>
        /// <param name="checkpointId">Id of the production checkpoint.</param>
        /// <param name="files">List of found files.</param>
        /// <param name="ex">Exception, if any is occurred or null if operation is succesful.</param>
        void GetVmProductionCheckpointFiles(string vmId, string checkpointId, out string[] files, out Exception ex);

        /// <summary>
        /// Retrieves the snapshot instnce Id's and returns the as a list.
        /// </summary>
        /// <param name="vmId">The Id of thte virtual machine.</param>
        /// <returns>A list of snapshot instance guids.</returns>
        List<string> GetSnapshotsInstanceIDs(string vmId);

        /// <summary>
        /// Gets the snapshots to clean up belonging to given vmId.
        /// </summary>
        /// <param name="vmId">Id of the virtual machine.</param>
        Dictionary<string, string> GetSnapshotsToCleanup(string vmId);

        /// <summary>
        /// Gets the disk paths corresponding to given list of diskIds.
        /// </summary>
        /// <param name="vmId">Id of the virtual machine.</param>
        /// <param name="diskIds">List of Ids of the disks whose paths need to be found.</param>
        /// <param name="ex">Exception if any, null otherwise</param>
        List<string> GetDiskPathsForDiskIds(string vmId, List<string> diskIds, out Exception ex);

        /// <summary>
        /// Gets disk Ids and paths corresponding to all the disks for the given vm's guid.
        /// </summary>
        /// <param name="vmId">Id of the virtual machine.</param>
        /// <param name="ex">Exception if any, null otherwise</param>
        /// <return>Dictionary of disk Ids to disk paths</return>
        Dictionary<string, string> GetDiskPathsIdsForVm(string vmId, out Exception ex);

        /// <summary>
        /// Returns a dictionary of virtual hard disk (.vhd) paths mapped to lists 
        /// that contain all of the parents for a given vm.
        /// Optionally, accepts the snapshot id to find the child VHD path for and its parent hierarchy.
        /// Note that each Dictionary entry matches a list that contains the parents in bottom-to-top order.
        /// </summary>
        /// <param name="vmId">Id of the virtual machine</param>
        /// <param name="snapshotId">Id of the snapshot whose parents we want to navigate. Will return all the chains on who has children (incomplete parent traversal) if snapshotId is empty.</param>
        /// <returns>Dictionary of hard disk image paths mapped to lists in arrays that contain the parents for the given disk path in bottom-up hierarchy
        /// up to the parent who has no more children</returns>
        /// Example:
        /// VHD Path   |   Parents
        /// "A.vhd"    |    []
        /// "B.vhd"    |    ["A.vhd"]
        /// "C.vhd"    |    ["B.vhd", "A.vhd"]
        Dictionary<string, List<string>> GetVhdPathsForVm(string vmId, string snapshotId = "");

        /// <summary>
        /// Returns a dictionary of virtual hard disk (.vhd) paths mapped to the parent disk path
        /// that contain the immediate parents for a given vm.
        /// Optionally, accepts the snapshot id to find the child VHD path for and its parent hierarchy.
        /// </summary>
        /// <param name="vmId">Id of the virtual machine</param>
        /// <param name="snapshotId">Id of the snapshot whose parents we want to navigate. Will return all the chains on who has children (incomplete parent traversal) if snapshotId is empty.</param>
        /// <returns>Dictionary of hard disk image paths mapped to the immediate parent in the chain
        /// up to the parent who has no more children</returns>
        /// Example:
        ///     VHD Path | Parent
        ///     "A.vhd"  | ""
        ///     "B.vhd"  | "A.vhd"
        ///     "C.vhd"  | "B.vhd"
        Dictionary<string, string> GetVhdPathDetailsForVM(string vmId, string snapshotId = "");

        /// <summary>
        /// Parses the state of the VM to an Lannoto.Vmb.SharedContracts.Data.HostManagement.VirtualMachineState value
        /// </summary>
        Vmb.SharedContracts.Data.HostManagement.VirtualMachineState GetVMState(string vmGuid);

        /// <summary>
        /// Gets a list of snapshot Ids to clean up for the passed in vm from the passed in referencePoints
        /// </summary>
        /// <param name="vmId">Id of the VM to find the old reference points for</param>
        /// <param name="referencePointsToKeep">The reference point being kept</param>
        /// <returns>A List of Snapshots to clean up</returns>
        List<string> GetReferencePointsToCleanup(string vmId, List<string> referencePointsToKeep);

        /// <summary>
        /// Gets the DWORD value of the configuration version, as format is x.y
        /// we calculate it as x * 0xFF + y (usually 8 bits)
        /// Where Version 8.0 is returned as 2048
        /// </summary>
        /// <param name="vmId">Guid of the VM</param>
        /// <returns>configuration version as decimal according to DWORD reference</returns>
        double GetVmConfigurationVersion(string vmId);

        /// <summary>
        /// Gets the configuration version in string format e.g. '5.0'
        /// </summary>
        /// <param name="vmId">Guid of the VM</param>
        /// <returns>configuration version as string</returns>
        string GetVmConfigurationVersionStr(string vmId);
    }
}
