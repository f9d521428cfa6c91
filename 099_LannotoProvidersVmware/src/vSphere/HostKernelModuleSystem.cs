using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostKernelModuleSystem"/> object.
    /// </summary>
    public class HostKernelModuleSystem : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostKernelModuleSystem" is accepted.
        /// </summary>
        public HostKernelModuleSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostKernelModuleSystem")
                throw new InvalidCastException("HostKernelModuleSystem");
        }
    }
}
