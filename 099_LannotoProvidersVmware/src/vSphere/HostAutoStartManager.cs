using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostAutoStartManager"/> object.
    /// </summary>
    public class HostAutoStartManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostAutoStartManager" is accepted.
        /// </summary>
        public HostAutoStartManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostAutoStartManager")
                throw new InvalidCastException("HostAutoStartManager");
        }
    }
}
