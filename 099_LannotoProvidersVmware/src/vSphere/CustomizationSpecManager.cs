using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="CustomizationSpecManager"/> object.
    /// </summary>
    public class CustomizationSpecManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "CustomizationSpecManager" is
        /// accepted.
        /// </summary>
        public CustomizationSpecManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "CustomizationSpecManager")
                throw new InvalidCastException("CustomizationSpecManager");
        }
    }
}
