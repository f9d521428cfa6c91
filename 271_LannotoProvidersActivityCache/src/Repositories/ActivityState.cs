/*
 * Repository over the shared job dictionary, with each entry keyed by its container's Job.ID.
 * Every read and write runs under one static lock, so all instances are serialized. Upsert and
 * KeepAlive refresh an entry's LastModified. ClearStaleActivityState removes and returns the
 * entries whose LastModified plus ActivityCache.TimeToLive, taken as milliseconds, lies in the
 * past.
 */
using Lannoto.Contracts.Data.Activity;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Activity.Cache.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using ActivityConstants = Lannoto.Constants.Activity;

namespace Lannoto.Providers.Activity.Cache.Repositories
{
    public class ActivityState : IActivityState
    {
        private readonly IActivityStateDatabase activityStateDatabase;
        /// <summary>
        /// Static, so instances that wrap different databases still share this one lock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public ActivityState(IActivityStateDatabase activityStateDatabase)
        {
            if (activityStateDatabase == null) throw new ArgumentNullException(nameof(activityStateDatabase));

            this.activityStateDatabase = activityStateDatabase;
        }

        public List<ProgressContainer> Get()
        {
            lock (SyncRoot)
            {
                // ToList builds a new list inside the lock, so callers can iterate it later. The
                // containers in it are the same objects that the cache holds.
                return activityStateDatabase.ActivityState.Values
                    .Select(x => x.ProgressContainer)
                    .OrderBy(x => x.Job.EnqueueTime)
                    .ToList();
            }
        }

        public ProgressContainer Get(string jobId)
        {
            lock (SyncRoot)
            {
                // An unknown ID returns null instead of throwing KeyNotFoundException.
                if (activityStateDatabase.ActivityState.ContainsKey(jobId))
                {
                    return activityStateDatabase.ActivityState[jobId].ProgressContainer;
                }

                return null;
            }
        }

        public void Upsert(ProgressContainer progressContainer)
        {
            lock (SyncRoot)
            {
                // An existing entry keeps its TimeToLive, gets a new timestamp, and has its
                // container replaced.
                if (activityStateDatabase.ActivityState.ContainsKey(progressContainer.Job.ID))
                {
                    activityStateDatabase.ActivityState[progressContainer.Job.ID].LastModified = DateTime.UtcNow;
                    activityStateDatabase.ActivityState[progressContainer.Job.ID].ProgressContainer = progressContainer;
                    return;
                }

                var activityInfo = new ActivityInfo
                {
                    LastModified = DateTime.UtcNow,
                    TimeToLive = ActivityConstants.ActivityCache.TimeToLive,
                    ProgressContainer = progressContainer
                };

                activityStateDatabase.ActivityState.Add(progressContainer.Job.ID, activityInfo);
            }
        }

        /// <summary>
        /// Each item takes the lock separately, so other threads can act between items.
        /// </summary>
        public void Upsert(List<ProgressContainer> progressContainers)
        {
            foreach (var progressContainer in progressContainers)
            {
                Upsert(progressContainer);
            }
        }

        /// <summary>
        /// Looks the entry up by Job.ID. An ID that is not in the cache is ignored.
        /// </summary>
        public void Delete(ProgressContainer progressContainer)
        {
            lock (SyncRoot)
            {
                if (activityStateDatabase.ActivityState.ContainsKey(progressContainer.Job.ID))
                {
                    activityStateDatabase.ActivityState.Remove(progressContainer.Job.ID);
                }
            }
        }

        public void Delete(string jobId)
        {
            lock (SyncRoot)
            {
                if (activityStateDatabase.ActivityState.ContainsKey(jobId))
                {
                    activityStateDatabase.ActivityState.Remove(jobId);
                }
            }
        }

        public void Delete(List<ProgressContainer> progressContainers)
        {
            foreach (var progressContainer in progressContainers)
            {
                Delete(progressContainer);
            }
        }

        /// <summary>
        /// Refreshes known IDs under a single lock and skips unknown IDs without reporting them.
        /// </summary>
        public void KeepAlive(List<string> jobIds)
        {
            lock (SyncRoot)
            {
                foreach (var jobId in jobIds)
                {
                    if (activityStateDatabase.ActivityState.ContainsKey(jobId))
                    {
                        activityStateDatabase.ActivityState[jobId].LastModified = DateTime.UtcNow;
                    }
                }
            }
        }

        public void KeepAlive(List<string> jobIds, out List<string> missingJobIds)
        {
            lock (SyncRoot)
            {
                // A new list is built on every call and stays empty when every ID is found. A
                // missing ID that appears twice in the input is added twice.
                missingJobIds = new List<string>();
                foreach (var jobId in jobIds)
                {
                    if (activityStateDatabase.ActivityState.ContainsKey(jobId))
                    {
                        activityStateDatabase.ActivityState[jobId].LastModified = DateTime.UtcNow;
                    }
                    else
                    {
                        missingJobIds.Add(jobId);
                    }
                }
            }
        }

        public List<ProgressContainer> ClearStaleActivityState()
        {
            lock (SyncRoot)
            {
                // Collects the stale entries first, because removing entries from a Dictionary
                // while enumerating it throws InvalidOperationException.
                var stale = new List<ProgressContainer>();
                foreach (var activityInfoKvp in activityStateDatabase.ActivityState)
                {
                    // For example, with LastModified at 10:00:00.000 and TimeToLive at 30000, the
                    // entry becomes stale once UtcNow passes 10:00:30.000.
                    if (activityInfoKvp.Value.LastModified.AddMilliseconds(ActivityConstants.ActivityCache.TimeToLive) < DateTime.UtcNow)
                    {
                        stale.Add(activityInfoKvp.Value.ProgressContainer);
                    }
                }

                foreach (var progressContainer in stale)
                {
                    if (activityStateDatabase.ActivityState.ContainsKey(progressContainer.Job.ID))
                    {
                        activityStateDatabase.ActivityState.Remove(progressContainer.Job.ID);
                    }
                }

                // Returns the removed containers so the caller can act on the jobs that expired.
                return stale;
            }
        }
    }
}
