/*
 * Wraps a user directory reference with no version check. After the base constructor's validation,
 * any other type throws InvalidCastException.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class UserDirectory : ManagedObject
    {
        public UserDirectory(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (mor.type != VimClient.TYPE_USER_DIRECTORY)
            {
                throw new InvalidCastException("UserDirectory");
            }
        }
    }
}
