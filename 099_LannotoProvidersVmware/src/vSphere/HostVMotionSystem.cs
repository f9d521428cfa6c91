using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostVMotionSystem"/> object.
    /// </summary>
    public class HostVMotionSystem : ExtensibleManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "HostVMotionSystem" is accepted.
        /// </summary>
        public HostVMotionSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "HostVMotionSystem")
                throw new InvalidCastException("HostVMotionSystem");
        }
    }
}
