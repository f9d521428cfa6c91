using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostDateTimeSystem"/> object.
    /// </summary>
    public class HostDateTimeSystem : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostDateTimeSystem" is accepted.
        /// </summary>
        public HostDateTimeSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostDateTimeSystem")
                throw new InvalidCastException("HostDateTimeSystem");
        }
    }
}
