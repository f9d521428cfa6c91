using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="InventoryView"/> object.
    /// </summary>
    public class InventoryView : ManagedObjectView
    {
        /// <summary>
        /// The ManagedObjectView base runs first, so its type rules must also allow
        /// "InventoryView".
        /// </summary>
        public InventoryView(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // An exact type match is required.
            if (mor.type != "InventoryView")
                throw new InvalidCastException("InventoryView");
        }
    }
}
