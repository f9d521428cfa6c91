/*
 * Wraps an overhead memory manager reference, adding a "6.0" version gate and an exact type check
 * to the base constructor's validation.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class OverheadMemoryManager : ManagedObject
    {
        public OverheadMemoryManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("6.0"))
            {
                throw new NotSupportedException(String.Format("OverheadMemoryManager is only supported for version >= 6.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // The base constructor accepts many types, so this narrows the wrapper to exactly one.
            if (mor.type != VimClient.TYPE_OVERHEAD_MEMORY_MANAGER)
            {
                throw new InvalidCastException("OverheadMemoryManager");
            }
        }
    }
}
