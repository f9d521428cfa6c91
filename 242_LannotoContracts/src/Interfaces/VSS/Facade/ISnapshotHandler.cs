/*
 * Declares the snapshot facade for virtual machines. Each file-list, drive and snapshot query has
 * a single-VM overload and a list overload, so callers can act on one machine or a batch through
 * the same contract. A snapshot call takes the group, cluster, host, OS type and job, whether the
 * copy must be app-consistent, how recent an existing snapshot may be, and CSV and CBT flags, and
 * returns a SnapshotResult. Polling, job interest and backup completion are then addressed by
 * plain snapshot or request id strings.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Vss;

namespace Lannoto.Contracts.Interfaces.VSS.Facade
{
    public interface ISnapshotHandler
    {
        List<VmVssDescriptor> GetFileList(List<VirtualMachineBase> virtualMachines);
        List<VmVssDescriptor> GetFileList(VirtualMachineBase virtualMachine);
        
        List<string> GetDrivesToShadow(List<VirtualMachineBase> virtualMachines);
        List<string> GetDrivesToShadow(VirtualMachineBase virtualMachine);

        SnapshotResult GetSnapshot(string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, string jobId, VirtualMachineBase virtualMachine, bool appConsistent, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled);
        SnapshotResult GetSnapshot(string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, string jobId, List<VirtualMachineBase> virtualMachines, bool appConsistent, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled);

        /// <summary>
        /// The result is passed by ref, so an implementation may replace the caller's
        /// SnapshotResult instance while waiting up to waitTime; the bool return is separate from
        /// that updated object.
        /// </summary>
        bool WaitForSnapshotReady(ref SnapshotResult snapshotResult, TimeSpan waitTime);

        Data.VSS.CbtChangesResult CalculateCbtChanges(string fromSnapshotSetId, string toSnapshotSetId, string fromSnapshotVolumeId, string toSnapshotVolumeId, string vssFilePath, string previousFileId);

		string GetFileSystemId(string vssFilePath);

        void PollSnapshot(string snapshotId, HostOperatingSystemType hostOsType);
        void PollSnapshot(string snapshotId);
        void PollSnapshots(List<string> snapshotIds);

        void AddJobInterest(string snapshotRequestId, string jobId);

        void BackupCompleted(string groupId, string jobId, string snapshotId, ClusterVmIdentifier clusterVmIdentifier, HostOperatingSystemType hostOsType);

        System.IO.FileAttributes GetFileAttributes(string currentVssFilePath);
    }
}
