/*
 * Wraps a server reference as a HostLocalAuthentication derived from HostAuthenticationStore. The
 * 4.1 check repeats here after the base constructor has already applied it.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostLocalAuthentication"/> object.
    /// </summary>
    public class HostLocalAuthentication : HostAuthenticationStore
    {
        public HostLocalAuthentication(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("4.1"))
            {
                throw new NotSupportedException(
                    String.Format("HostLocalAuthentication is only supported for version >= 4.1. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            // The base accepts four type names, but this level accepts only
            // "HostLocalAuthentication", so a directory-store reference throws here.
            if (mor.type != "HostLocalAuthentication")
                throw new InvalidCastException("HostLocalAuthentication");
        }
    }
}
