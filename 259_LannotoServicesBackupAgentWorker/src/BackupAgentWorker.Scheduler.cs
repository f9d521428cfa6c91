using System;
using Lannoto.Contracts.Data.EventHandling;

namespace Lannoto.Services.BackupAgent.Worker
{
    /// <summary>
    /// The scheduler half of the worker (written from Start and Stop, which call LoadJobScheduler
    /// and dispose the subscription): the jobs that a schedule triggers go to the job manager.
    /// </summary>
    public partial class BackupAgentWorker
    {
        private void LoadJobScheduler()
        {
            this.schedulerEventHandler = new SchedulerEventHandler(this.jobManager);
            this.scheduleTriggerSubscription = this.jobScheduler.ScheduleTrigger.Triggered.Subscribe(this.schedulerEventHandler.OnTriggered);
            this.jobScheduler.Start();
        }
    }
}
