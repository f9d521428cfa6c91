/*
 * Declares the snapshot queue. It groups VMs under a group id, hands out app- or crash-consistent
 * snapshot queue items, and uses CanTakeSnapshot to decide whether an item may proceed. It also
 * records snapshot readiness and backup readiness.
 */
using Lannoto.Contracts.Data.VSS;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface ISnapshotQueue
    {
        /// <summary>
        /// Queue has only a getter, but it returns a Dictionary, so callers can still add or remove
        /// entries.
        /// </summary>
        Dictionary<string, SnapshotQueueItem> Queue { get; }

        void AddGroup(string groupId, List<GroupItemIdentifier> groupItemIdentifiers);

        List<ClusterHostVmIdentifier> GetGroupHostVirtualMachines(string groupId, string hostId);

        void SetGroupHostVirtualMachinesCsvState(string groupId, List<GroupedVmDetail> groupVmDetails);

        SnapshotQueueItem TakeAppConsistentSnapshot(string groupId, string jobId, string clusterId, string hostId, HostOperatingSystemType hostOsType, List<VirtualMachineBase> virtualMachines, List<string> volumes, bool isCsv, bool cbtEnabled);

        SnapshotQueueItem TakeCrashConsistentSnapshot(string groupId, string jobId, string clusterId, string hostId, HostOperatingSystemType hostOsType, List<VirtualMachineBase> virtualMachines, List<string> volumes, bool isCsv, bool cbtEnabled);

        /// <summary>
        /// Besides the bool, an item comes back through the out parameter, and it may differ from
        /// the one passed in.
        /// </summary>
        bool CanTakeSnapshot(SnapshotQueueItem snapshotQueueItem, out SnapshotQueueItem updatedSnapshotQueueItem);

        void UpdateSnapshotTimestamp(string snapshotId);

        void SnapshotReady(SnapshotQueueItem snapshotQueueItem, string snapshotDetails, string snapshotSetId, List<Lannoto.Contracts.Data.VSS.Repo.VolumeDetail> volumeDetails, bool saveToRepo);

        void BackupReady(string groupId, string snapshotId, ClusterVmIdentifier clusterVmIdentifier, HostOperatingSystemType hostOsType);
    }
}
