using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostServiceSystem"/> object.
    /// </summary>
    public class HostServiceSystem : ExtensibleManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostServiceSystem" is accepted.
        /// </summary>
        public HostServiceSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostServiceSystem")
                throw new InvalidCastException("HostServiceSystem");
        }
    }
}
