using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostBootDeviceSystem"/> object.
    /// </summary>
    public class HostBootDeviceSystem : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostBootDeviceSystem" is accepted.
        /// </summary>
        public HostBootDeviceSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostBootDeviceSystem")
                throw new InvalidCastException("HostBootDeviceSystem");
        }
    }
}
