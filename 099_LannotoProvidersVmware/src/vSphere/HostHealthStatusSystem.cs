using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostHealthStatusSystem"/> object.
    /// </summary>
    public class HostHealthStatusSystem : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostHealthStatusSystem" is accepted.
        /// </summary>
        public HostHealthStatusSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostHealthStatusSystem")
                throw new InvalidCastException("HostHealthStatusSystem");
        }
    }
}
