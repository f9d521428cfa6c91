/*
 * Declares the VSS snapshot manager. It lists snapshots, finds drives and files to shadow for VMs,
 * gets crash- or application-consistent snapshot results, and polls requests. It also tracks job
 * interest, cleans up and deletes snapshots, and reports a finished backup. Much of it parallels
 * IVssHandler, but the snapshot calls return SnapshotResult and additionally take a group id, host
 * OS type and CSV flag.
 */
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.VSS.Cache
{
    public interface IVssManager
    {
        Dictionary<string, int> ListVolumeSnapshots();

        List<Guid> ListSnapshotIds();

        List<string> GetDrivesToShadow(List<VirtualMachineBase> virtualMachines);

        List<VmVssDescriptor> GetFileList(List<VirtualMachineBase> virtualMachines);

        SnapshotResult GetCrashConsistentSnapshotRequest(string groupId, string clusterId, string hostId,
            HostOperatingSystemType hostOsType, string jobId, List<VirtualMachineBase> virtualMachines,
            List<string> volumes,
            DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled);

        SnapshotResult GetAppConsistentSnapshotRequest(string groupId, string clusterId, string hostId,
            HostOperatingSystemType hostOsType, string jobId, List<VirtualMachineBase> virtualMachines, List<string> volumes,
            DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled);

        SnapshotRequest GetPreviousSnapshotRequest(string clusterId, string hostId, string volume,
            DateTime latestSnapshotTime);

        /// <summary>
        /// PollSnapshotRequest is overloaded with and without a HostOperatingSystemType.
        /// </summary>
        void PollSnapshotRequest(string snapshotRequestId, HostOperatingSystemType hostOsType);
        void PollSnapshotRequest(string snapshotRequestId);
        void PollSnapshotRequests(List<string> snapshotRequestIds);

        List<SnapshotRequest> GetActiveSnapshots(string hostId);

        /// <summary>
        /// Unlike IVssHandler's method of the same name, this takes only host ids and no staleness
        /// thresholds.
        /// </summary>
        List<SnapshotRequest> GetUnusedSnapshotRequests(List<string> hostIds);

        void AddJobInterest(string snapshotRequestId, string jobId);

        void RemoveJobInterestForHosts(List<string> hostIds);
        /// <summary>
        /// This takes no minutes argument, unlike IVssHandler.RemoveStaleJobInterestForHosts.
        /// </summary>
        void RemoveStaleJobInterestForHosts(List<string> hostIds);
        void RemoveStaleJobInterestWithInvalidSnapshotReferences();

        void RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes);

        void DeleteSnapshot(SnapshotRequest snapshotRequest);

        /// <summary>
        /// Takes an array of Guids, so several snapshots can be passed in one call.
        /// </summary>
        void DeleteSnapshotsById(Guid[] snapshotId);

        void DeleteSnapshotRequests(string snapshotRequestId);

        void BackupCompleted(string groupId, string jobId, string snapshotId, ClusterVmIdentifier clusterVmIdentifier, HostOperatingSystemType hostOsType);
    }
}
