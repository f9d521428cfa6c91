/*
 * Each public method here checks the session token, finds the controller registered for a job
 * group id in the shared controllers collection, and then asks it about abort state or tells it to
 * abort, pause, resume, report progress or be dropped. Every method returns a response built by
 * Mappers.Response.Map: Error when the token check fails, Faliure when no controller matches or an
 * exception is caught and logged, and Success otherwise. Removing a group also clears its entry in
 * lastPollTimestamps. Progress reporting falls back to jobGroupsRemoteQueue for groups that have
 * no controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.ServiceImplementation
{
    public partial class SubAgentService
    {
        public SubAgentServiceReturn IsGroupOperationAborting(string sessionToken, string jobGroupId, out bool aborting)
        {
            // Assigned before the try so the out value is defined on every exit, and callers see
            // false on Error and Faliure results as well as when the controller is not aborting.
            aborting = false;
            try
            {
                if (!VerifySessionToken(sessionToken)) { return Mappers.Response.Map(SubAgentServiceReturnResult.Error, new Exception("ALTERR_SUBAGENTSERVICE_193"), null); }

                IGroupOperationController groupOperationController;

                // The lock only covers the lookup, which lets it run in turn with other code that
                // locks controllers, such as RemoveGroupOperation. The controller found is used
                // after the lock is released.
                lock (controllers)
                {
                    // A linear scan over the key/value pairs; FirstOrDefault yields null when no
                    // key equals jobGroupId, which the next check turns into a Faliure result.
                    groupOperationController = controllers.Where(controller => controller.Key.Equals(jobGroupId)).Select(controller => controller.Value).FirstOrDefault();
                }

                if (groupOperationController == null) { return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_194"), null); }

                // Only the controller's flag is read here; this method changes no state.
                aborting = groupOperationController.IsAborting();

                return Mappers.Response.Map(SubAgentServiceReturnResult.Success, null, null); ;
            }
            catch (Exception ex)
            {
                // The current method's name tags the log entry. The caught exception is then
                // wrapped as the inner exception of a coded error, so the caller gets the code and
                // the cause.
                Log(MethodInfo.GetCurrentMethod().Name, @"An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_195", ex), null);
            }
        }

        public SubAgentServiceReturn AbortGroupCurrent(string sessionToken, string jobGroupId)
        {
            try
            {

                if (!VerifySessionToken(sessionToken)) { return Mappers.Response.Map(SubAgentServiceReturnResult.Error, new Exception("ALTERR_SUBAGENTSERVICE_088"), null); }

                IGroupOperationController groupOperationController;

                lock (controllers)
                {
                    // Same lookup as in the other methods: scan the pairs, take the first value
                    // whose key matches, or null.
                    groupOperationController = controllers.Where(controller => controller.Key.Equals(jobGroupId)).Select(controller => controller.Value).FirstOrDefault();
                }

                if (groupOperationController == null) { return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_173"), null); }

                // Only the current step of the group is targeted; how that is carried out is up to
                // the controller.
                groupOperationController.AbortCurrent();

                return Mappers.Response.Map(SubAgentServiceReturnResult.Success, null, null); ;
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, @"An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_174", ex), null);
            }
        }
        public SubAgentServiceReturn AbortOperation(string sessionToken, string jobGroupId, string jobId)
        {
            try
            {

                if (!VerifySessionToken(sessionToken)) { return Mappers.Response.Map(SubAgentServiceReturnResult.Error, new Exception("ALTERR_SUBAGENTSERVICE_089"), null); }

                IGroupOperationController groupOperationController;

                lock (controllers)
                {
                    groupOperationController = controllers.Where(controller => controller.Key.Equals(jobGroupId)).Select(controller => controller.Value).FirstOrDefault();
                }

                if (groupOperationController == null) { return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_175"), null); }

                // jobId is passed on without any check here, so what happens with an unknown or
                // null id depends on the controller.
                groupOperationController.AbortJob(jobId);

                return Mappers.Response.Map(SubAgentServiceReturnResult.Success, null, null); ;
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, @"An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_181", ex), null);
            }
        }
        public SubAgentServiceReturn PauseGroupOperation(string sessionToken, string jobGroupId)
        {
            try
            {

                if (!VerifySessionToken(sessionToken)) { return Mappers.Response.Map(SubAgentServiceReturnResult.Error, new Exception("ALTERR_SUBAGENTSERVICE_090"), null); }

                IGroupOperationController groupOperationController;

                lock (controllers)
                {
                    groupOperationController = controllers.Where(controller => controller.Key.Equals(jobGroupId)).Select(controller => controller.Value).FirstOrDefault();
                }

                if (groupOperationController == null) { return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_176"), null); }

                // Pause and Resume below only forward to the controller; no pause state is tracked
                // in this service.
                groupOperationController.Pause();

                return Mappers.Response.Map(SubAgentServiceReturnResult.Success, null, null); ;
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, @"An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_183", ex), null);
            }
        }
        public SubAgentServiceReturn ResumeGroupOperation(string sessionToken, string jobGroupId)
        {
            try
            {

                if (!VerifySessionToken(sessionToken)) { return Mappers.Response.Map(SubAgentServiceReturnResult.Error, new Exception("ALTERR_SUBAGENTSERVICE_091"), null); }

                IGroupOperationController groupOperationController;

                lock (controllers)
                {
                    groupOperationController = controllers.Where(controller => controller.Key.Equals(jobGroupId)).Select(controller => controller.Value).FirstOrDefault();
                }

                if (groupOperationController == null) { return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_177"), null); }

                groupOperationController.Resume();

                return Mappers.Response.Map(SubAgentServiceReturnResult.Success, null, null); ;
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, @"An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_186", ex), null);
            }
        }
        public SubAgentServiceReturn RemoveGroupOperation(string sessionToken, string jobGroupId)
        {
            try
            {

                if (!VerifySessionToken(sessionToken)) { return Mappers.Response.Map(SubAgentServiceReturnResult.Error, new Exception("ALTERR_SUBAGENTSERVICE_092"), null); }

                IGroupOperationController groupOperationController;

                lock (controllers)
                {
                    groupOperationController = controllers.Where(controller => controller.Key.Equals(jobGroupId)).Select(controller => controller.Value).FirstOrDefault();
                }

                // A group with no controller is reported as Faliure even if it is still waiting in
                // jobGroupsRemoteQueue; this method does not touch that queue.
                if (groupOperationController == null) { return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_178"), null); }
                
                // This is a second lock on controllers, separate from the lookup, so another
                // caller may change the collection in between. The entry is removed by the
                // controller's own JobGroup.ID, not by the jobGroupId argument.
                lock (controllers)
                {
                    // The controller is only dropped from tracking here; no abort or pause call is
                    // made on it before removal.
                    controllers.Remove(groupOperationController.JobGroup.ID);
                }

                Log(MethodInfo.GetCurrentMethod().Name, string.Format("Removing JobGroupId: {0} from controllers list", groupOperationController.JobGroup.ID));

                // lastPollTimestamps has its own lock, so the two removals are not one atomic
                // step. For a short time a group can be missing from controllers while still
                // having a timestamp.
                lock (lastPollTimestamps)
                {
                    lastPollTimestamps.Remove(groupOperationController.JobGroup.ID);
                }

                Log(MethodInfo.GetCurrentMethod().Name, string.Format("Removing JobGroupId: {0} from timestamp polling list", groupOperationController.JobGroup.ID));

                return Mappers.Response.Map(SubAgentServiceReturnResult.Success, null, null); ;
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, @"An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_188", ex), null);
            }
        }

        public SubAgentServiceReturn GetGroupOperationProgress(string sessionToken, string jobGroupId, out SortedList<string, BaseProgressObject> progress)
        {
            // Created before the try so the caller always receives a non-null list. It stays empty
            // on Error and Faliure, and also on Success when the group is neither controlled nor
            // queued.
            progress = new SortedList<string, BaseProgressObject>();

            try
            {
                if (!VerifySessionToken(sessionToken)) { return Mappers.Response.Map(SubAgentServiceReturnResult.Error, new Exception("ALTERR_SUBAGENTSERVICE_093"), null); }

                IGroupOperationController groupOperationController;

                lock (controllers)
                {
                    groupOperationController = controllers.Where(controller => controller.Key.Equals(jobGroupId)).Select(controller => controller.Value).FirstOrDefault();
                }

                // Without a controller, the group may still be waiting in the remote queue. Each
                // matching queue entry adds one placeholder row for each of its jobs.
                if (groupOperationController == null)
                {
                    // Locks are taken in this order: first the queue, then each group's JobList.
                    // This keeps the job list from changing while it is read.
                    lock (jobGroupsRemoteQueue)
                    {
                        foreach (JobGroupRemote jobGroupRemote in jobGroupsRemoteQueue)
                        {
                            if (jobGroupRemote.JobGroup.ID.Equals(jobGroupId))
                            {
                                lock (jobGroupRemote.JobGroup.JobList)
                                {
                                    foreach (var job in jobGroupRemote.JobGroup.JobList)
                                    {
                                        // SortedList.Add throws on a duplicate key. A job ID seen
                                        // twice, such as in two queued entries with the same group
                                        // id, therefore ends in the catch block and returns
                                        // Faliure with the 003 code. The placeholder has an empty
                                        // operation code and the QUEUEDSUBAGENT sub-operation
                                        // code.
                                        progress.Add(job.ID, new BaseProgressObject() { CurrentOperationCode = "", CurrentSubOperationCode = "QUEUEDSUBAGENT" });
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The controller keys its progress by job object; only each job's ID is kept,
                    // so the result is sorted by job ID string. Two entries with the same ID would
                    // throw as above.
                    foreach (var result in groupOperationController.GetProgress())
                    {
                        progress.Add(result.Key.ID, result.Value);
                    }
                }

                return Mappers.Response.Map(SubAgentServiceReturnResult.Success, null, null); 
            }
            catch (Exception ex)
            {
                Log(MethodInfo.GetCurrentMethod().Name, @"An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(SubAgentServiceReturnResult.Faliure, new Exception("ALTERR_SUBAGENTSERVICE_003", ex), null);
            }
        }
    }
}
