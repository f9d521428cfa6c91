using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using VolumeDetail = Lannoto.Contracts.Data.VSS.Repo.VolumeDetail;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// The agent's snapshot queue, through which the backup agents of a group share one snapshot
    /// (the remote side of SnapshotQueueWcf).
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthVssQueue
    {
        [OperationContract]
        ServiceReturn<Dictionary<string, SnapshotQueueItem>> GetSnapshotQueue();

        [OperationContract]
        ServiceReturn AddGroup(string groupId, List<GroupItemIdentifier> groupItemIdentifiers);

        [OperationContract]
        ServiceReturn<List<ClusterHostVmIdentifier>> GetGroupHostVirtualMachines(string groupId, string hostId);

        [OperationContract]
        ServiceReturn SetGroupHostVirtualMachinesCsvState(string groupId, List<GroupedVmDetail> groupVmDetails);

        [OperationContract]
        ServiceReturn<SnapshotQueueItem> TakeAppConsistentSnapshot(string groupId, string jobId, string clusterId, string hostId, HostOperatingSystemType hostOsType, List<VirtualMachineBase> appConsistentVirtualMachines, List<string> volumes, bool isCsv, bool cbtEnabled);

        [OperationContract]
        ServiceReturn<SnapshotQueueItem> TakeCrashConsistentSnapshot(string groupId, string jobId, string clusterId, string hostId, HostOperatingSystemType hostOsType, List<VirtualMachineBase> virtualMachines, List<string> crashConsistentVolumes, bool isCsv, bool cbtEnabled);

        [OperationContract]
        ServiceReturn<bool> CanTakeSnapshot(SnapshotQueueItem snapshotQueueItem, out SnapshotQueueItem updatedSnapshotQueueItem);

        [OperationContract]
        ServiceReturn UpdateSnapshotTimestamp(string snapshotId);

        [OperationContract]
        ServiceReturn SnapshotReady(SnapshotQueueItem snapshotQueueItem, string snapshotDetails, string snapshotSetId, List<VolumeDetail> volumeDetails, bool saveToRepo);

        [OperationContract]
        ServiceReturn BackupReady(string groupId, string snapshotId, ClusterVmIdentifier clusterVmIdentifier, HostOperatingSystemType hostOsType);
    }
}
