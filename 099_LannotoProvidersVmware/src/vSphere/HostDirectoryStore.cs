/*
 * Wraps a server reference as a HostDirectoryStore, between HostAuthenticationStore and
 * HostActiveDirectoryAuthentication. It repeats the 4.1 check and narrows the accepted type names
 * to its own name and its subclass's name.
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostDirectoryStore"/> object.
    /// </summary>
    public class HostDirectoryStore : HostAuthenticationStore
    {
        /// <summary>
        /// The base HostAuthenticationStore constructor has already run the same 4.1 check and a
        /// wider four-name type test.
        /// </summary>
        public HostDirectoryStore(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            if (!session.CheckVersion("4.1"))
            {
                throw new NotSupportedException(
                    String.Format("HostDirectoryStore is only supported for version >= 4.1. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            // A "HostLocalAuthentication" reference passes the base test but throws here.
            switch (mor.type)
            {
                case "HostDirectoryStore":
                case "HostActiveDirectoryAuthentication":
                    break;
                default:
                    throw new InvalidCastException("HostDirectoryStore");
            }
        }
    }
}
