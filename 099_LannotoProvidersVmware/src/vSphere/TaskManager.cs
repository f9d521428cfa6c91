/*
 * Wraps a task manager reference with no version gate. After the base constructor's validation,
 * any other reference type is rejected.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class TaskManager : ManagedObject
    {
        public TaskManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_TASK_MANAGER)
            {
                throw new InvalidCastException("TaskManager");
            }
        }
    }
}
