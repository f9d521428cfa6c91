/*
 * Trigger that carries a set of jobs for maintenance.
 */
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.EventHandling
{
    public class MaintenanceEventTrigger : BaseEventTrigger
    {
        public IEnumerable<Job> Jobs { get; set; }
    }
}
