using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="ContainerView"/> object.
    /// </summary>
    public class ContainerView : ManagedObjectView
    {
        /// <summary>
        /// The ManagedObjectView base runs first, so its type rules must also allow
        /// "ContainerView".
        /// </summary>
        public ContainerView(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // An exact type match is required.
            if (mor.type != "ContainerView")
                throw new InvalidCastException("ContainerView");
        }
    }
}
