using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostLocalAccountManager"/> object.
    /// </summary>
    public class HostLocalAccountManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostLocalAccountManager" is accepted.
        /// </summary>
        public HostLocalAccountManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostLocalAccountManager")
                throw new InvalidCastException("HostLocalAccountManager");
        }
    }
}
