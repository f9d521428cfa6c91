/*
 * Wraps a resource planning manager reference, adding a "4.0" version gate and an exact type check
 * to the base constructor's validation.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class ResourcePlanningManager : ManagedObject
    {
        public ResourcePlanningManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(String.Format("ResourcePlanningManager is only supported for version >= 4.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // Narrows the base constructor's broad allow-list to this single type.
            if (mor.type != VimClient.TYPE_RESOURCE_PLANNING_MANAGER)
            {
                throw new InvalidCastException("ResourcePlanningManager");
            }
        }
    }
}
