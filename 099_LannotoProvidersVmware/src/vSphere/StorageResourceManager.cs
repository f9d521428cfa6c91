/*
 * Wraps a storage resource manager reference, adding a "4.1" version gate and an exact type check
 * to the base constructor's validation.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class StorageResourceManager : ManagedObject
    {
        public StorageResourceManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.1"))
            {
                throw new NotSupportedException(String.Format("StorageResourceManager is only supported for version >= 4.1. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            // The base constructor accepts many types, so this narrows the wrapper to exactly one.
            if (mor.type != VimClient.TYPE_STORAGE_RESOURCE_MANAGER)
            {
                throw new InvalidCastException("StorageResourceManager");
            }
        }
    }
}
