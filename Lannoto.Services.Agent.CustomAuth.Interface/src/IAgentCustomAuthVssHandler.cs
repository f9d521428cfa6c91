using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// The agent's snapshot request repository, which the backup agents of a cluster share
    /// (the coordinated VSS handler's remote side).
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthVssHandler
    {
        [OperationContract]
        ServiceReturn<bool> SnapshotRequestExists(string snapshotRequestId);

        [OperationContract]
        ServiceReturn<SnapshotRequest> GetSnapshotRequest(string snapshotRequestId);

        [OperationContract]
        ServiceReturn<List<SnapshotRequest>> GetSnapshotRequests(string hostId);

        [OperationContract]
        ServiceReturn<SnapshotRequest> GetMatchingCrashConsistentSnapshotRequest(string clusterId, string hostId, string jobId, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled);

        [OperationContract]
        ServiceReturn<SnapshotRequest> GetMatchingAppConsistentSnapshotRequest(string clusterId, string hostId, string jobId, List<VirtualMachineBase> virtualMachines, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled);

        [OperationContract]
        ServiceReturn<SnapshotRequest> GetPreviousSnapshotRequest(string clusterId, string hostId, string volume, DateTime latestSnapshotTime);

        [OperationContract]
        ServiceReturn PollSnapshotRequest(string snapshotRequestId);

        [OperationContract]
        ServiceReturn PollSnapshotRequests(List<string> snapshotRequestIds);

        [OperationContract]
        ServiceReturn DeleteSnapshotRequest(string snapshotRequestId);

        [OperationContract]
        ServiceReturn DeleteSnapshotRequests(List<string> snapshotIdRequests);

        [OperationContract]
        ServiceReturn<List<SnapshotRequest>> GetUnusedSnapshotRequests(List<string> hostIds, int snapshotStaleHours, int snapshotStaleSnapshotNotTakenMinutes);

        [OperationContract]
        ServiceReturn AddJobInterest(string snapshotRequestId, string jobId);

        [OperationContract]
        ServiceReturn RemoveJobInterest(string jobId);

        [OperationContract]
        ServiceReturn RemoveJobInterestForHosts(List<string> hostIds);

        [OperationContract]
        ServiceReturn RemoveStaleJobInterestForHosts(List<string> hostIds, int snapshotStaleJobMinutes);

        [OperationContract]
        ServiceReturn RemoveStaleJobInterestWithInvalidSnapshotReferences();

        [OperationContract]
        ServiceReturn RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes);

        [OperationContract]
        ServiceReturn SetCbtReady(string snapshotRequestId, string snapshotId);

        [OperationContract]
        ServiceReturn InsertSnapshotRequest(SnapshotRequest snapshotRequest);
    }
}
