/*
 * Wraps an iSCSI manager reference, adding a "5.0" version gate and an exact type check to the
 * base constructor's validation.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class IscsiManager : ManagedObject
    {
        public IscsiManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("5.0"))
            {
                throw new NotSupportedException(String.Format("IscsiManager is only supported for version >= 5.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // The base constructor accepts many types, and this check narrows the wrapper to the
            // iSCSI manager type alone.
            if (mor.type != VimClient.TYPE_ISCSI_MANAGER)
            {
                throw new InvalidCastException("IscsiManager");
            }
        }
    }
}
