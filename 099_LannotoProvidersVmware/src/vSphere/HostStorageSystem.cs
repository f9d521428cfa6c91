using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostStorageSystem"/> object.
    /// </summary>
    public class HostStorageSystem : ExtensibleManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostStorageSystem" is accepted.
        /// </summary>
        public HostStorageSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostStorageSystem")
                throw new InvalidCastException("HostStorageSystem");
        }
    }
}
