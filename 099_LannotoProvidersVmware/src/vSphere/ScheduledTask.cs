/*
 * Wraps a scheduled task reference. The ExtensibleManagedObject base constructor runs first, then
 * any other reference type throws InvalidCastException.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class ScheduledTask : ExtensibleManagedObject
    {
        public ScheduledTask(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_SCHEDULED_TASK)
            {
                throw new InvalidCastException("ScheduledTask");
            }
        }
    }
}
