using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostDatastoreSystem"/> object.
    /// </summary>
    public class HostDatastoreSystem : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostDatastoreSystem" is accepted.
        /// </summary>
        public HostDatastoreSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostDatastoreSystem")
                throw new InvalidCastException("HostDatastoreSystem");
        }
    }
}
