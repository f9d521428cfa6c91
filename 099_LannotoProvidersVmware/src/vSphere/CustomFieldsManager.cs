using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="CustomFieldsManager"/> object.
    /// </summary>
    public class CustomFieldsManager : ManagedObject
    {
        /// <summary>
        /// This has no version gate, and only the exact type "CustomFieldsManager" is accepted.
        /// </summary>
        public CustomFieldsManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Any other type throws InvalidCastException.
            if (mor.type != "CustomFieldsManager")
                throw new InvalidCastException("CustomFieldsManager");
        }
    }
}
