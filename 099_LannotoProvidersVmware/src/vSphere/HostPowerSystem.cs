/*
 * Wraps a server reference as a HostPowerSystem. The session must pass the 4.1 check and the
 * reference type must be exactly "HostPowerSystem".
 */
using System;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed wrapper object to the server side <see cref="HostPowerSystem"/> object.
    /// </summary>
    public class HostPowerSystem : ManagedObject
    {
        public HostPowerSystem(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The session test precedes the type test, so an unsupported session is reported even
            // for a mismatched reference.
            if (!session.CheckVersion("4.1"))
            {
                throw new NotSupportedException(
                    String.Format("HostPowerSystem is only supported for version >= 4.1. Session has version {0}.{1}",
                        session.apiMajor,
                        session.apiMinor));
            }
            if (mor.type != "HostPowerSystem")
                throw new InvalidCastException("HostPowerSystem");
        }
    }
}
