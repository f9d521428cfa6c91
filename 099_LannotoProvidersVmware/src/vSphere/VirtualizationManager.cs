/*
 * Wraps a virtualization manager reference with no version gate. After the base constructor's
 * checks, any other reference type throws InvalidCastException.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class VirtualizationManager : ManagedObject
    {
        public VirtualizationManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_VIRTUALIZATION_MANAGER)
            {
                throw new InvalidCastException("VirtualizationManager");
            }
        }
    }
}
