/*
 * Wraps a server reference as a ClusterProfile, a Profile subtype. It is guarded by a 4.0 version
 * check and an exact type-name match.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="ClusterProfile"/> object.
    /// </summary>
    public class ClusterProfile : Profile
    {
        /// <summary>
        /// Profile's constructor runs before either check below, so anything that constructor does
        /// happens first.
        /// </summary>
        public ClusterProfile(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(
                    String.Format("ClusterProfile is only supported for version >= 4.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "ClusterProfile")
                throw new InvalidCastException("ClusterProfile");
        }
    }
}
