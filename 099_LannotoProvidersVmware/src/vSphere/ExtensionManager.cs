using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="ExtensionManager"/> object.
    /// </summary>
    public class ExtensionManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "ExtensionManager" is accepted.
        /// </summary>
        public ExtensionManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "ExtensionManager")
                throw new InvalidCastException("ExtensionManager");
        }
    }
}
