/*
 * Wraps a license manager reference with no version gate. Beyond the base constructor's
 * validation, it rejects references of any other type.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class LicenseManager : ManagedObject
    {
        public LicenseManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_LICENSE_MANAGER)
            {
                throw new InvalidCastException("LicenseManager");
            }
        }
    }
}
