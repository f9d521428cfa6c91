/*
 * Keeps the service's authentication token and runs its two timer-driven background jobs.
 * SetupAuthenticationToken loads or creates a token on disk and caches it, and VerifySessionToken
 * compares a caller's session token with that cached value. On each polling tick,
 * PollingTimerElapsedEvent either retires job groups whose last poll is over 300 seconds old or,
 * after a clock jump, resets every poll time. On each queue tick, HandleQueue takes the first
 * queued job group whose machine ids are not busy in a running controller and starts it. The
 * handlers share the controllers, lastPollTimestamps and jobGroupsRemoteQueue collections and lock
 * each one before using it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Timers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.SubAgent.Interface;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.SubAgent.ServiceImplementation
{
    public partial class SubAgentService : ISubAgentService, ISubAgentConnectionManagement, ISubAgentControllerOperations, ISubAgentSnapshotOperations, ISubAgentHostEnvironmentOperations, ISubAgentRestoreOperations, ISubAgentItemLevelRestore, ISubAgentExchangeItemLevelRestore, ISubAgentMaintenance, ISubAgentErrorReport
    {
        #region Security
        /// <summary>
        /// Loads the token from disk, or creates and saves a new GUID token when none is stored,
        /// and then caches it in cachedToken for VerifySessionToken. Returns true once a token is
        /// cached. Returns false if reading or saving throws, and that exception is only logged.
        /// </summary>
        private bool SetupAuthenticationToken()
        {
            var success = false;

            try
            {
                var token = providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk();
                Log(MethodBase.GetCurrentMethod().Name,
                    "Authentication Token read from disk");

                // A null or empty result counts as no stored token, so a fresh 36-character GUID
                // string is generated and saved instead of the call failing.
                if (string.IsNullOrEmpty(token))
                {
                    var nextToken = Guid.NewGuid().ToString();
                    providerFactory.WindowsConnectionProvider.SaveAuthenticationTokenToDisk(nextToken);

                    Log(MethodBase.GetCurrentMethod().Name,
                        "Saved new Authentication Token");

                    token = nextToken;
                }

                if (!string.IsNullOrEmpty(token))
                {
                    cachedToken = token;
                    success = true;

                    Log(MethodBase.GetCurrentMethod().Name,
                        "Set Cached Token");
                }

                return success;
            }
            catch (Exception ex)
            {
                Log(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    string.Format("Failed to setup authentication token"), ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false when either the cached or the supplied token is null or empty, so an unset
        /// cache never matches. Otherwise every difference is folded into one integer instead of
        /// returning at the first mismatch. The length XOR is nonzero when the lengths differ. Each
        /// character of the expected token is XORed with the session character at i modulo the
        /// session length, which keeps the index in range for a shorter input. Example: expected
        /// "abc" against "abd" gives 0 from the lengths, then 'c' XOR 'd' = 7, so the result is
        /// false.
        /// </summary>
        private bool VerifySessionToken(string sessionToken)
        {
            var expected = cachedToken;
            if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(sessionToken))
            {
                return false;
            }

            var difference = expected.Length ^ sessionToken.Length;
            for (var i = 0; i < expected.Length; i++)
            {
                difference |= expected[i] ^ sessionToken[i % sessionToken.Length];
            }

            return difference == 0;
        }
        #endregion


        /// <summary>
        /// Uses the gap between consecutive timer signal times to tell a normal tick from a system
        /// clock change. Example: ticks at 10:00:00 and 10:01:00 are 60 seconds apart, so timeouts
        /// are checked. If the clock is set back an hour, the gap is about 3540 seconds in absolute
        /// value, so every poll time is reset to now instead. The signal time is stored at the end
        /// in both cases, so the next tick is measured from this one.
        /// </summary>
        private void PollingTimerElapsedEvent(object sender, ElapsedEventArgs args)
        {

            if (Math.Abs(args.SignalTime.Subtract(lastPollingTimerElapsedSignalTime).TotalSeconds) < 300)
            {
                HandleTimedOutJobs();
            }
            else
            {
                //The timer went off with a big difference because time has been changed.Changes back and forward (eg. changing timezone), moves and changes to clock (timezone changes)
                Log(MethodBase.GetCurrentMethod().Name,
                    "DST detected since the difference between this timer timestamp and the previous one is greater than 5 minutes");

                lock (lastPollTimestamps)
                {
                    // The keys are copied first because the loop writes to lastPollTimestamps
                    // while walking through them.
                    var polling = new List<string>(lastPollTimestamps.Keys);

                    foreach (var s in polling)
                    {
                        lastPollTimestamps[s] = DateTime.Now; // refer to next poll as last poll time to ensure no jobs are aborted

                        Log(MethodBase.GetCurrentMethod().Name,
                            string.Format("The date of the last poll timestamp of {0} has been updated with the current date",
                                lastPollTimestamps[s]));
                    }
                }
            }

            lastPollingTimerElapsedSignalTime = args.SignalTime;
        }

        /// <summary>
        /// Runs the queue check on each queue timer tick; HandleQueue catches and logs its own
        /// failures.
        /// </summary>
        private void QueueTimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            HandleQueue();
        }

        /// <summary>
        /// Finds job groups whose last poll is more than 300 seconds old and retires them. A
        /// controller that has Finished, or a key with no controller, is collected for removal. An
        /// unfinished controller that is not already aborting gets ControllerOnReadyEvent attached
        /// and AbortAll called, so its entries are removed when it reports ready. A controller that
        /// is already aborting is left alone. Entries with no timestamp value never time out. Any
        /// exception is logged and not rethrown.
        /// </summary>
        private void HandleTimedOutJobs()
        {
            try
            {
                // Ids are gathered here and removed after the loops, so lastPollTimestamps is not
                // changed while it is being enumerated.
                var timedOutJobs = new List<string>();
                lock (controllers)
                lock (lastPollTimestamps)
                {
                    foreach (var lastPollTimestamp in lastPollTimestamps)
                    {
                        if (lastPollTimestamp.Value.HasValue)
                        {
                            // Example: a last poll at 10:00:00 checked at 10:05:01 is 301 seconds
                            // old and times out. Checked at exactly 10:05:00 it does not, since
                            // the test is strictly greater than 300.
                            if (DateTime.Now.Subtract(lastPollTimestamp.Value.Value).TotalSeconds > 300)
                            {
                                lock (controllers)
                                {
                                    var controller =
                                        controllers.Where(c => c.Key.Equals(lastPollTimestamp.Key)).Select(c => c.Value).FirstOrDefault();
                                    if (controller != null)
                                    {
                                        if (controller.GetOperationStatus() == OperationControllerStatus.Finished)
                                        {
                                            timedOutJobs.Add(controller.JobGroup.ID);

                                            Log(MethodBase.GetCurrentMethod().Name,
                                                string.Format("Controller with JobGroupId: {0} Aborted due to timeout. Removing from lists immedietly as controller has been processed",
                                                    controller.JobGroup.ID)
                                            );
                                        }
                                        else if (!controller.IsAborting())
                                        {
                                            // Attaching the handler before AbortAll means the
                                            // ready event is handled even if it is raised while
                                            // the abort runs.
                                            controller.ReadyEvent += ControllerOnReadyEvent; //to ensure that we can still remove it off the list

                                            controller
                                                .AbortAll();

                                            Log(MethodBase.GetCurrentMethod().Name,
                                                string.Format("Controller with JobGroupId: {0} Aborted due to timeout. Ready event was raised since controller was not ready",
                                                    controller.JobGroup.ID)
                                            );
                                        }
                                    }
                                    else
                                    {
                                        Log(MethodBase.GetCurrentMethod().Name,
                                            string.Format("Controller with JobGroupId: {0} is null so there is nothing to abort",
                                                lastPollTimestamp.Key)
                                        );
                                        // An entry with no controller has nothing to abort, so its
                                        // key is removed directly.
                                        timedOutJobs.Add(lastPollTimestamp.Key);
                                    }
                                }
                            }
                        }
                    }
                }

                // Each collected id is removed from both controllers and lastPollTimestamps, and
                // each collection's lock is taken separately.
                lock (timedOutJobs)
                {
                    foreach (var job in timedOutJobs)
                    {
                        lock (controllers)
                        {
                            controllers.Remove(job);
                        }

                        Log(MethodBase.GetCurrentMethod().Name,
                            string.Format("Controller with JobGroupId: {0} removed from the list", job)
                        );


                        lock (lastPollTimestamps)
                        {
                            lastPollTimestamps.Remove(job);
                        }

                        Log(MethodBase.GetCurrentMethod().Name,
                            string.Format("Timestamp with JobGroupId: {0} removed from list", job)
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name,
                    "An exception occured while checking for timed out jobs", ex);
            }
        }


        /// <summary>
        /// Runs when a controller aborted by HandleTimedOutJobs reports ready. Removes that job
        /// group's timestamp and controller entries using the id from the event arguments.
        /// </summary>
        private void ControllerOnReadyEvent(object sender, JobGroupEventArgs jobGroupEventArgs)
        {
            Log(MethodBase.GetCurrentMethod().Name,
                "Controller Ready Event Raised");

            lock (lastPollTimestamps)
            {
                lastPollTimestamps.Remove(jobGroupEventArgs.JobGroup.ID);
            }

            Log(MethodBase.GetCurrentMethod().Name,
                string.Format("Timestamp of JobGroupId {0} removed from list", jobGroupEventArgs.JobGroup.ID));

            lock (controllers)
            {
                controllers.Remove(jobGroupEventArgs.JobGroup.ID);
            }

            Log(MethodBase.GetCurrentMethod().Name,
                string.Format("Controller of JobGroupId {0} removed from list", jobGroupEventArgs.JobGroup.ID));
        }

        /// <summary>
        /// Starts at most one queued job group per call. It goes ahead only when some controllers
        /// entry has a null value. It then asks GetNextAvailableJobGroup for the first group not
        /// blocked by running work and removes that group from the queue. If the group's poll
        /// timestamp is more than 300 seconds old, the group is dropped from lastPollTimestamps and
        /// controllers. Otherwise it is started when controllers has an entry for its id, and its
        /// timestamp is set to now.
        /// </summary>
        private void HandleQueue()
        {

            // Both locks are held for the whole call, so the locks that GetNextAvailableJobGroup
            // takes on the same objects re-enter on this thread.
            lock (controllers)
            {
                lock (jobGroupsRemoteQueue)
                {
                    try
                    {
                        // The test passes when at least one controllers entry holds null; entries
                        // that hold a controller do not count.
                        var anyOperationRunning = controllers.Any(controller => controller.Value == null);
                        if (anyOperationRunning)
                        {
                            Log(MethodBase.GetCurrentMethod().Name,
                                "No operations are currently being processed. Pending operation can start");

                            var nextJobGroup = GetNextAvailableJobGroup();
                            if (nextJobGroup != null)
                            {
                                // The group leaves the queue before the timeout check, so a
                                // timed-out group is discarded rather than put back.
                                jobGroupsRemoteQueue.Remove(nextJobGroup);
                                Log(MethodBase.GetCurrentMethod().Name,
                                    string.Format("JobGroupId: {0} has been dequeued", nextJobGroup.JobGroup.ID));

                                var timedOutJobId = string.Empty;
                                var jobTimedOut = false;

                                lock (lastPollTimestamps)
                                {
                                    foreach (var lastPollTimestamp in lastPollTimestamps)
                                    {
                                        if (lastPollTimestamp.Key.Equals(nextJobGroup.JobGroup.ID))
                                        {
                                            // A matching entry with no timestamp value ends the
                                            // search without treating the group as timed out.
                                            if (!lastPollTimestamp.Value.HasValue)
                                            {
                                                break;
                                            }

                                            if (DateTime.Now.Subtract(lastPollTimestamp.Value.Value).TotalSeconds >
                                                300)
                                            {
                                                Log(MethodBase.GetCurrentMethod().Name,
                                                    string.Format(
                                                        "Dequeued Controller with JobGroupId: {0} has timed out",
                                                        nextJobGroup.JobGroup.ID));
                                                timedOutJobId = nextJobGroup.JobGroup.ID;
                                                jobTimedOut = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (jobTimedOut)
                                {
                                    if (!string.IsNullOrEmpty(timedOutJobId))
                                    {
                                        lock (lastPollTimestamps)
                                        {
                                            lastPollTimestamps.Remove(timedOutJobId);
                                        }
                                        Log(MethodBase.GetCurrentMethod().Name,
                                            string.Format("Poll timestamp with JobGroupId: {0} has been removed from the list as it has timed out", timedOutJobId));

                                        // controllers is already locked for this whole method, so
                                        // it is changed here without another lock.
                                        controllers.Remove(timedOutJobId);
                                        Log(MethodBase.GetCurrentMethod().Name,
                                            string.Format("Controller with JobGroupId: {0} has been removed from the list as it has timed out", timedOutJobId));
                                    }
                                }
                                else
                                {
                                    foreach (var controller in controllers)
                                    {
                                        if (controller.Key.Equals(nextJobGroup.JobGroup.ID))
                                        {
                                            StartGroupOperationController(nextJobGroup);
                                            break;
                                        }
                                    }

                                    // Setting the timestamp to now makes the 300-second timeout in
                                    // HandleTimedOutJobs count from this dequeue rather than from
                                    // an earlier poll.
                                    lock (lastPollTimestamps)
                                    {
                                        foreach (var lastPollTimestamp in lastPollTimestamps)
                                        {
                                            if (lastPollTimestamp.Key.Equals(nextJobGroup.JobGroup.ID))
                                            {
                                                lastPollTimestamps[lastPollTimestamp.Key] = DateTime.Now;
                                                Log(MethodBase.GetCurrentMethod().Name,
                                                    string.Format(
                                                        "Timestamp with JobGroupId: {0} has been set with current timestamp",
                                                        lastPollTimestamps[lastPollTimestamp.Key]));
                                                // Breaking right after the write stops the loop from
                                                // going on through the collection it just changed.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            "An exception occured while handling the Queue", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first queued group, in queue order, where none of its jobs' machine ids has
        /// an unfinished status in a running controller. Returns null when the queue is empty or
        /// every group is blocked. It first builds a case-insensitive map from machine id to status
        /// over all non-null controllers. Example: a controller running a job on VM-A whose status
        /// is not Finished blocks a queued group containing vm-a, so a later group with only VM-B
        /// is returned.
        /// </summary>
        private JobGroupRemote GetNextAvailableJobGroup()
        {
            lock (jobGroupsRemoteQueue)
            {
                lock (controllers)
                {
                    if (jobGroupsRemoteQueue.Any())
                    {
                        // Statuses of the jobs that are currently being processed
                        var jobStatuses = new Dictionary<string /*jobs vmSystemId*/, OperationControllerStatus /*jobs status*/>(StringComparer.OrdinalIgnoreCase);

                        //fill job statuses
                        var runningOperations = controllers.Where(x => x.Value != null).ToList();
                        foreach (var controller in runningOperations)
                        {
                            SortedList<Job, OperationControllerStatus> jobListWithStatus = controller.Value.GetJobListWithStatus();
                            foreach (KeyValuePair<Job, OperationControllerStatus> job in jobListWithStatus)
                            {
                                // A machine id listed more than once keeps an unfinished status
                                // over a Finished one, so unfinished work still blocks it.
                                if (!jobStatuses.ContainsKey(job.Key.VirtualMachineSystemId) || jobStatuses[job.Key.VirtualMachineSystemId] == OperationControllerStatus.Finished)
                                {
                                    jobStatuses[job.Key.VirtualMachineSystemId] = job.Value;
                                }
                            }
                        }

                        // find first jobGroup that can be dequeued
                        foreach (var jobGroup in jobGroupsRemoteQueue)
                        {
                            var canDequeue = true;
                            lock (jobGroup.JobGroup.JobList)
                            {
                                foreach (var job in jobGroup.JobGroup.JobList)
                                {
                                    // A machine id absent from the map, or mapped to Finished,
                                    // does not block the group.
                                    if (jobStatuses.ContainsKey(job.VirtualMachineSystemId))
                                    {
                                        //stop trying to process this JobGroup because one of the jobs in the group is already processing
                                        var currentStatus = jobStatuses[job.VirtualMachineSystemId];
                                        if (currentStatus != OperationControllerStatus.Finished)
                                        {
                                            Log(MethodBase.GetCurrentMethod().Name,
                                            string.Format(
                                            "JobGroup: {0} cannot be dequeued since VmSystemId: {1} has not yet been processed",
                                            jobGroup.JobGroup.ID, job.VirtualMachineSystemId));
                                            canDequeue = false;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (canDequeue)
                            {
                                Log(MethodBase.GetCurrentMethod().Name,
                                    string.Format("JobGroupId: {0} has been can be dequeued", jobGroup.JobGroup.ID));
                                return jobGroup;
                            }
                        }
                    }

                    Log(MethodBase.GetCurrentMethod().Name, "No JobGroup has been found");
                    return null; // Nothing found
                }
            }
        }

        /// <summary>
        /// Writes a trace entry labelled with the runtime type name and the given method name, and
        /// passes the exception along when one is supplied.
        /// </summary>
        private void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            }
        }
    }
}
