using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostSnmpSystem"/> object.
    /// </summary>
    public class HostSnmpSystem : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostSnmpSystem" is accepted.
        /// </summary>
        public HostSnmpSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostSnmpSystem")
                throw new InvalidCastException("HostSnmpSystem");
        }
    }
}
