/*
 * Declares the store of SnapshotRequest records. It covers existence checks and lookup by id or
 * host, matching of crash- or application-consistent requests for a job, polling and deletion, and
 * tracking which jobs hold interest in a request. It also cleans up stale or unused entries, with
 * the staleness limits passed in as hour and minute arguments.
 */
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.VSS.Cache
{
    public interface IVssHandler
    {
        bool SnapshotRequestExists(string snapshotRequestId);
        SnapshotRequest GetSnapshotRequest(string snapshotRequestId);
        List<SnapshotRequest> GetSnapshotRequests(string hostId);
        SnapshotRequest GetMatchingCrashConsistentSnapshotRequest(string clusterId, string hostId, string jobId, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled);
        /// <summary>
        /// The application-consistent match also takes the list of VMs, while the crash-consistent
        /// one takes none. Both take a newer-than time and a CBT flag.
        /// </summary>
        SnapshotRequest GetMatchingAppConsistentSnapshotRequest(string clusterId, string hostId,  string jobId, List<VirtualMachineBase> virtualMachines, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled);

        SnapshotRequest GetPreviousSnapshotRequest(string clusterId, string hostId, string volume, DateTime latestSnapshotTime);

        void PollSnapshotRequest(string snapshotRequestId);
        void PollSnapshotRequests(List<string> snapshotRequestIds);
        void DeleteSnapshotRequest(string snapshotRequestId);
        void DeleteSnapshotRequests(List<string> snapshotRequestIds);

        /// <summary>
        /// Both thresholds are plain ints, so nothing in the type system keeps the hour and minute
        /// arguments apart.
        /// </summary>
        List<SnapshotRequest> GetUnusedSnapshotRequests(List<string> hostIds, int snapshotStaleHours, int snapshotStaleSnapshotNotTakenMinutes);

        void AddJobInterest(string snapshotRequestId, string jobId);
        void RemoveJobInterest(string jobId);
        void RemoveJobInterestForHosts(List<string> hostIds);
        /// <summary>
        /// The age limit is another plain int passed on each call.
        /// </summary>
        void RemoveStaleJobInterestForHosts(List<string> hostIds, int snapshotStaleJobMinutes);
        void RemoveStaleJobInterestWithInvalidSnapshotReferences();

        void RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes);

        void SetCbtReady(string snapshotRequestId, string snapshotId);

        void InsertSnapshotRequest(SnapshotRequest snapshotRequest);
    }
}
