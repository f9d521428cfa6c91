/*
 * Wraps a server reference as a HostAuthenticationStore, the root of the authentication-store
 * wrappers. It requires a session passing the 4.1 check, then accepts the root type name or any of
 * three subtype names.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostAuthenticationStore"/> object.
    /// </summary>
    public class HostAuthenticationStore : ManagedObject
    {
        public HostAuthenticationStore(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("4.1"))
            {
                throw new NotSupportedException(
                    String.Format("HostAuthenticationStore is only supported for version >= 4.1. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            // HostDirectoryStore and HostLocalAuthentication derive from this class, and
            // HostActiveDirectoryAuthentication derives from HostDirectoryStore. Their references
            // pass through here, so each of their names must be accepted. Any other name throws
            // InvalidCastException.
            switch (mor.type)
            {
                case "HostAuthenticationStore":
                case "HostDirectoryStore":
                case "HostActiveDirectoryAuthentication":
                case "HostLocalAuthentication":
                    break;
                default:
                    throw new InvalidCastException("HostAuthenticationStore");
            }
        }
    }
}
