/*
 * Keeps snapshot request records, and the jobs registered against them, in a repository that is
 * reached through a short-lived unit of work opened inside each method. A method opens the unit of
 * work read-only when it only reads and writable when it changes records. It then runs one or a
 * few repository calls and, for writes, calls SaveChanges before the using block disposes the unit
 * of work. Most writes then emit a trace line. Apart from the repo and the log provider, no state
 * is kept between calls, so callers need no particular call order.
 */
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Vss.Cache
{
    /// <summary>
    /// Implements IVssHandler directly against the repository, with no caching layer of its own;
    /// every result comes from a fresh unit of work.
    /// </summary>
    public class StandaloneVssHandler : IVssHandler
    {
        /// <summary>
        /// Source of units of work; each method disposes the unit it opens, so none is shared
        /// across calls.
        /// </summary>
        private readonly IVssRepo vssRepo;
        /// <summary>
        /// Never null after construction, so the Trace calls below need no null checks.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// A null repo fails fast here rather than at the first call, while an omitted log provider
        /// is replaced by BlankLogProvider.
        /// </summary>
        public StandaloneVssHandler([NotNull] IVssRepo vssRepo, ILogProvider logProvider = null)
        {
            if (vssRepo == null) throw new ArgumentNullException(nameof(vssRepo));
            this.vssRepo = vssRepo;
            this.logProvider = logProvider ?? new BlankLogProvider();
        }

        /// <summary>
        /// Read-only lookups open the unit of work read-only. Writes open it writable.
        /// </summary>
        public bool SnapshotRequestExists(string snapshotRequestId)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: true))
            {
                return uow.SnapshotRequests.Exists(snapshotRequestId);
            }
        }

        public SnapshotRequest GetSnapshotRequest(string snapshotRequestId)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: true))
            {
                return uow.SnapshotRequests.Get(snapshotRequestId);
            }
        }

        public List<SnapshotRequest> GetSnapshotRequests(string hostId)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: true))
            {
                return uow.SnapshotRequests.GetSnapshotRequestsByHostId(hostId);
            }
        }

        /// <summary>
        /// Opened writable because a match is tagged with jobId in the same unit of work; jobId
        /// plays no part in the lookup itself.
        /// </summary>
        public SnapshotRequest GetMatchingCrashConsistentSnapshotRequest(
            string clusterId, string hostId, string jobId, List<string> volumes,
            DateTime snapshotNewerThan, bool cbtEnabled)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                var snapshotRequest = uow.SnapshotRequests.GetMatchingCrashConsistentSnapshotRequest(
                    clusterId, hostId, volumes, snapshotNewerThan, cbtEnabled);

                // A null result means nothing matched: no job is added, nothing is saved, and the
                // caller gets null.
                if (snapshotRequest != null)
                {
                    uow.SnapshotRequests.AddJob(snapshotRequest.SnapshotRequestId, jobId);
                    uow.SaveChanges();
                }

                return snapshotRequest;
            }
        }

        /// <summary>
        /// Follows the same find-then-tag pattern as the crash-consistent variant, but the lookup
        /// also matches on virtual machines.
        /// </summary>
        public SnapshotRequest GetMatchingAppConsistentSnapshotRequest(
            string clusterId, string hostId, string jobId, List<Vmb.SharedContracts.Data.Config.VirtualMachineBase> virtualMachines, List<string> volumes,
            DateTime snapshotNewerThan, bool cbtEnabled)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                // The repository matches on VM system IDs only, so the machines are projected to
                // that list first, e.g. two VMs give a two-element ID list in the same order.
                var snapshotRequest = uow.SnapshotRequests.GetMatchingAppConsistentSnapshotRequest(
                    clusterId, hostId, virtualMachines.Select(vm => vm.VirtualMachineSystemId).ToList(),
                    volumes, snapshotNewerThan, cbtEnabled);

                if (snapshotRequest != null)
                {
                    uow.SnapshotRequests.AddJob(snapshotRequest.SnapshotRequestId, jobId);
                    uow.SaveChanges();
                }

                return snapshotRequest;
            }
        }

        /// <summary>
        /// A read-only lookup whose parameters go unchanged to the repository, which alone decides
        /// which earlier request counts as previous.
        /// </summary>
        public SnapshotRequest GetPreviousSnapshotRequest(string clusterId, string hostId, string volume, DateTime latestSnapshotTime)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: true))
            {
                return uow.SnapshotRequests.GetPreviousSnapshotRequest(
                    clusterId, hostId, volume, latestSnapshotTime);
            }
        }

        /// <summary>
        /// Writable because updating the heartbeat is a change that SaveChanges must commit.
        /// </summary>
        public void PollSnapshotRequest(string snapshotRequestId)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                uow.SnapshotRequests.UpdateHeartbeat(snapshotRequestId);
                uow.SaveChanges();

                // The trace is written only after SaveChanges returns, so a failed save logs
                // nothing.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Haertbeat for Snapshot Request ID {snapshotRequestId} updated");
            }
        }

        /// <summary>
        /// All heartbeats in the list are updated in one unit of work and committed by a single
        /// SaveChanges.
        /// </summary>
        public void PollSnapshotRequests(List<string> snapshotRequestIds)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                uow.SnapshotRequests.UpdateHeartbeats(snapshotRequestIds);
                uow.SaveChanges();
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Heartbeats updated");
            }
        }

        /// <summary>
        /// Removal goes through the repository and takes effect only when SaveChanges commits it.
        /// </summary>
        public void DeleteSnapshotRequest(string snapshotRequestId)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                uow.SnapshotRequests.DeleteSnapshotRequest(snapshotRequestId);
                uow.SaveChanges();
            }
        }

        /// <summary>
        /// The batch is committed by one SaveChanges, unlike calling the single-ID delete once per
        /// request.
        /// </summary>
        public void DeleteSnapshotRequests(List<string> snapshotRequestIds)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                uow.SnapshotRequests.DeleteSnapshotRequests(snapshotRequestIds);
                uow.SaveChanges();
            }
        }

        /// <summary>
        /// Takes a list of host IDs despite the singular parameter name, plus two staleness limits
        /// that are passed through to the repository.
        /// </summary>
        public List<SnapshotRequest> GetUnusedSnapshotRequests(List<string> hostId, int snapshotStaleHours, int snapshotStaleSnapshotNotTakenMinutes)
        {
            // An empty host list returns an empty list at once, without opening a unit of work.
            if (!hostId.Any())
                return new List<SnapshotRequest>();
            var unusedSnapshotRequests = new List<SnapshotRequest>();
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: true))
            {
                unusedSnapshotRequests = uow.SnapshotRequests.GetUnusedSnapshotRequests(hostId, snapshotStaleHours, snapshotStaleSnapshotNotTakenMinutes);
            }
            return unusedSnapshotRequests;
        }

        public void AddJobInterest(string snapshotRequestId, string jobId)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                /*
                 * Delete any which are stale as senarios exist where a job is cancelled or some other scenario occurs
                 * whereby the interest for a snapshot request is still registered to another job
                 * 
                 * Scenario:
                 * If the VSS server service crashes whilst a job is in progress the snapshot request is registered.
                 * To be sure the Job ID provided is truly being used and we are not inheriting a scenario such as the one
                 * just described, backup agent registers it's use first which also handles removing any stale jobs.
                 * 
                 * This is not really a fringe scenario - example being a manual stop of the VSS server service during active jobs.
                 */

                uow.SnapshotRequests.RemoveJob(jobId);
                // Runs after RemoveJob so the job ends up tied only to this request, and both
                // changes are committed together by the SaveChanges below.
                uow.SnapshotRequests.AddJob(snapshotRequestId, jobId);
                uow.SaveChanges();
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Job {jobId} tagged to Snapshot request ID {snapshotRequestId}.");
            }
        }

        /// <summary>
        /// Unregisters a job from every request it is tied to and logs which requests those were.
        /// </summary>
        public void RemoveJobInterest(string jobId)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                // Fetched before any removal so the trace below can still list the request IDs the
                // job was tied to.
                var jobs = uow.SnapshotRequests.GetSnapshotRequestsByJobId(jobId);
                foreach (var job in jobs)
                {
                    uow.SnapshotRequests.RemoveJob(jobId);
                }
                // SaveChanges runs even when the job had no requests; in that case the trace lists
                // no IDs.
                uow.SaveChanges();
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Job {jobId} was untagged from Snapshot request IDs {string.Join(",", jobs.Select(x => x.SnapshotRequestId))}.");
            }
        }

        public void RemoveJobInterestForHosts(List<string> hostIds)
        {
            // A null or empty list skips the work entirely: no unit of work is opened and no trace
            // is written.
            if (hostIds != null && hostIds.Any())
            {
                using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
                {
                    uow.SnapshotRequests.RemoveJobInterestForHosts(hostIds);
                    uow.SaveChanges();
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Job interest for Host IDs {string.Join(",", hostIds)} removed.");
                }
            }
        }

        /// <summary>
        /// Same guard as above; snapshotStaleJobMinutes is passed through, and the repository
        /// decides what counts as stale.
        /// </summary>
        public void RemoveStaleJobInterestForHosts(List<string> hostIds, int snapshotStaleJobMinutes)
        {
            if(hostIds != null && hostIds.Any())
            {
                using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
                {
                    uow.SnapshotRequests.RemoveStaleJobInterestsForHosts(hostIds, snapshotStaleJobMinutes);
                    uow.SaveChanges();
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Stale Job interests for Host IDs {string.Join(",", hostIds)} removed.");
                }
            }
        }

        /// <summary>
        /// Clears job rows whose snapshot request no longer exists, e.g. left behind after a
        /// request was deleted.
        /// </summary>
        public void RemoveStaleJobInterestWithInvalidSnapshotReferences()
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                var jobs = uow.SnapshotRequests.GetJobs();
                foreach(var job in jobs)
                {
                    // Each existence check runs in the same writable unit of work as the removals,
                    // before any of them is saved.
                    if(!uow.SnapshotRequests.Exists(job.SnaphsotRequestId))
                    {
                        uow.SnapshotRequests.RemoveJob(job.JobId);
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Stale Job ID: {job.JobId} with Invalid Snapshot Reference to Snapshot Request ID: {job.SnaphsotRequestId} removed");
                    }
                }
                
                // A single SaveChanges commits every removal made in the loop; the summary trace
                // is written whether or not any rows were removed.
                uow.SaveChanges();
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Stale Job interests with Invalid Snapshot References deleted.");
            }
        }

        /// <summary>
        /// Guarded like the other host-list methods; heartbeatOlderThanMinutes is passed to the
        /// repository as the age limit.
        /// </summary>
        public void RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes)
        {
            if (hostIds != null && hostIds.Any())
            {
                using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
                {
                    uow.SnapshotRequests.RemoveVolumesNotUsingCbtForHosts(hostIds, heartbeatOlderThanMinutes);
                    uow.SaveChanges();
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Volumes not using CBT for Host IDs {string.Join(",", hostIds)} removed.");
                }
            }
        }

        /// <summary>
        /// Delete any volumes not using CBT
        /// </summary>
        /// <param name="snapshotRequestId"></param>
        /// <param name="snapshotId"></param>
        public void SetCbtReady(string snapshotRequestId, string snapshotId)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                // Removes from the given request the volume whose snapshot ID matches, then
                // commits.
                uow.SnapshotRequests.RemoveVolumeBySnapshotId(snapshotRequestId, snapshotId);
                uow.SaveChanges();
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Request ID {snapshotRequestId}, Snapshot ID {snapshotId} volume removed");
            }
        }

        /// <summary>
        /// Adds a new request record and commits it in one unit of work.
        /// </summary>
        public void InsertSnapshotRequest(SnapshotRequest snapshotRequest)
        {
            using (var uow = this.vssRepo.GetVssUow(readonlyMode: false))
            {
                uow.SnapshotRequests.Insert(snapshotRequest);
                uow.SaveChanges();
                // Reads SnapshotRequestId after SaveChanges, so the logged ID is the one the
                // record holds once it is saved.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Request ID {snapshotRequest.SnapshotRequestId} inserted");
            }
        }
    }
}
