/*
 * Wraps a server reference as a HostActiveDirectoryAuthentication, at the bottom of the chain
 * HostAuthenticationStore, then HostDirectoryStore, then this class. Each level repeats the 4.1
 * check and applies its own type test.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostActiveDirectoryAuthentication"/> object.
    /// </summary>
    public class HostActiveDirectoryAuthentication : HostDirectoryStore
    {
        public HostActiveDirectoryAuthentication(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("4.1"))
            {
                throw new NotSupportedException(
                    String.Format("HostActiveDirectoryAuthentication is only supported for version >= 4.1. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            // Both base constructors accept this name among others; this level narrows acceptance
            // to the exact name only.
            if (mor.type != "HostActiveDirectoryAuthentication")
                throw new InvalidCastException("HostActiveDirectoryAuthentication");
        }
    }
}
