/*
 * Defines persistence for snapshot requests and their attached jobs, virtual machines and volumes.
 * Lookup methods find a reusable request for a cluster and host by volume set, recency and CBT
 * setting. The methods taking lists of host ids drive housekeeping, using age thresholds in
 * minutes or hours to find or remove stale job interests, unused requests and non-CBT volumes.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.VSS.Repo.Repositories
{
    public interface ISnapshotRequests
    {
        SnapshotRequest Insert(SnapshotRequest snapshotRequest);
        SnapshotRequest Update(SnapshotRequest snapshotRequest);
        bool Exists(string snapshotRequestId);
        /// <summary>
        /// Get has two overloads: without an id it returns a list of requests, with one it returns
        /// a single request.
        /// </summary>
        List<SnapshotRequest> Get();
        List<SnapshotRequestJob> GetJobs();
        SnapshotRequest Get(string snapshotRequestId);
        /// <summary>
        /// Unlike the app-consistent lookup below, this one takes no VM system ids; the only
        /// criteria passed in are cluster, host, volumes, age limit and CBT flag.
        /// </summary>
        SnapshotRequest GetMatchingCrashConsistentSnapshotRequest(string clusterId, string hostId, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled);
        SnapshotRequest GetMatchingAppConsistentSnapshotRequest(string clusterId, string hostId, List<string> vmSystemIds, List<string> volumes, DateTime snapshotNewerThan, bool cbtEnabled);
        SnapshotRequest GetPreviousSnapshotRequest(string clusterId, string hostId, string volume, DateTime latestSnapshotTime);
        void AddJob(string snapshotRequestId, string jobId);
        void RemoveJob(string jobId);
        void AddVirtualMachine(string snapshotRequestId, string virtualMachineSystemId, VirtualMachineBase virtualMachine, bool appConsistent);
        void RemoveVirtualMachine(string snapshotRequestId, string virutalMachineId);
        VirtualMachine GetVirtualMachine(string snapshotRequestId, string virutalMachineId);
        void UpdateHeartbeat(string snapshotRequestId);
        void UpdateHeartbeats(List<string> snapshotRequestIds);
        void DeleteSnapshotRequest(string snapshotRequestId);
        void DeleteSnapshotRequests(List<string> snapshotRequestIds);
        void RemoveStaleJobInterestsForHosts(List<string> hostIds, int snapshotStaleJobMinutes);
        void RemoveJobInterestForHosts(List<string> hostIds);
        void RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes);

        List<SnapshotRequest> GetSnapshotsWhichHaveStaleJobs(List<string> hostIds, int snapshotStaleJobMinutes);
        /// <summary>
        /// The two thresholds use different units, snapshotStaleHours in hours and
        /// snapshotStaleSnapshotNotTakenMinutes in minutes, so swapping them changes the cut-off by
        /// a factor of sixty.
        /// </summary>
        List<SnapshotRequest> GetUnusedSnapshotRequests(List<string> hostIds, int snapshotStaleHours, int snapshotStaleSnapshotNotTakenMinutes);

        List<SnapshotRequest> GetSnapshotRequestsByJobId(string jobId);
        List<SnapshotRequest> GetSnapshotRequestsByHostId(string hostId);
        List<SnapshotRequest> GetNonCbtSnapshots(List<string> hostIds, int heartbeatOlderThanMinutes);
        void RemoveVolumes(IEnumerable<VolumeDetail> volumes);
        void RemoveVolumesBySnapshotRequestId(string snapshotRequestId);
        void RemoveVolumeBySnapshotId(string snapshotRequestId, string snapshotId);
    }
}
