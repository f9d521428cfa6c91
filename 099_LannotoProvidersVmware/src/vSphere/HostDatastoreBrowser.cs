using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostDatastoreBrowser"/> object.
    /// </summary>
    public class HostDatastoreBrowser : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostDatastoreBrowser" is accepted.
        /// </summary>
        public HostDatastoreBrowser(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostDatastoreBrowser")
                throw new InvalidCastException("HostDatastoreBrowser");
        }
    }
}
