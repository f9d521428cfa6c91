using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostCpuSchedulerSystem"/> object.
    /// </summary>
    public class HostCpuSchedulerSystem : ExtensibleManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostCpuSchedulerSystem" is accepted.
        /// </summary>
        public HostCpuSchedulerSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostCpuSchedulerSystem")
                throw new InvalidCastException("HostCpuSchedulerSystem");
        }
    }
}
