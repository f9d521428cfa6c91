/*
 * Wraps a task history collector reference. The HistoryCollector base constructor runs first, then
 * any reference of another type throws InvalidCastException.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class TaskHistoryCollector : HistoryCollector
    {
        public TaskHistoryCollector(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_TASK_HISTORY_COLLECTOR)
            {
                throw new InvalidCastException("TaskHistoryCollector");
            }
        }
    }
}
