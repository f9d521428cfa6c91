/*
 * Wraps a profile reference behind a "4.0" version gate. The type check admits the plain, cluster
 * and host profile types, so it also passes when this constructor runs for the latter two kinds.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class Profile : ManagedObject
    {
        public Profile(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(String.Format("Profile is only supported for version >= 4.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            if ((mor.type != VimClient.TYPE_PROFILE) && (mor.type != VimClient.TYPE_CLUSTER_PROFILE) && (mor.type != VimClient.TYPE_HOST_PROFILE))
            {
                throw new InvalidCastException("Profile");
            }
        }
    }
}
