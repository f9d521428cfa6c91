/*
 * Wraps a scheduled task manager reference with no version gate. After the base constructor's
 * validation, any other reference type is rejected.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class ScheduledTaskManager : ManagedObject
    {
        public ScheduledTaskManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_SCHEDULED_TASK_MANAGER)
            {
                throw new InvalidCastException("ScheduledTaskManager");
            }
        }
    }
}
