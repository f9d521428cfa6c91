/*
 * Wraps a server reference as a HostProfile, a Profile subtype. It is guarded by a 4.0 version
 * check and an exact type-name match.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostProfile"/> object.
    /// </summary>
    public class HostProfile : Profile
    {
        /// <summary>
        /// Profile's constructor runs before these checks, so anything it does happens first.
        /// </summary>
        public HostProfile(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("4.0"))
            {
                throw new NotSupportedException(
                    String.Format("HostProfile is only supported for version >= 4.0. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostProfile")
                throw new InvalidCastException("HostProfile");
        }
    }
}
