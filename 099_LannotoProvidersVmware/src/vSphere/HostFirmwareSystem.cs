using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostFirmwareSystem"/> object.
    /// </summary>
    public class HostFirmwareSystem : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostFirmwareSystem" is accepted.
        /// </summary>
        public HostFirmwareSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostFirmwareSystem")
                throw new InvalidCastException("HostFirmwareSystem");
        }
    }
}
