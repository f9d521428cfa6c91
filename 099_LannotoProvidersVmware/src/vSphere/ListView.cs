/*
 * Wraps a list view reference. The ManagedObjectView base constructor runs first, then any other
 * reference type is rejected.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class ListView : ManagedObjectView
    {
        public ListView(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_LIST_VIEW)
            {
                throw new InvalidCastException("ListView");
            }
        }
    }
}
