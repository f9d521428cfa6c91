/*
 * Gives IJobScheduler two shortcuts on top of InvokeFuncForVmState. One runs an Action against a
 * virtual machine's state for a job type, and the other uses it to set that state's current
 * status.
 */
using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Contracts.Interfaces.Scheduler
{
    public static class IJobSchedulerExtensions
    {
        /// <summary>
        /// Returns false at once for a null action. Otherwise it wraps the action in a func that
        /// runs it and yields true, and InvokeFuncForVmState decides the final result, including
        /// how the trailing false is used.
        /// </summary>
        public static bool InvokeActionForVmState(this IJobScheduler scheduler, ClusterVmIdentifier clusterVmIdentifier, JobType jobType, Action<VirtualMachineState> action)
        {
            if (action == null)
                return false;

            return scheduler.InvokeFuncForVmState(clusterVmIdentifier, jobType, state =>
            {
                action(state);

                return true;
            }, false);
        }

        /// <summary>
        /// Assigns newStatus to the state's CurrentStatus through the action path, so its result is
        /// the same as InvokeActionForVmState.
        /// </summary>
        public static bool TrySetJobStatus(this IJobScheduler scheduler, ClusterVmIdentifier clusterVmIdentifier, JobType jobType, VirtualMachineStateCurrentStatus newStatus)
            => scheduler.InvokeActionForVmState(clusterVmIdentifier, jobType, state => state.CurrentStatus = newStatus);
    }
}
