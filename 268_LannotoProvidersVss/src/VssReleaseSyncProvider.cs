/*
 * Tracks, per snapshot id, which job ids are still pending and reports when a snapshot's last job
 * finishes. AddJobs registers job ids under a snapshot as unfinished, and JobsCompleted later
 * flags them done. Once every job of a snapshot is flagged, JobsCompleted removes that snapshot
 * and sets canRelease. Both methods lock the shared snapshotJobs dictionary, and a job must be
 * added before its completion is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;

namespace Lannoto.Providers.Vss
{
    public class VssReleaseSyncProvider : IVssReleaseSyncProvider
    {
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Maps a snapshot id to its jobs, where each tuple holds a job id and whether it has
        /// completed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Contracts.Data.DataStructures.LannotoTuple<string, bool>>> snapshotJobs =
            new Dictionary<System.String, List<LannotoTuple<string, bool>>>();

        public VssReleaseSyncProvider(ILogProvider logProvider)
        {
            // A null logger is replaced, so later Trace calls need no null checks.
            this.logProvider = logProvider ?? new Contracts.Interfaces.Logging.BlankLogProvider();
        }

        public void AddJobs(string snapshotId, List<string> jobIds)
        {
            using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Add Jobs"))
            {
                lock (snapshotJobs)
                {
                    List<LannotoTuple<string, bool>> jobs;

                    // Repeated calls with the same snapshot id append to the existing list, and
                    // duplicate job ids are kept.
                    if (!snapshotJobs.TryGetValue(snapshotId, out jobs))
                    {
                        jobs = new List<LannotoTuple<string, bool>>();

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Adding SnapshotID: " + snapshotId);

                        snapshotJobs.Add(snapshotId, jobs);
                    }

                    foreach (var jobId in jobIds)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Adding Job: " + jobId);
                        jobs.Add(new LannotoTuple<string, bool>(jobId, false));
                    }
                }
            }
        }

        public bool JobsCompleted(List<string> jobIds, out bool canRelease)
        {
            canRelease = false;
            bool succeeded;

            try
            {
                foreach (var jobId in jobIds)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Marking job as complete: " + jobId);

                    // The lock is taken once per job, so other threads may run between the jobs of
                    // one call.
                    lock (snapshotJobs)
                    {
                        // Single throws if no snapshot, or more than one, holds this job id; the
                        // catch turns that into false, and jobs earlier in the list stay marked.
                        var snapshot =
                            snapshotJobs.Single(x => x.Value.Exists(list => list.Item1.Equals(jobId)));

                        // Marks every entry for this job id in the snapshot's list, including any
                        // registered twice.
                        foreach (var entry in snapshot.Value.Where(job => job.Item1.Equals(jobId)))
                        {
                            entry.Item2 = true;
                        }

                        // Example: snapshot S holds A and B. Completing A leaves B false, so S
                        // stays. Completing B makes both true, so S is removed and canRelease
                        // becomes true.
                        if (snapshot.Value.All(jobs => jobs.Item2))
                        {
                            snapshotJobs.Remove(snapshot.Key);

                            logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                                "Job marked as complete: " + jobId + " no more pending jobs");

                            canRelease = true;
                        }

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            "Job marked as complete: " + jobId + " still pending jobs");
                    }
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                    "Job marked as complete: Call successful");

                succeeded = true;
            }
            catch (Exception e)
            {
                // Any exception ends the loop, so the remaining job ids are not processed.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Job Completed Failure", e);
                succeeded = false;
            }

            return succeeded;
        }
    }
}
