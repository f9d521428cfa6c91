/*
 * Declares a job scheduler with start, stop and state sync, a settable schedule trigger, a
 * completed-job state update, and a generic call that runs a function against one VM's state for a
 * job type.
 */
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Contracts.Interfaces.Scheduler
{
    public interface IJobScheduler
    {
        void Start();

        void SyncState();

        void Stop();

        ScheduleEventTrigger ScheduleTrigger { get; set; }

        void UpdateStateForCompletedJob(Job job);

        TResult InvokeFuncForVmState<TResult>(ClusterVmIdentifier clusterVmIdentifier, JobType jobType, Func<VirtualMachineState, TResult> func, TResult defaultResult = default(TResult));
    }
}
