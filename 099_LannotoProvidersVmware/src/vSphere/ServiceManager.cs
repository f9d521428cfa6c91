/*
 * Wraps a service manager reference, adding a "5.1" version gate and an exact type check to the
 * base constructor's validation.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class ServiceManager : ManagedObject
    {
        public ServiceManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("5.1"))
            {
                // The message shows the session's version as apiMajor.apiMinor, for example 5.0
                // when those are 5 and 0.
                throw new NotSupportedException(String.Format("ServiceManager is only supported for version >= 5.1. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            if (mor.type != VimClient.TYPE_SERVICE_MANAGER)
            {
                throw new InvalidCastException("ServiceManager");
            }
        }
    }
}
