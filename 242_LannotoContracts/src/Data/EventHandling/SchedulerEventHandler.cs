/*
 * Handles schedule triggers by handing their jobs to the injected job manager. The constructor
 * rejects a null manager, and OnTriggered copies the trigger's jobs into a list for
 * IJobManager.AddJobs.
 */
using System;
using System.Linq;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.Managers;

namespace Lannoto.Contracts.Data.EventHandling
{
    public class SchedulerEventHandler : IEventHandler
    {
        readonly IJobManager jobManager;

        public SchedulerEventHandler(IJobManager jobManager)
        {
            if (jobManager == null) throw new ArgumentNullException(nameof(jobManager));

            this.jobManager = jobManager;
        }

        public void OnTriggered(IEventTrigger eventTrigger)
        {
            // Precondition: the trigger must be a ScheduleEventTrigger, otherwise the cast throws
            // InvalidCastException.
            var scheduleEvent = (ScheduleEventTrigger)eventTrigger;
            // ToList throws if Jobs is null.
            jobManager.AddJobs(scheduleEvent.Jobs.ToList());
        }
    }
}
