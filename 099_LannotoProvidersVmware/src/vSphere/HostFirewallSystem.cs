using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostFirewallSystem"/> object.
    /// </summary>
    public class HostFirewallSystem : ExtensibleManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostFirewallSystem" is accepted.
        /// </summary>
        public HostFirewallSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostFirewallSystem")
                throw new InvalidCastException("HostFirewallSystem");
        }
    }
}
