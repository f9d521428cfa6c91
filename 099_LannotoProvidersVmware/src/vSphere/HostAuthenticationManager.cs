/*
 * Wraps a server reference as a HostAuthenticationManager. It rejects sessions that fail the 4.1
 * check and references not typed exactly "HostAuthenticationManager".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostAuthenticationManager"/> object.
    /// </summary>
    public class HostAuthenticationManager : ManagedObject
    {
        public HostAuthenticationManager(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The version test comes before the type test, so an old session throws
            // NotSupportedException even for a mismatched reference.
            if (!session.CheckVersion("4.1"))
            {
                throw new NotSupportedException(
                    String.Format("HostAuthenticationManager is only supported for version >= 4.1. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostAuthenticationManager")
                throw new InvalidCastException("HostAuthenticationManager");
        }
    }
}
