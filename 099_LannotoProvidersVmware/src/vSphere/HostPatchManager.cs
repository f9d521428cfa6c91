using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostPatchManager"/> object.
    /// </summary>
    public class HostPatchManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostPatchManager" is accepted.
        /// </summary>
        public HostPatchManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostPatchManager")
                throw new InvalidCastException("HostPatchManager");
        }
    }
}
