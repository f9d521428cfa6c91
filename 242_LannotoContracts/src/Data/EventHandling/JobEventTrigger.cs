/*
 * Trigger whose payload is a single Job.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.EventHandling
{
    public class JobEventTrigger : BaseEventTrigger
    {
        public Job Job { get; set; }
    }
}
