/*
 * Runs a background loop that calls ProcessActivity every five seconds until it is cancelled,
 * alongside static helpers that compare job progress and filter keep-alive job IDs. Start creates
 * the CancellationTokenSource and the task, and Stop later cancels, waits on and disposes them, so
 * Start must be called before Stop. HandleActivityChecks matches current and stored progress
 * containers by job ID, ignoring case, and classifies each one as added, removed or updated. For
 * updated containers, DetectProgressChanges decides whether the change is worth sending.
 * FilterActivityToKeepAlive narrows a list of job IDs to those that have started, or that are
 * pending but not queued behind an already started job of the same kind on the same target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.Activity;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using OperationControllerStatus = Lannoto.Contracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Providers.Activity
{
    [SuppressMessage("ReSharper", "UsageOfDefaultStructEquality")]
    [SuppressMessage("ReSharper", "ConvertIfStatementToNullCoalescingAssignment")]
    public partial class ActivityProcessor : IActivityProcessor
    {
        private readonly IActivityBroadcast activityBroadcast;
        private readonly IJobManager jobManager;
        private readonly IDatabaseProvider<IActivityStateUow> databaseProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// The loop task created by Start; Stop waits on it and then disposes it.
        /// </summary>
        private Task activityTask;
        /// <summary>
        /// Shared by the loop and Stop: Stop cancels it, and the loop checks it after each sleep
        /// and at the end of each pass.
        /// </summary>
        private CancellationTokenSource source;
        private bool broadcastFailed;

        public ActivityProcessor(IActivityBroadcast activityBroadcast, IJobManager jobManager, IDatabaseProvider<IActivityStateUow> databaseProvider, ILogProvider logProvider)
        {
            if (activityBroadcast == null)
            {
                throw new ArgumentNullException(nameof(activityBroadcast));
            }
            if (jobManager == null)
            {
                throw new ArgumentNullException(nameof(jobManager));
            }
            if (databaseProvider == null)
            {
                throw new ArgumentNullException(nameof(databaseProvider));
            }
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            this.activityBroadcast = activityBroadcast;
            this.jobManager = jobManager;
            this.databaseProvider = databaseProvider;
            this.logProvider = logProvider;
        }

        /// <inheritdoc />
        public void Start()
        {
            try
            {
                // Created before the task is scheduled, so the loop's first cancellation check has
                // a source to read.
                source = new CancellationTokenSource();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), "Activity Processor Started");

                // Passing the token to Task.Run only prevents the task from starting if
                // cancellation is already requested; once running, the loop sees cancellation only
                // through its own explicit checks.
                activityTask = Task.Run(() =>
                {
                    do
                    {
                        // The sleep is not cancellable, so Stop can block for up to five seconds
                        // plus one ProcessActivity pass before the loop exits.
                        Thread.Sleep(5000); // 5 seconds before running
                        // Rechecked after the sleep so that a Stop issued during the sleep skips
                        // the pass instead of running one more.
                        if (!source.Token.IsCancellationRequested)
                        {
                            ProcessActivity();
                        }
                    } while (!source.Token.IsCancellationRequested);
                }, source.Token);
            }
            catch (Exception ex)
            {
                // If setup fails, the exception is only traced, and no loop runs.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), ex);
            }
        }

        /// <inheritdoc />
        public void Stop()
        {
            try
            {
                // Cancel comes first so the loop exits at its next check; the Wait below then
                // blocks until it does.
                source.Cancel();

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), "Activity Processor Stopped");

                // If Wait throws, the catch traces the exception and Dispose is skipped.
                activityTask?.Wait();
                activityTask?.Dispose();
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodInfo.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// Compares a container's current progress with the stored state for the same job and
        /// returns Update or Skip, never Remove. A difference in any listed status field forces
        /// Update. Otherwise only a forward move in whole-number percent counts, and any exception,
        /// such as a null Progress, yields Skip.
        /// </summary>
        private static ActivityTarget DetectProgressChanges(ProgressContainer currentProgressContainer, ProgressContainer latestProgressContainer)
        {
            try
            {
                // Current is not in this list, so a change in Current alone is judged only by the
                // percent check below.
                if (currentProgressContainer.Progress.CurrentOperationCode != latestProgressContainer.Progress.CurrentOperationCode ||
                    currentProgressContainer.Progress.CurrentSubOperationCode != latestProgressContainer.Progress.CurrentSubOperationCode ||
                    currentProgressContainer.Progress.AllowAbort != latestProgressContainer.Progress.AllowAbort ||
                    currentProgressContainer.Progress.AllowPause != latestProgressContainer.Progress.AllowPause ||
                    currentProgressContainer.Progress.CurrentlyPaused != latestProgressContainer.Progress.CurrentlyPaused ||
                    currentProgressContainer.Progress.ShowMarquee != latestProgressContainer.Progress.ShowMarquee ||
                    currentProgressContainer.Progress.CurrentStep != latestProgressContainer.Progress.CurrentStep ||
                    currentProgressContainer.Progress.TotalSteps != latestProgressContainer.Progress.TotalSteps ||
                    currentProgressContainer.Progress.CurrentFilePath != latestProgressContainer.Progress.CurrentFilePath ||
                    currentProgressContainer.Progress.Total != latestProgressContainer.Progress.Total ||
                    currentProgressContainer.Progress.FileTotal != latestProgressContainer.Progress.FileTotal ||
                    currentProgressContainer.Progress.FileCurrent != latestProgressContainer.Progress.FileCurrent ||
                    currentProgressContainer.Progress.Visible != latestProgressContainer.Progress.Visible)
                {
                    return ActivityTarget.Update;
                }

                // Reached only when every listed field, Total included, is equal; a zero or
                // negative Total would leave the percent undefined, so such entries are skipped.
                if (currentProgressContainer.Progress.Total <= 0 || latestProgressContainer.Progress.Total <= 0)
                {
                    return ActivityTarget.Skip;
                }

                // The percent is truncated toward zero: Current 45 of Total 200 gives 22.5, which
                // becomes 22. Against a stored 40 of 200 (20), the difference of 2 is positive and
                // gives Update, whereas 201 of 1000 against 200 of 1000 compares 20 with 20 and
                // gives Skip.
                int currentProgressPercent = (int)(((double)currentProgressContainer.Progress.Current / (double)currentProgressContainer.Progress.Total) * 100);
                int latestProgressPercent = (int)(((double)latestProgressContainer.Progress.Current / (double)latestProgressContainer.Progress.Total) * 100);

                // Only a rise counts; an equal or lower percent gives Skip.
                return (currentProgressPercent - latestProgressPercent > 0 ? ActivityTarget.Update : ActivityTarget.Skip);
            }
            catch
            {
                return ActivityTarget.Skip;
            }
        }

        /// <summary>
        /// Builds one entry per changed container: current containers with no stored match map to
        /// Update, stored containers with no current match map to Remove, and containers present in
        /// both get the verdict from DetectProgressChanges.
        /// </summary>
        private static Dictionary<ProgressContainer, ActivityTarget> HandleActivityChecks(List<ProgressContainer> currentActivity, List<ProgressContainer> latestActivityState)
        {
            Dictionary<ProgressContainer, ActivityTarget> changedActivities = new Dictionary<ProgressContainer, ActivityTarget>();

            // Gets the added activities
            IEnumerable<ProgressContainer> addedActivities = currentActivity.Where(x => !latestActivityState.Any(y => x.Job.ID.Equals(y.Job.ID, StringComparison.OrdinalIgnoreCase)));

            // Gets the updated activities
            IEnumerable<ProgressContainer> updatedActivities = currentActivity.Where(x => latestActivityState.Any(y => x.Job.ID.Equals(y.Job.ID, StringComparison.OrdinalIgnoreCase)));

            // Gets the removed activities
            IEnumerable<ProgressContainer> removedActivities = latestActivityState
                .Where(x => !currentActivity.Any(y => x.Job.ID.Equals(y.Job.ID, StringComparison.OrdinalIgnoreCase)));

            // The three queries are lazy and are evaluated as each loop runs. The null-ID and
            // existing-key checks keep Add from throwing, and because added, removed and updated
            // containers are processed in that order, the first classification of a container
            // wins.
            foreach (ProgressContainer activity in addedActivities)
            {
                // Check activity
                if (activity?.Job?.ID != null && !changedActivities.ContainsKey(activity))
                {
                    changedActivities.Add(activity, ActivityTarget.Update);
                }
            }

            foreach (ProgressContainer activity in removedActivities)
            {
                // Check activity
                if (activity?.Job?.ID != null && !changedActivities.ContainsKey(activity))
                {
                    changedActivities.Add(activity, ActivityTarget.Remove);
                }
            }

            foreach (ProgressContainer activity in updatedActivities)
            {
                // Check activity
                if (activity?.Job?.ID != null && !changedActivities.ContainsKey(activity))
                {
                    // SingleOrDefault needs stored job IDs to be unique, ignoring case; a
                    // duplicate makes it throw, and this method does not catch that.
                    ProgressContainer latestActivity = latestActivityState.SingleOrDefault(x => x.Job.ID.Equals(activity.Job.ID, StringComparison.OrdinalIgnoreCase));
                    if (latestActivity != null)
                    {
                        changedActivities.Add(activity, DetectProgressChanges(activity, latestActivity));
                    }
                }
            }

            return changedActivities;
        }

        private bool CanShowPendingJobActivity(Job job)
        {
            // show if it's not: a startup job, a currently unexecutable job or a union of a hypervisor and cluster job
            return job.TriggerType != TriggerType.OnStartup &&
                   job.JobType.OperationType != JobOperationType.JobUnexecutable &&
                   !(job.JobType.OperationType == JobOperationType.UnionHypervisorAndCluster && job.TriggerType == TriggerType.Queuing);
        }

        /// <summary>
        /// Returns the subset of the requested IDs to keep alive. Null IDs and IDs absent from
        /// completeActivityList are dropped, and started jobs are kept. A pending job is kept when
        /// every job in its group (same operation and sub-operation type, VM and cluster) is
        /// pending, or when it was enqueued at or after the earliest-enqueued started job in that
        /// group.
        /// </summary>
        private static List<string> FilterActivityToKeepAlive(List<string> jobIdsToKeepAlive, List<ProgressContainer> completeActivityList)
        {
            // Filters activity keep alive to all jobs with the same type on the same target (VM / Cluster)

            try
            {
                List<string> filteredActivityList = new List<string>();
                foreach (string jobId in jobIdsToKeepAlive)
                {
                    if (jobId is null) { continue; }

                    // Matches ignoring case; a duplicate ID makes SingleOrDefault throw, which
                    // sends the method to its catch.
                    ProgressContainer targetActivity = completeActivityList.SingleOrDefault(x => x.Job.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));

                    if (targetActivity == null)
                    {
                        continue;
                    }

                    // Any status other than Pending counts as started.
                    if (targetActivity.Status != OperationControllerStatus.Pending)
                    {
                        // Already started
                        filteredActivityList.Add(jobId);
                    }
                    else
                    {
                        // Gets the procedure actions that match the same job type and match the target VM or Cluster
                        IEnumerable<ProgressContainer> targetQueuedActions = completeActivityList
                            .Where(x => x.Job?.ID != null &&
                                        x.Job.JobOperationType == targetActivity.Job.JobOperationType &&
                                        x.Job.JobSubOperationType == targetActivity.Job.JobSubOperationType &&
                                        string.Equals(x.Job.VirtualMachineSystemId, targetActivity.Job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(x.Job.ClusterId, targetActivity.Job.ClusterId, StringComparison.OrdinalIgnoreCase));

                        // The group always includes targetActivity itself, because its own fields
                        // match. If any member is not pending, the First call below is guaranteed
                        // a match.
                        if (targetQueuedActions.All(x => x.Status == OperationControllerStatus.Pending))
                        {
                            // All Pending
                            filteredActivityList.Add(jobId);
                        }
                        else
                        {
                            // Find the first started procedure and match against the enqueue time. The target
                            // is kept alive only if it has been enqueued at or after that time
                            ProgressContainer firstStartedProcedure = targetQueuedActions.OrderBy(x => x.Job.EnqueueTime).First(x => x.Status != OperationControllerStatus.Pending);
                            // Example: in a group where job A, enqueued at time 2, has started,
                            // pending job B enqueued at 3 is kept because 3 >= 2, while pending
                            // job C enqueued at 1 is dropped because 1 < 2.
                            if (targetActivity.Job.EnqueueTime >= firstStartedProcedure.Job.EnqueueTime)
                            {
                                filteredActivityList.Add(jobId);
                            }
                        }
                    }
                }

                return filteredActivityList;
            }
            catch
            {
                // Falling back to the unfiltered input keeps every requested job alive rather than
                // dropping any.
                return jobIdsToKeepAlive;
            }
        }
    }
}
