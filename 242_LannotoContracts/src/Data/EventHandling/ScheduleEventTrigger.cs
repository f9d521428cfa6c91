/*
 * Trigger that carries jobs, which SchedulerEventHandler passes on.
 */
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.EventHandling
{
    public class ScheduleEventTrigger : BaseEventTrigger
    { 
        public IEnumerable<Job> Jobs { get; set; }
    }
}
