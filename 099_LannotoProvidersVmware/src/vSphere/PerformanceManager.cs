/*
 * Wraps a performance manager reference with no version gate. Beyond the base constructor's
 * validation, it rejects references of any other type.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class PerformanceManager : ManagedObject
    {
        public PerformanceManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_PERFORMANCE_MANAGER)
            {
                throw new InvalidCastException("PerformanceManager");
            }
        }
    }
}
