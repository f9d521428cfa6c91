/*
 * Wraps an opaque network reference on top of the Network base class, whose constructor runs
 * first. It then requires CheckVersion("5.5") to pass and the type to match exactly.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class OpaqueNetwork : Network
    {
        public OpaqueNetwork(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("5.5"))
            {
                throw new NotSupportedException(String.Format("OpaqueNetwork is only supported for version >= 5.5. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            if (mor.type != VimClient.TYPE_OPAQUE_NETWORK)
            {
                throw new InvalidCastException("OpaqueNetwork");
            }
        }
    }
}
