/*
 * Wraps a profile manager reference behind a "4.0" version gate. The type check admits the plain,
 * cluster and host profile manager types, so it also passes when this constructor runs for either
 * of the other two kinds.
 */
namespace Lannoto.Providers.Vmware.vSphere
{
    using System;
    using Vim25Api;

    public class ProfileManager : ManagedObject
    {
        public ProfileManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(String.Format("ProfileManager is only supported for version >= 4.0. Session has version {0}.{1}",
                    session.apiMajor, session.apiMinor));
            }
            if ((mor.type != VimClient.TYPE_PROFILE_MANAGER) && (mor.type != VimClient.TYPE_CLUSTER_PROFILE_MANAGER) && (mor.type != VimClient.TYPE_HOST_PROFILE_MANAGER))
            {
                throw new InvalidCastException("ProfileManager");
            }
        }
    }
}
