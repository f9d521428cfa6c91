using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Providers.Activity
{
    public partial class ActivityProcessor
    {
        /// <summary>
        /// One pass: reads the job manager's progress, broadcasts what changed since the state
        /// last broadcast (kept in the activity state cache), keeps the rest alive at the managing
        /// agent and resends what the agent no longer knows. After a failed broadcast the next
        /// pass replaces the agent's whole list.
        /// </summary>
        private void ProcessActivity()
        {
            try
            {
                HashSet<string> hiddenJobIds = new HashSet<string>(
                    jobManager.GetPendingJobList().Where(x => x?.ID != null && !CanShowPendingJobActivity(x)).Select(x => x.ID),
                    StringComparer.OrdinalIgnoreCase);
                List<ProgressContainer> currentActivity = jobManager.GetProgress()
                    .Where(x => x?.Job?.ID != null && !hiddenJobIds.Contains(x.Job.ID))
                    .ToList();

                using (var dbContext = databaseProvider.DbContext)
                {
                    using (var activityStateUow = dbContext.Object.CreateUnitOfWork(false))
                    {
                        if (broadcastFailed)
                        {
                            if (activityBroadcast.BroadcastReplace(currentActivity))
                            {
                                activityStateUow.ActivityState.Delete(activityStateUow.ActivityState.Get());
                                activityStateUow.ActivityState.Upsert(currentActivity);
                                broadcastFailed = false;
                            }
                            return;
                        }

                        bool succeeded = true;
                        Dictionary<ProgressContainer, ActivityTarget> changedActivities = HandleActivityChecks(currentActivity, activityStateUow.ActivityState.Get());

                        List<ProgressContainer> updated = changedActivities.Where(x => x.Value == ActivityTarget.Update).Select(x => x.Key).ToList();
                        if (updated.Any())
                        {
                            if (activityBroadcast.BroadcastUpdate(updated))
                            {
                                activityStateUow.ActivityState.Upsert(updated);
                            }
                            else
                            {
                                succeeded = false;
                            }
                        }

                        List<ProgressContainer> removed = changedActivities.Where(x => x.Value == ActivityTarget.Remove).Select(x => x.Key).ToList();
                        if (removed.Any())
                        {
                            if (activityBroadcast.BroadcastRemove(removed))
                            {
                                activityStateUow.ActivityState.Delete(removed);
                            }
                            else
                            {
                                succeeded = false;
                            }
                        }

                        List<string> jobIdsToKeepAlive = FilterActivityToKeepAlive(currentActivity.Select(x => x.Job.ID).ToList(), currentActivity);
                        if (jobIdsToKeepAlive.Any())
                        {
                            List<string> missingJobIds;
                            if (activityBroadcast.BroadcastKeepAlive(jobIdsToKeepAlive, out missingJobIds))
                            {
                                List<ProgressContainer> missing = currentActivity
                                    .Where(x => missingJobIds != null && missingJobIds.Contains(x.Job.ID, StringComparer.OrdinalIgnoreCase))
                                    .ToList();
                                if (missing.Any() && !activityBroadcast.BroadcastUpdate(missing))
                                {
                                    succeeded = false;
                                }
                            }
                            else
                            {
                                succeeded = false;
                            }
                        }

                        broadcastFailed = !succeeded;
                    }
                }
            }
            catch (Exception ex)
            {
                broadcastFailed = true;
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), ex);
            }
        }
    }
}
