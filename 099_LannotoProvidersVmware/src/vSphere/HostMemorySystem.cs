using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostMemorySystem"/> object.
    /// </summary>
    public class HostMemorySystem : ExtensibleManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostMemorySystem" is accepted.
        /// </summary>
        public HostMemorySystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostMemorySystem")
                throw new InvalidCastException("HostMemorySystem");
        }
    }
}
